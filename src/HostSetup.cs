using System.Collections.Generic;
using System.IO;

namespace RalneTec {
    // Names the host's tasks and home in the settings, and registers the keeper. The gateway and
    // watchdog tasks are Taltelio's own: they are named here, never created.
    internal static class HostSetup {
        public static int Run(Config config, bool dryRun, string taskPrefix, string home) {
            Dictionary<string, object> changed = new Dictionary<string, object>();
            if (home != null) changed["home"] = config.Home = Path.GetFullPath(home);
            if (taskPrefix != null) {
                changed["gatewayTask"] = config.GatewayTask = taskPrefix + "Gateway";
                changed["watchdogTask"] = config.WatchdogTask = taskPrefix + "Watchdog";
                changed["keeperTask"] = config.KeeperTask = taskPrefix + "Keeper";
            }
            if (!dryRun) {
                // Every other key is left as it is.
                Dictionary<string, object> settings = Json.Read(config.SettingsPath);
                foreach (KeyValuePair<string, object> pair in changed) settings[pair.Key] = pair.Value;
                Json.Write(config.SettingsPath, settings);
                if (!Tasks.Exists(config.KeeperTask)) Installer.RegisterKeeper(config, Versions.Current(config));
            }
            bool complete = Program.HostSetupComplete(config);
            Program.Print(new Dictionary<string, object> {
                {"home", config.Home},
                {"gatewayTask", config.GatewayTask},
                {"watchdogTask", config.WatchdogTask},
                {"keeperTask", config.KeeperTask},
                {"complete", complete},
                {"dryRun", dryRun}
            });
            return complete ? 0 : 1;
        }
    }
}
