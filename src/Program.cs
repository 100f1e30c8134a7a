/*
 * Runs the command named by the first argument, which defaults to signin, against the settings
 * file named by --config or the default path. Install runs before any settings are loaded. Every
 * other command loads the settings and points the log at the state directory first. Tray and
 * keeper run long loops, each guarded by a named mutex. The control commands turn their outcome
 * into an exit code, and status and setting print one JSON line. An InvalidOperationException from
 * any command is logged, echoed to standard error and returns 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;

namespace RalneTec {
    internal static class Program {
        /// <summary>
        /// Returns the value after a flag, or null when the flag is absent or last; for args
        /// {"quit","--reason"}, i is 1 and 2 &gt;= 2, so the result is null.
        /// </summary>
        private static string Option(string[] args, string name) {
            int i = Array.IndexOf(args, name);
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        [STAThread]
        private static int Main(string[] args) {
            string command = args.Length > 0 ? args[0] : "signin";
            string path = Option(args, "--config") ?? Config.DefaultPath();
            try {
                // Install is dispatched before Config.Load and before Log.Dir is set, so it
                // depends only on its options and the path.
                if (command == "install") {
                    return Installer.Install(path, Option(args, "--role"),
                        Option(args, "--app"), Option(args, "--home"),
                        Option(args, "--template"));
                }
                TaltelioDialog.UseSharpText();
                Config config = Config.Load(path);
                Log.Dir = config.StateDir;
                switch (command) {
                case "tray": {
                    return Single(config, "tray", () => {
                        // The tray's tick exits whenever tray-exit exists, so a leftover file
                        // would end this new tray at its first tick.
                        File.Delete(config.State("tray-exit"));
                        System.Windows.Forms.Application.EnableVisualStyles();
                        // Application.Run with no form returns when the tray calls ExitThread.
                        // Disposing the window afterwards removes the icon and its heartbeat file.
                        using (new TrayWindow(config)) {
                            System.Windows.Forms.Application.Run();
                        }
                    });
                }
                case "keeper": {
                    return Single(config, "keeper", () => Supervise.Keep(config));
                }
                case "alert":
                    // Only ever started by the keeper when the icon cannot be shown, so
                    // the failure is never silent.
                    System.Windows.Forms.Application.EnableVisualStyles();
                    TaltelioDialog.Notice("Taltelio stopped", File.ReadAllText(config.State("alert.txt")));
                    return 0;
                case "signin":
                    return Report(Control.SignIn(config));
                case "open":
                    return Report(Control.Open(config));
                case "ensure":
                    // --gateway is a bare flag: its presence alone passes true.
                    return Report(Control.Ensure(config, Array.IndexOf(args, "--gateway") >= 0));
                case "start":
                    return Report(Control.Start(config));
                case "quit":
                    return Report(Control.Quit(config, Option(args, "--reason") ?? "quit"));
                case "status":
                    return Status(config);
                case "host-setup":
                    return HostSetup.Run(config, Array.IndexOf(args, "--dry-run") >= 0,
                        Option(args, "--task-prefix"), Option(args, "--home"));
                case "setting":
                    // A following flag is not taken as the value, so "setting --config x" passes
                    // null and only reports.
                    return Setting(config, args.Length > 1 && !args[1].StartsWith("--") ? args[1] : null);
                case "uninstall":
                    return Installer.Uninstall(config);
                default:
                    Console.Error.WriteLine("unknown command: " + command);
                    return 2;
                }
            } catch (InvalidOperationException error) {
                Log.Write(error.Message);
                Console.Error.WriteLine(error.Message);
                return 1;
            }
        }

        // One running copy per name; a second one exits at once.
        private static int Single(Config c, string what, Action run) {
            // The mutex is created already owned. A name held by another process leaves owner
            // false, and run is held under the mutex until it returns.
            bool owner;
            using (new Mutex(true, Names.For(c, what), out owner)) {
                if (!owner) return 0;
                Log.Write(what + " started");
                run();
                return 0;
            }
        }

        /// <summary>
        /// A successful outcome gives 0; a failed one writes its message to standard error and
        /// gives 1.
        /// </summary>
        private static int Report(Outcome result) {
            if (!result.Ok) Console.Error.WriteLine(result.Message);
            return result.Ok ? 0 : 1;
        }

        internal static void Print(object value) {
            // UTF8Encoding(false) writes no byte-order mark, and writing raw bytes skips
            // Console.Out's encoding, so the output is exactly one UTF-8 JSON line.
            byte[] json = new UTF8Encoding(false)
                .GetBytes(new JavaScriptSerializer().Serialize(value) + "\n");
            using (var stream = Console.OpenStandardOutput()) {
                stream.Write(json, 0, json.Length);
            }
        }

        private static int Status(Config c) {
            // One inventory snapshot feeds both iconWanted and quitBlocked, so the fields agree
            // with each other and with the running list.
            List<Running> all = Inventory.All(c);
            Print(new Dictionary<string, object> {
                {"host", c.IsHost},
                {"hostSetupComplete", HostSetupComplete(c)},
                {"stopped", StopRecord.Reason(c)},
                {"iconShown", Beat.IconHealthy(c)},
                {"iconWanted", Supervise.IconWanted(c, all)},
                {"quitBlocked", Control.QuitBlocked(c, all)},
                {"confirmation", Control.Confirmation(c)},
                {"running", all.Select(r => new Dictionary<string, object> {
                    {"id", r.Id}, {"kind", r.Kind}, {"label", r.Label}}).ToList()}
            });
            return 0;
        }

        public static bool HostSetupComplete(Config c) {
            // All three task names must be set and registered; one empty name makes setup
            // incomplete.
            foreach (string task in new[] { c.GatewayTask, c.WatchdogTask, c.KeeperTask }) {
                if (string.IsNullOrEmpty(task) || !Tasks.Exists(task)) return false;
            }
            return true;
        }

        // Reject anything but on or off. Report whether it is on and whether Windows
        // has turned it off.
        private static int Setting(Config c, string value) {
            // The new value is stored before it is read back, so the report already reflects it.
            // "setting maybe" changes nothing and returns 2.
            if (value == "on" || value == "off") {
                StartupSetting.Set(c, value == "on");
            } else if (value != null) {
                Console.Error.WriteLine("setting takes on or off");
                return 2;
            }
            bool wanted = StartupSetting.Wanted(c);
            bool blocked = StartupSetting.BlockedByWindows();
            Print(new Dictionary<string, object> {
                {"startWithComputer", wanted && !blocked},
                {"blockedByWindows", blocked},
                {"host", c.IsHost}
            });
            return 0;
        }
    }
}
