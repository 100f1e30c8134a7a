using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

namespace RalneTec {
/* Where things are, per install, decided at install time rather than rediscovering the layout. */
class Config {
    public string SettingsPath, /* RalneTec's own settings */
        StateDir;
    public string Role, Home, AppExe, ReleaseLock,
        WatchdogTask, GatewayTask, KeeperTask,
        WatchdogHome;
    public int IconGraceSeconds, StaleSeconds, StopSeconds, FallbackSeconds;
    public List<PieceSpec> Pieces = new List<PieceSpec>();

    public static string DefaultPath() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RalneTec", "config.json");
    }

    public static Config Load(string path) {
        var root = Json.Read(path);
        if (root == null) throw new InvalidOperationException("cannot read the tray settings at " + path);
        /* Every absent key is an older install, not an error: each one falls back to a default. */
        var c = new Config {
            SettingsPath = Path.GetFullPath(path),
            Role = Json.Text(root, "role", "client"),
            Home = Json.Text(root, "home", null),
            AppExe = Json.Text(root, "appExe", null),
            ReleaseLock = Json.Text(root, "releaseLock", null),
            WatchdogTask = Json.Text(root, "watchdogTask", null),
            GatewayTask = Json.Text(root, "gatewayTask", null),
            KeeperTask = Json.Text(root, "keeperTask", null),
            WatchdogHome = Json.Text(root, "watchdogHome",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "taltelio-watchdog")),
            IconGraceSeconds = (int)Json.Number(root, "iconGraceSeconds", 60L),
            FallbackSeconds = (int)Json.Number(root, "fallbackSeconds", 20L),
            StaleSeconds = (int)Json.Number(root, "staleSeconds", 30L),
            StopSeconds = (int)Json.Number(root, "stopSeconds", 60L),
        };
        // State files live beside the settings file, whatever path was loaded.
        c.StateDir = Path.GetDirectoryName(c.SettingsPath);
        object list;
        // A pieces value that is not a list is ignored; an element that is not an object throws
        // InvalidCastException.
        if (root.TryGetValue("pieces", out list) && list is System.Collections.IEnumerable)
            foreach (var o in (System.Collections.IEnumerable)list)
                c.Pieces.Add(PieceSpec.From((Dictionary<string, object>)o));
        return c;
    }

    /* Whether this machine is today's host, from host.json rather than the role - the role
       is a rank and changes when someone is promoted. host.json names the host by install
       id: install is once per machine, so that is exactly "this machine". */
    public bool IsHost {
        get {
            bool recorded;
            var host = RecordedHost(out recorded);
            // With a record, an empty host id or an empty install id never matches, so two
            // unidentified machines cannot both claim host.
            if (recorded)
                return !string.IsNullOrEmpty(host) && string.Equals(host, InstallId, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(GatewayTask) && Tasks.Exists(GatewayTask);
            /* No host.json: judged by the role, and the gateway task is still the point of
               running a host. */
            return Role == "host" && !string.IsNullOrEmpty(GatewayTask) && Tasks.Exists(GatewayTask);
        }
    }

    string RecordedHost(out bool hasRecord) {
        hasRecord = false;
        if (string.IsNullOrEmpty(Home)) return "";
        var path = Path.Combine(Home, "host.json");
        if (!File.Exists(path)) return "";
        var json = Json.Read(path);
        if (json == null) return "";
        // A host.json that parses counts as a record even when it names no host, and then IsHost
        // is false regardless of the role.
        hasRecord = true;
        object h;
        if (!json.TryGetValue("host", out h) || h == null) return "";
        var d = h as Dictionary<string, object>;
        return d == null ? "" : Json.Text(d, "id", "");
    }

    /* Identity comes from the installer's file rather than being recomputed - and a machine
       that predates the file simply has no identity. */
    string _installId;
    public string InstallId {
        get {
            // An empty result is cached as well as a valid id, so a missing or malformed file is
            // read only once; with no Home it stays null.
            if (_installId != null || string.IsNullOrEmpty(Home)) return _installId;
            try {
                var text = File.ReadAllText(Path.Combine(Home, "install_id")).Trim().ToLowerInvariant();
                // Anything other than exactly 32 hex characters after trimming and lowering counts
                // as no identity.
                _installId = Regex.IsMatch(text, "^[0-9a-f]{32}$") ? text : "";
            } catch (IOException) { _installId = ""; }
            catch (UnauthorizedAccessException) { _installId = ""; }
            return _installId;
        }
    }

    /* The pieces this Start/Stop acts on: all of them where this machine is the host,
       else only this machine's local ones. */
    public IEnumerable<PieceSpec> LocalPieces() {
        var host = IsHost;
        foreach (var p in Pieces) if (host || p.Kind == "local") yield return p;
    }

    /* {python} and {code} for one piece, at the release live now. Read at the moment of
       use: an update can land while the tray is running and must not strand it on the last
       release. Read failure keeps the fixed paths rather than inventing some. */
    public Dictionary<string, string> CodeNow(PieceSpec p) {
        var live = new Dictionary<string, string> { { "{python}", p.Python }, { "{code}", p.Code } };
        if (string.IsNullOrEmpty(Home)) return live;
        string id;
        try { id = File.ReadAllText(Path.Combine(Home, "current.txt")).Trim(); }
        catch (IOException) { return live; }
        catch (UnauthorizedAccessException) { return live; }
        // Only a 12-character hex id is trusted as a directory name under releases, so the file's
        // content cannot steer the path elsewhere.
        if (!Regex.IsMatch(id, "^[0-9a-f]{12}$")) return live;
        var release = Path.Combine(Home, "releases", id);
        live["{python}"] = Path.Combine(release, "venv", "Scripts", "python.exe");
        live["{code}"] = Path.Combine(release, "repo");
        return live;
    }

    public string State(string name) { return Path.Combine(StateDir, name); }

    /* Where Stop is recorded: beside host.json on the host, else in the tray's own state
       directory. */
    public string StopRecordPath {
        // A host with no Home, judged by its role alone, keeps it in the state directory too.
        get { return IsHost && !string.IsNullOrEmpty(Home) ? Path.Combine(Home, "taltelio-stopped.json") : State("stopped.json"); }
    }

    /* The installer's switch for whether quitting the tray stops the download page. Read
       fresh each time - it can change under a running tray - and read failure keeps the
       default of on. Simple two-level parse, no YAML collection underneath. */
    public bool QuitStopsDownloadPage() {
        if (string.IsNullOrEmpty(Home)) return true;
        try { return Yaml.TrayFlag(File.ReadAllLines(Path.Combine(Home, "config.yaml")), "quit_stops_download_page", true); }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}

/* A single, bounded parse: the settings this reads are one flat two-level mapping, and
   they do not earn a YAML library. */
static class Yaml {
    public static bool TrayFlag(string[] lines, string key, bool fallback) {
        var inTray = false;
        foreach (var raw in lines) {
            // Everything after the first # is dropped, including a # inside a quoted value.
            var line = raw.Split('#')[0].TrimEnd();
            if (line.Length == 0) continue;
            // An unindented line opens a new section; only a line that is exactly "tray:" starts
            // the one searched.
            if (!char.IsWhiteSpace(line[0])) { inTray = line == "tray:"; continue; }
            var entry = line.Trim().Split(new[] { ':' }, 2);
            if (!inTray || entry.Length != 2 || entry[0] != key) continue;
            var value = entry[1].Trim().ToLowerInvariant();
            // Values other than true or false are skipped, and a later line for the same key can
            // still decide.
            if (value == "false") return false;
            if (value == "true") return true;
        }
        return fallback;
    }
}

/* One line per event, rotated past a megabyte, for post-mortems. Logging must never be
   able to take the tray down - a lost log line is nothing next to a lost icon. */
static class Log {
    public static string Dir;
    public static void Write(string message) {
        if (Dir == null) return;
        try {
            var file = Path.Combine(Dir, "tray.log");
            // Past 1,000,000 bytes the log moves to tray.log.1, replacing the previous one, so at
            // most two files are kept.
            if (File.Exists(file) && new FileInfo(file).Length > 1000000) {
                var old = file + ".1";
                if (File.Exists(old)) File.Delete(old);
                File.Move(file, old);
            }
            /* The pid rides along: with two trays running, their lines are otherwise
               unreadable. */
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ")
                + Process.GetCurrentProcess().Id + " " + message + Environment.NewLine);
        } catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/* What is running, by native API: PROCESS_QUERY_LIMITED_INFORMATION for a process's image
   path, and WMI for the parent-child tree. */
static class Procs {
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(int access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr handle);
    /* UTC ticks rather than a local DateTime, so a comparison survives a clock change
       such as daylight saving. */
    public static long StartTicks(Process p) {
        try { return p.StartTime.ToUniversalTime().Ticks; }
        catch (Win32Exception) { return 0; }
        catch (InvalidOperationException) { return 0; }
    }

    /* The process, if that pid is alive and started when expected. Pid recycling between
       reading a pidfile and acting on it is the race this closes. */
    public static Process Live(int pid, long started) {
        try {
            var p = Process.GetProcessById(pid);
            if (p.HasExited) return null;
            var ticks = StartTicks(p);
            // Start times within one second (10,000,000 ticks) count as the same process; a start
            // time that cannot be read (0) never matches.
            return ticks != 0 && Math.Abs(ticks - started) < 10000000 ? p : null;
        } catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
        catch (Win32Exception) { return null; }
    }

    public static string ImagePath(int pid) {
        // 0x1000 is PROCESS_QUERY_LIMITED_INFORMATION; a process that cannot be opened gives null,
        // which never equals a path.
        var h = OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return null;
        try {
            var size = 2048;
            var path = new StringBuilder(size);
            return QueryFullProcessImageName(h, 0, path, ref size) ? path.ToString() : null;
        } finally { CloseHandle(h); }
    }

    public static List<Process> ByImage(string exe) {
        var found = new List<Process>();
        if (string.IsNullOrEmpty(exe)) return found;
        // Matching by name alone could catch another program's process with the same name, so each
        // candidate's full image path must also match.
        var full = Path.GetFullPath(exe);
        foreach (var candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(full)))
            if (string.Equals(ImagePath(candidate.Id), full, StringComparison.OrdinalIgnoreCase))
                found.Add(candidate);
        return found;
    }

    /* Ends a process and everything started under it, from one snapshot of the process
       table taken up front. */
    public static bool KillTree(Process root) {
        var parents = new Dictionary<int, List<int>>();
        using (var search = new ManagementObjectSearcher(
                "SELECT ProcessId, ParentProcessId FROM Win32_Process"))
        foreach (ManagementObject o in search.Get()) {
            var parent = Convert.ToInt32(o["ParentProcessId"]);
            if (!parents.ContainsKey(parent)) parents[parent] = new List<int>();
            parents[parent].Add(Convert.ToInt32(o["ProcessId"]));
        }
        // The root's own start time becomes the lower bound its children are checked against.
        return Kill(root, StartTicks(root), parents, new HashSet<int>());
    }

    static bool Kill(Process p, long started, Dictionary<int, List<int>> parents, HashSet<int> seen) {
        // A pid already visited returns true, so a cycle in stale snapshot data cannot recurse
        // forever.
        if (!seen.Add(p.Id)) return true;
        var clean = true;
        List<int> children;
        if (parents.TryGetValue(p.Id, out children)) {
            foreach (var id in children) {
                // The tray never ends itself, even when it sits under the tree being ended.
                if (id == Process.GetCurrentProcess().Id) continue;
                try {
                    var child = Process.GetProcessById(id);
                    /* The snapshot is taken before any of this, so its parent IDs can belong
                       to a process that ended since - and a PID that has been reused now
                       parents a stranger. Three things have to agree before anything under
                       a snapshot entry is ended: the entry is still running as that ID, it
                       was not started before the process being ended, and it is not a
                       tray. */
                    var path = ImagePath(id);
                    if (path != null && path.EndsWith("\\RalneTec.exe", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var born = StartTicks(child);
                    // A child born before its recorded parent cannot really be its child, so the
                    // snapshot entry belongs to a reused pid and is skipped.
                    if (born < started) continue;
                    clean &= Kill(child, born, parents, seen);
                } catch (ArgumentException) { /* already gone */ }
            }
        }
        try {
            p.Kill();
            /* Bounded, and it decides whether the tree really went. */
            return p.WaitForExit(10000) && clean;
        } catch (InvalidOperationException) { return clean; /* gone in the meantime */ }
        catch (Win32Exception e) { Log.Write("cannot end process " + p.Id + ": " + e.Message); return false; }
    }
}

/* Which process listens on a TCP port, by the OS table - so "up" means a listener
   exists, not that something answers. */
static class Ports {
    [StructLayout(LayoutKind.Sequential)]
    struct Row {
        public uint State, LocalAddr, LocalPort, RemoteAddr, RemotePort, Pid;
    }
    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, int reserved);

    public static List<int> Listeners(int port) {
        var found = new List<int>();
        int size = 0;
        // The first call passes no buffer only to learn the size; family 2 is IPv4 and class 3
        // asks for listening rows that carry the owning pid.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, 2, 3, 0);
        // Extra room beyond the reported size, because connections can open between the two calls
        // and grow the table.
        var buffer = Marshal.AllocHGlobal(size + 4096);
        try {
            size += 4096;
            // Any failure, including a table that outgrew the padded buffer, yields an empty list
            // rather than a partial one.
            if (GetExtendedTcpTable(buffer, ref size, false, 2, 3, 0) != 0) return found;
            var count = Marshal.ReadInt32(buffer);
            var rowSize = Marshal.SizeOf(typeof(Row));
            for (var i = 0; i < count; i++) {
                // Rows follow a four-byte count at the head of the buffer, so row i starts at 4 +
                // i * rowSize bytes.
                var row = (Row)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + 4 + i * rowSize), typeof(Row));
                // The port is stored in network byte order in the low 16 bits; port 8080 arrives
                // as 0x901F and is swapped back before comparing.
                if ((ushort)IPAddress.NetworkToHostOrder((short)row.LocalPort) == port) found.Add((int)row.Pid);
            }
        } finally { Marshal.FreeHGlobal(buffer); }
        return found;
    }
}

/* The scheduled tasks, by their own tool: schtasks.exe. */
static class Schtasks {
    static int Run(string arguments, out string output) {
        var info = new ProcessStartInfo("schtasks.exe", arguments) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using (var p = Process.Start(info)) {
            // Both streams are drained before waiting, since a full pipe would block schtasks and
            // the wait would only end at the timeout.
            output = p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit(30000);
            // A run that outlives the 30 second wait reports -1, which every caller treats as
            // failure.
            return p.HasExited ? p.ExitCode : -1;
        }
    }

    public static bool Query(string name) {
        string ignored;
        return Run("/Query /TN " + Control.Quote(name), out ignored) == 0;
    }

    /* Settings/Enabled in the task's own XML. Null means the task could not be read at
       all, which takes no decision either way. */
    public static bool? Enabled(string name) {
        string xml;
        if (Run("/Query /TN " + Control.Quote(name) + " /XML", out xml) != 0) return null;
        var settings = Regex.Match(xml, @"<Settings>[\s\S]*?<Enabled>(true|false)</Enabled>",
            RegexOptions.IgnoreCase);
        // Settings without an Enabled element read as enabled, the Task Scheduler's default.
        return !settings.Success
            || string.Equals(settings.Groups[1].Value, "true", StringComparison.OrdinalIgnoreCase);
    }

    public static bool Change(string name, bool on) {
        string ignored;
        return Run("/Change /TN " + Control.Quote(name) + (on ? " /ENABLE" : " /DISABLE"), out ignored) == 0;
    }

    public static bool Start(string name) {
        string ignored;
        return Run("/Run /TN " + Control.Quote(name), out ignored) == 0;
    }

    public static bool End(string name) {
        string ignored;
        return Run("/End /TN " + Control.Quote(name), out ignored) == 0;
    }

    /* A keeper task that runs every minute. */
    public static bool CreateKeeper(string name, string exe, string config) {
        var run = Control.Quote(exe) + " keeper --config " + Control.Quote(config);
        // Inner quotes are backslash-escaped so the whole command survives as one /TR argument
        // inside the outer quotes.
        var tr = run.Replace("\"", "\\\"");
        string ignored;
        // /F replaces an existing task of the same name; /IT with /RL LIMITED runs it only in the
        // logged-on user's session without elevation.
        return Run("/Create /F /SC MINUTE /MO 1 /TN " + Control.Quote(name) + " /TR \"" + tr + "\" /IT /RL LIMITED", out ignored) == 0;
    }
}

/* The Windows service pieces, through the Service Control Manager. */
static class Services {
    public static bool Running(string name) {
        if (string.IsNullOrEmpty(name)) return false;
        try {
            using (var s = new ServiceController(name)) return s.Status == ServiceControllerStatus.Running;
        } catch (InvalidOperationException) { return false; /* no such service */ }
    }

    public static bool Set(string name, bool on, int seconds) {
        var want = on ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
        try {
            using (var s = new ServiceController(name)) {
                if (s.Status != want) {
                    if (on) s.Start(); else s.Stop();
                }
                s.WaitForStatus(want, TimeSpan.FromSeconds(seconds));
                return true;
            }
        } catch (InvalidOperationException e) {
            Log.Write("service " + name + " is missing or refused " + (on ? "start" : "stop") + ": " + e.Message);
            return false;
        } catch (System.ServiceProcess.TimeoutException) {
            Log.Write("service " + name + " did not " + (on ? "start" : "stop") + " within " + seconds + "s");
            return false;
        }
    }
}
}
