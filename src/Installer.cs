using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace RalneTec {
  // Register the entries every user needs, from the settings file given, so "set it up" is the
  // whole job: a copy of this build in its own folder, the settings, the sign-in entry, the
  // keeper task and, on a host, the file that names what is required.
  //
  // A newer build finishes installing before the one already running stops. Installing is cheap
  // and the old build keeps the PC available while it does; ending the running one comes last.
  // A failed file copy, write, or task change stops this step, so a half-finished install is not
  // treated as the one to replace.
  internal static class Installer {
    // Identify a program by its bytes, not by its name, so copies of one program share a folder
    // and two programs of the same name do not.
    static string Id(string exe) {
      // Only the first 8 bytes of the SHA-256 digest are kept, giving a 16-character lowercase hex
      // folder name; any change to the file's bytes yields a different folder.
      using (SHA256 s = SHA256.Create())
      using (FileStream f = File.OpenRead(exe))
        return BitConverter.ToString(s.ComputeHash(f), 0, 8).Replace("-", "").ToLowerInvariant();
    }

    public static int Install(string configPath, string role, string appExe, string home,
                              string template) {
      string folder = Path.GetDirectoryName(Path.GetFullPath(configPath));
      Directory.CreateDirectory(folder);
      Log.Dir = folder;
      string running = Application.ExecutablePath;
      string id = Id(running);
      string dir = Path.Combine(folder, "versions", id);
      string exe = Path.Combine(dir, "RalneTec.exe");
      // A build already present under this id is reused as it is; only a first copy brings the
      // icon along.
      if (!File.Exists(exe)) {
        Directory.CreateDirectory(dir);
        string icon = Path.Combine(Path.GetDirectoryName(running), "taltelio.ico");
        if (File.Exists(icon)) File.Copy(icon, Path.Combine(dir, "taltelio.ico"), true);
        File.Copy(running, exe, true);
      }
      Dict d = Json.Read(configPath);
      // No settings exists for this computer yet, or the template is being applied on purpose.
      if (d == null || (role == "host" && template != null)) {
        // When the template is reapplied over existing settings, the appExe they already hold is
        // carried over unless one was passed.
        if (appExe == null) appExe = Json.Text(d, "appExe", null);
        // The role cannot be defaulted to a guess.
        if (role != "host" && role != "client")
          throw new InvalidOperationException("a first install needs --role host or --role client");

        // The template, if any, supplies the starting entries.
        d = template == null ? new Dict() : Json.Read(template);
        // A template that cannot be read stops here, before the settings file is overwritten.
        if (d == null) throw new InvalidOperationException("cannot read " + template);
        d["role"] = role;
        if (home != null) d["home"] = home;
        if (!d.ContainsKey("keeperTask")) d["keeperTask"] = "RalneTec_Keeper";
      }
      if (appExe != null) d["appExe"] = appExe;
      Json.Write(configPath, d);
      // current.txt is written only after the settings, so it never names a build whose settings
      // were not stored.
      File.WriteAllText(Path.Combine(folder, "current.txt"), id);

      Config c = Config.Load(configPath);
      string sign = Control.Quote(exe) + " signin --config " + Control.Quote(c.SettingsPath);
      if (!Json.Flag(d, "noSignInEntry", false)) StartupSetting.Register(sign);
      RegisterKeeper(c, exe);
      if (c.IsHost && !string.IsNullOrEmpty(c.Home)) {
        Json.Write(Path.Combine(c.Home, "tray-required.json"), new Dict {
          { "stateDir", c.StateDir }, { "exe", exe }, { "config", c.SettingsPath }
        });
      }
      Json.Write(Path.Combine(folder, "installed.json"), new Dict { { "exe", exe }, { "version", id } });
      Retire(c, id);
      Console.WriteLine(exe);
      return 0;
    }

    // A running process is older when its image path does not hold this build's id. One that is
    // not running, or whose path cannot be read, has nothing to retire.
    static bool OlderThan(Process running, string id) {
      // A null process has no path, which counts as not older.
      string path = running == null ? null : Procs.ImagePath(running.Id);
      return path != null && path.IndexOf(id, StringComparison.OrdinalIgnoreCase) < 0;
    }

    static void Retire(Config c, string id) {
      bool fresh, shown;
      Process keeper = Beat.Read(c, "keeper", out fresh, out shown);
      Process icon = Beat.Read(c, "tray", out fresh, out shown);
      // Nothing is signalled when neither process is running an older build, so reinstalling the
      // same build leaves them alone.
      if (!OlderThan(keeper, id) && !OlderThan(icon, id)) return;

      // End the keeper first, so it does not start again the icon that is being ended.
      File.WriteAllText(c.State("keeper-exit"), "update");
      // Both out flags from Beat.Read are ignored; a missing process is skipped and only its exit
      // file is written.
      if (keeper != null) Wait.Until(() => keeper.HasExited, 15);
      File.WriteAllText(c.State("tray-exit"), "update");
      if (icon != null) Wait.Until(() => icon.HasExited, 15);
      // Only the tray exit file is removed; the keeper exit file stays in place when
      // Supervise.Ensure runs.
      File.Delete(c.State("tray-exit"));
      Supervise.Ensure(c);
    }

    internal static void RegisterKeeper(Config c, string exe) {
      if (string.IsNullOrEmpty(c.KeeperTask)) return;
      // Through the Task Scheduler COM interface, and schtasks where that fails.
      try {
        dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        svc.Connect();
        dynamic def = svc.NewTask(0);
        def.Principal.UserId = WindowsIdentity.GetCurrent().Name;
        def.Principal.LogonType = 3;   // only while signed in
        def.Principal.RunLevel = 0;    // limited — no administrator in the middle of it
        def.Settings.MultipleInstances = 2; // ignore a new start while one runs
        def.Settings.ExecutionTimeLimit = "PT0S"; // unlimited, so nothing kills the keeper later
        def.Settings.DisallowStartIfOnBatteries = false;
        def.Settings.StopIfGoingOnBatteries = false;
        // A new task is enabled only if a task of that name already exists and is enabled, so
        // re-registering keeps a disabled keeper disabled and a first install registers it
        // disabled.
        def.Settings.Enabled = Tasks.Exists(c.KeeperTask) && Tasks.Enabled(c.KeeperTask);
        dynamic trig = def.Triggers.Create(1); // time trigger
        // The first run is one minute from now and repeats every minute; the format has no zone,
        // so it is read as local time.
        trig.StartBoundary = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-ddTHH:mm:ss");
        trig.Repetition.Interval = "PT1M";
        dynamic action = def.Actions.Create(0);
        action.Path = exe;
        action.Arguments = "keeper --config " + Control.Quote(c.SettingsPath);
        // Flag 6 creates or updates the task in place, and logon type 3 matches the principal's
        // interactive-only setting.
        svc.GetFolder("\\").RegisterTaskDefinition(c.KeeperTask, def, 6, null, null, 3, null);
      } catch (Exception ex) {
        Log.Write("keeper task through COM failed (" + ex.Message + "); using schtasks");
        if (!Schtasks.CreateKeeper(c.KeeperTask, exe, c.SettingsPath))
          throw new InvalidOperationException("could not register the keeper task " + c.KeeperTask);
      }
    }

    // Only what this program put there: the startup entry, its own task and the host's
    // required file.
    public static int Uninstall(Config c) {
      // Tell both processes to stop for good.
      File.WriteAllText(c.State("keeper-exit"), "uninstall");
      File.WriteAllText(c.State("tray-exit"), "uninstall");
      // The keeper task is deleted only through the COM interface, and only when it is known to
      // exist.
      if (!string.IsNullOrEmpty(c.KeeperTask) && Tasks.Exists(c.KeeperTask)) {
        dynamic svc = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));
        svc.Connect();
        svc.GetFolder("\\").DeleteTask(c.KeeperTask, 0);
      }
      // The settings are read again from disk, so the flag in force now decides whether a sign-in
      // entry is removed.
      if (!Json.Flag(Json.Read(c.SettingsPath), "noSignInEntry", false))
        StartupSetting.Unregister();
      if (c.IsHost && !string.IsNullOrEmpty(c.Home)) File.Delete(Path.Combine(c.Home, "tray-required.json"));
      return 0;
    }
  }
}
