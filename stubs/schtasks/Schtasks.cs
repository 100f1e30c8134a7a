// A stand-in for Windows' schtasks.exe, for the calls the program makes. A task is a file in one
// folder, RALNETEC_TASKS or else ~/.ralnetec/tasks, named after the task: its first line says
// whether it is enabled, its second holds the /TR command line, its third the pid and start time
// of what /Run started. There is no scheduler here: nothing runs on a timer, only on /Run.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

static class Schtasks {
    [DllImport("libc")] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int dup2(int from, int to);

    static string Option(string[] args, string name) {
        int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? null : i + 1 < args.Length ? args[i + 1] : "";
    }

    static int Main(string[] args) {
        string dir = Environment.GetEnvironmentVariable("RALNETEC_TASKS");
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ralnetec", "tasks");
        string name = Option(args, "/TN");
        if (string.IsNullOrEmpty(name)) { Console.Error.WriteLine("ERROR: /TN is needed."); return 1; }
        string file = Path.Combine(dir, name);
        if (Option(args, "/Create") != null) {
            Directory.CreateDirectory(dir);
            File.WriteAllLines(file, new[] { "true", Option(args, "/TR") ?? "" });
            Console.WriteLine("SUCCESS: The scheduled task \"" + name + "\" has successfully been created.");
            return 0;
        }
        if (!File.Exists(file)) {
            Console.Error.WriteLine("ERROR: The system cannot find the file specified.");
            return 1;
        }
        string[] task = File.ReadAllLines(file);
        bool enabled = task[0] == "true";
        if (Option(args, "/Query") != null) {
            if (Option(args, "/XML") != null)
                Console.WriteLine("<?xml version=\"1.0\"?>\n<Task><Settings><Enabled>" + (enabled ? "true" : "false")
                    + "</Enabled></Settings></Task>");
            else Console.WriteLine(name + (enabled ? " Ready" : " Disabled"));
            return 0;
        }
        if (Option(args, "/Change") != null) {
            task[0] = Option(args, "/ENABLE") != null ? "true" : Option(args, "/DISABLE") != null ? "false" : task[0];
            File.WriteAllLines(file, task);
            return 0;
        }
        if (Option(args, "/Run") != null) {
            if (!enabled) { Console.Error.WriteLine("ERROR: The task is disabled."); return 1; }
            // The command line is the program, quoted or not, then its arguments.
            string line = task[1].Trim();
            int cut = line.StartsWith("\"") ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
            if (cut <= 0) cut = line.Length;
            // The task outlives this program, so it must not hold the caller's pipes open.
            int nothing = open("/dev/null", 2);
            for (int fd = 0; fd < 3; fd++) dup2(nothing, fd);
            Process started = Process.Start(new ProcessStartInfo(line.Substring(0, cut).Trim('"'),
                line.Substring(cut).Trim()) { UseShellExecute = false });
            File.WriteAllLines(file, new[] { task[0], task[1],
                started.Id + " " + started.StartTime.ToUniversalTime().Ticks });
            return 0;
        }
        if (Option(args, "/End") != null) {
            if (task.Length > 2) {
                string[] run = task[2].Split(' ');
                try {
                    Process p = Process.GetProcessById(int.Parse(run[0]));
                    // A recycled pid belongs to another process.
                    if (p.StartTime.ToUniversalTime().Ticks.ToString() == run[1]) p.Kill();
                } catch (ArgumentException) { /* already ended */ }
                File.WriteAllLines(file, new[] { task[0], task[1] });
            }
            return 0;
        }
        Console.Error.WriteLine("ERROR: Invalid syntax.");
        return 1;
    }
}
