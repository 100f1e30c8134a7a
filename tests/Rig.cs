/*
 * Gives each test its own folder and runs commands there. Start sends any command through the
 * launcher under /bin/sh, with its output in name.out and name.err; Finish waits for it and reads
 * both back. Program and Run add mono, the built exe and --config; Schtasks, Task and TaskEnabled
 * drive the task files through the built schtasks.exe. Dispose ends what is still running from the
 * folder and deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Xunit;

namespace RalneTec.Tests {
    // One test's machine: a fresh folder with its own HOME (registry, tasks, services), the
    // settings and state under st/, and the built RalneTec.exe run through the stand-ins' launcher.
    public sealed class Rig : IDisposable {
        /// <summary>
        /// Walks up from the test's base folder until it finds one that holds stubs/run.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public readonly string Dir, Home, State, ConfigPath, Exe;

        public Rig() {
            // Eight hex digits of a GUID keep folders apart, and the folder name in every path
            // lets Dispose find leftover processes.
            Dir = Path.Combine(Path.GetTempPath(), "ralnetec-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Home = Path.Combine(Dir, "home");
            State = Path.Combine(Dir, "st");
            ConfigPath = Path.Combine(State, "config.json");
            Directory.CreateDirectory(Home);
            Directory.CreateDirectory(State);
            Exe = typeof(Config).Assembly.Location;
        }

        static string FindRepo() {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "run"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public void Write(string relative, string text) {
            var path = Path.Combine(Dir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Read(string relative) {
            var path = Path.Combine(Dir, relative);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        public bool Exists(string relative) { return File.Exists(Path.Combine(Dir, relative)); }

        // Starts a command through the launcher, its output going to files so that the processes
        // it leaves behind cannot hold a pipe open.
        public Process Start(string name, params string[] command) {
            // "sh" becomes $0, so "$@" is the launcher and then the command, and exec makes the
            // shell become it. The arguments are joined with spaces and split again, so an
            // argument that holds spaces must bring its own quotes, as Task's /TR does.
            var info = new ProcessStartInfo("/bin/sh",
                "-c 'exec \"$@\" >\"$OUT\" 2>\"$ERR\"' sh " + Path.Combine(Repo, "stubs", "run") + " "
                + string.Join(" ", command)) { UseShellExecute = false };
            // With HOME here, Mono's registry and the default task and service folders all lie
            // inside the rig.
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["OUT"] = Path.Combine(Dir, name + ".out");
            info.EnvironmentVariables["ERR"] = Path.Combine(Dir, name + ".err");
            // Removed so that the folders under HOME are used, which are the paths the tests read.
            info.EnvironmentVariables.Remove("RALNETEC_TASKS");
            info.EnvironmentVariables.Remove("RALNETEC_SERVICES");
            return Process.Start(info);
        }

        public Result Finish(Process p, string name, int seconds = 60) {
            // Fails the test if the process has not ended in time; Out and Err are null when their
            // files are missing.
            Assert.True(p.WaitForExit(seconds * 1000), name + " did not end");
            return new Result { Code = p.ExitCode, Out = Read(name + ".out"), Err = Read(name + ".err") };
        }

        // The built program on this rig's settings, its output under name.
        public Process Program(string name, params string[] args) {
            return Start(name, new[] { "mono", Exe }.Concat(args).Concat(new[] { "--config", ConfigPath }).ToArray());
        }

        /// <summary>
        /// Every Run reuses run.out and run.err, so each Run overwrites the last one's output.
        /// </summary>
        public Result Run(params string[] args) { return Finish(Program("run", args), "run"); }

        public Result Schtasks(params string[] args) {
            return Finish(Start("schtasks", new[] { "mono", Path.Combine(Repo, "stubs", "bin", "schtasks.exe") }.Concat(args).ToArray()), "schtasks");
        }

        public void Task(string name, string command, bool enabled = true) {
            // Single quotes keep the command one argument for /TR.
            Assert.Equal(0, Schtasks("/Create", "/F", "/SC", "MINUTE", "/MO", "1", "/TN", name, "/TR", "'" + command + "'").Code);
            if (!enabled) Schtasks("/Change", "/TN", name, "/DISABLE");
        }

        public bool? TaskEnabled(string name) {
            var r = Schtasks("/Query", "/TN", name, "/XML");
            // Null when the query fails, as it does for a task with no file.
            return r.Code != 0 ? (bool?)null : r.Out.Contains("<Enabled>true</Enabled>");
        }

        public static int FreePort() {
            // Port 0 lets the system choose a free port, which is released at once for a server to
            // take.
            var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static bool Listening(int port) {
            // True only when something on the loopback address accepts the connection.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        public static Process Listener(int port) {
            return Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m http.server " + port + " --bind 127.0.0.1") { UseShellExecute = false, RedirectStandardError = true });
        }

        // Whatever a job left running from this folder is ended.
        public void Dispose() {
            // pkill -f matches whole command lines, so it ends any process that has the rig folder
            // in its arguments, such as the program run with --config.
            Process.Start("pkill", "-f " + Dir).WaitForExit();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    public class Result {
        public int Code;
        public string Out, Err;
    }
}
