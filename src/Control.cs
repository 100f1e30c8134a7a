using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RalneTec
{
    internal static class Control
    {
        // Starting and stopping run one at a time.
        private static T Exclusive<T>(Config c, Func<T> work)
        {
            using (var m = new Mutex(false, Names.For(c, "control")))
            {
                // An abandoned mutex is acquired by this wait, so the work goes ahead after a
                // holder died without releasing it.
                try { if (!m.WaitOne(TimeSpan.FromMinutes(5))) throw new InvalidOperationException("Taltelio is busy starting or stopping"); }
                catch (AbandonedMutexException) { }
                // Release runs only after the wait succeeded, because a timeout throws before this
                // point.
                try { return work(); }
                finally { m.ReleaseMutex(); }
            }
        }

        // What a quit will do, shown before it happens.
        public static string Confirmation(Config c)
        {
            var sb = new StringBuilder();
            if (c.IsHost)
            {
                sb.Append("Chats from your phone and Mac and Taltelio's scheduled tasks will stop until you start Taltelio again on this PC. ");
                if (c.QuitStopsDownloadPage())
                    sb.Append("The download page at download.example will go offline too. ");
                sb.Append("You can't start Taltelio from your phone or Mac.");
            }
            else
            {
                sb.Append("This closes Taltelio on this computer only. Taltelio keeps running on the computer that hosts it.");
            }
            // Only records of these kinds are listed; an update record is never ended by a quit.
            var running = Inventory.Records(c).Where(r =>
                r.Kind == "terminal" || r.Kind == "program" || r.Kind == "build").ToList();
            if (running.Count > 0)
                sb.Append("\n\nThese will be ended:\n" + string.Join("\n",
                    running.Select(r => "  " + r.Label)));
            // Pieces of kind finish are left running by a quit and are listed so the user knows
            // they continue.
            var slow = c.LocalPieces().Where(
                p => p.Kind == "finish" && Inventory.IsRunning(p)).ToList();
            if (slow.Count > 0)
                sb.Append("\n\nThese will finish first:\n" + string.Join("\n",
                    slow.Select(p => "  " + p.Label)));
            return sb.ToString();
        }

        // What an update in flight and a dead one mean to a quit are not the same answer.
        public static string QuitBlocked(Config c, List<Running> all)
        {
            // An update in flight is checked before a dead one, because an update that is still
            // running is not being cleaned up.
            if (Inventory.Updating(all))
                return "Taltelio is updating. Quit when the update has finished.";
            if (c.IsHost && Inventory.DeadUpdate(c))
                return "An update stopped unexpectedly and is being cleaned up. Try again in a few minutes.";
            return null;
        }

        public static Outcome Quit(Config c, string reason)
        {
            return Exclusive(c, () => QuitLocked(c, reason));
        }

        private static Outcome QuitLocked(Config c, string reason)
        {
            // The check runs inside the mutex so a second start or quit cannot slip in between
            // check and action.
            var blocked = QuitBlocked(c, Inventory.All(c));
            if (blocked != null) return Outcome.Fail(blocked);
            var host = c.IsHost;
            // The earlier reason is kept so a failed quit removes only a stop record it wrote
            // itself.
            var previous = StopRecord.Reason(c);
            StopRecord.Write(c, reason);

            // The switch comes off before anything stops, so the watchdog cannot
            // put Taltelio straight back up.
            if (host && !string.IsNullOrEmpty(c.WatchdogTask))
            {
                // If the watchdog cannot be switched off, nothing has been stopped yet, so the
                // quit backs out completely.
                if (!Tasks.SetEnabled(c.WatchdogTask, false))
                {
                    if (previous == null) StopRecord.Clear(c);
                    return Outcome.Fail("Could not turn off the watchdog, so nothing was stopped.");
                }
                Tasks.End(c.WatchdogTask);
            }

            // An update started between deciding and doing anything.
            if (Inventory.Updating(Inventory.All(c)))
            {
                if (previous == null) StopRecord.Clear(c);
                if (host) Tasks.SetEnabled(c.WatchdogTask, true);
                return Outcome.Fail("An update started just now. Quit when it has finished.");
            }
            // Forget what was wanted running, so the next start begins fresh.
            File.Delete(c.State("wanted.json"));

            var failed = new List<string>();
            // An update is never ended here.
            foreach (var r in Inventory.Records(c))
                if (r.Kind != "update" && !Procs.KillTree(r.Process))
                    failed.Add(r.Label);

            // When quitting leaves the download page up, the pieces that serve it keep running.
            var keepPage = host && !c.QuitStopsDownloadPage();
            // Every piece is attempted even after a failure, so one stuck piece does not leave the
            // rest running.
            foreach (var p in c.LocalPieces())
            {
                if (p.Kind == "finish") continue;
                if (keepPage && p.PageSetting != null) continue;
                if (!Stop(c, p)) failed.Add(p.Label);
            }

            // The app is closed after the pieces.
            if (!CloseApp(c)) failed.Add("Taltelio app");

            return failed.Count == 0 ? Outcome.Done()
                : Outcome.Fail("These did not stop: " + string.Join(", ", failed));
        }

        private static bool Stop(Config c, PieceSpec p)
        {
            if (!Inventory.IsRunning(p)) return true;
            Log.Write("stopping " + p.Id);

            if (p.Kind == "service")
                return Services.Set(p.Service, false, c.StopSeconds);

            // A local piece is ended by its own images.
            if (p.Kind == "local")
            {
                bool done = true;
                foreach (var e in p.Exes)
                    foreach (var running in Procs.ByImage(e))
                        done &= Procs.KillTree(running);
                return done;
            }

            // A marker file asks the piece to stop by itself.
            if (!string.IsNullOrEmpty(p.StopFile))
            {
                bool unused;
                try { File.WriteAllText(p.StopFile, DateTime.Now.ToString("o")); }
                catch (IOException e) { Log.Write("could not ask " + p.Id + " to stop: " + e.Message); }
                catch (UnauthorizedAccessException e) { Log.Write("could not ask " + p.Id + " to stop: " + e.Message); }
                // Waits up to 10 seconds for the piece to leave its port, then falls through to
                // the stronger steps below.
                Wait.Until(() => Inventory.Listening(p, out unused).Count == 0, 10);
            }

            if (p.StopCommand.Count > 0)
            {
                bool unused;
                // The stop command and its environment are filled in with the
                // values the piece is running with now.
                var code = c.CodeNow(p);
                // Each key in the piece's current code values is replaced by its value in every
                // argument; null values leave the key text as it stands.
                Func<string, string> fill = t =>
                    code.Aggregate(t, (x, pair) =>
                        pair.Value == null ? x : x.Replace(pair.Key, pair.Value));

                var env = p.StopEnv == null ? null
                    : p.StopEnv.ToDictionary(e => e.Key, e => (object)fill(Convert.ToString(e.Value)));
                // The command gets twice the stop time, for example 30 seconds when StopSeconds is
                // 15.
                Run(p.StopCommand.Select(fill).ToList(), env, c.StopSeconds * 2);
                Wait.Until(() => Inventory.Listening(p, out unused).Count == 0, c.StopSeconds);
            }

            bool foreign;
            // Listeners of other programs on the port are never killed, only the piece's own.
            var copies = Inventory.Listening(p, out foreign);
            if (Tasks.Running(p.Task)) Tasks.End(p.Task);
            foreach (var conn in copies) Procs.KillTree(conn);
            // Success means the piece's own check reports it stopped, whatever the steps above
            // returned.
            return Wait.Until(() => !Inventory.IsRunning(p), c.StopSeconds);
        }

        private static bool CloseApp(Config c)
        {
            var copies = Procs.ByImage(c.AppExe);
            if (copies.Count == 0) return true;
            // A polite close goes to windowed copies first; copies still present after 10 seconds
            // are killed.
            foreach (var p in copies)
                if (!p.HasExited && p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow();
            if (Wait.Until(() => Procs.ByImage(c.AppExe).Count == 0, 10)) return true;
            foreach (var p in Procs.ByImage(c.AppExe)) Procs.KillTree(p);
            return Wait.Until(() => Procs.ByImage(c.AppExe).Count == 0, 10);
        }

        public static int Run(List<string> command, Dictionary<string, object> environment, int seconds)
        {
            var info = new ProcessStartInfo(command[0],
                string.Join(" ", command.Skip(1).Select(Quote)))
            { UseShellExecute = false, CreateNoWindow = true };
            if (environment != null)
                foreach (var e in environment)
                    info.EnvironmentVariables[e.Key] = Convert.ToString(e.Value);

            try
            {
                using (var p = Process.Start(info))
                {
                    // On timeout the whole process tree is ended and -1 is returned, the same
                    // value as a command that could not start.
                    if (!p.WaitForExit(seconds * 1000))
                    {
                        Log.Write("command timed out: " + command[0]);
                        Procs.KillTree(p);
                        return -1;
                    }
                    return p.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Log.Write("cannot run " + command[0] + ": " + e.Message);
                return -1;
            }
        }

        public static string Quote(string arg)
        {
            // Arguments with no space, tab or quote pass as they are; an empty argument is always
            // quoted, so it still counts as one.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            // Backslashes right before a quote or the end are doubled and each quote is escaped,
            // so the argument reads back as written: a\"b becomes "a\\\"b".
            return "\"" + Regex.Replace(arg, @"(\\*)(""|$)", m =>
                m.Groups[1].Value + m.Groups[1].Value +
                (m.Groups[2].Value == "\"" ? "\\\"" : "")) + "\"";
        }

        public static Outcome Start(Config c)
        {
            // Start is refused when the tray cannot be shown.
            if (!Supervise.Ensure(c)) return Outcome.Fail("The tray icon could not be shown, so Taltelio was not started.");
            return Exclusive(c, () => StartLocked(c));
        }

        private static Outcome StartLocked(Config c)
        {
            // The stop record is cleared on every machine, including one that does not host
            // Taltelio.
            StopRecord.Clear(c);
            // Only the machine that hosts Taltelio starts the other pieces.
            if (!c.IsHost) return Outcome.Done();
            var failed = new List<string>();
            if (!string.IsNullOrEmpty(c.WatchdogTask))
                if (!Tasks.SetEnabled(c.WatchdogTask, true)) failed.Add("Watchdog");

            // In reverse order of the list.
            foreach (var p in Enumerable.Reverse(c.LocalPieces()))
                if (p.Kind != "finish" && p.Kind != "local" && !Inventory.IsRunning(p))
                {
                    var ok = p.Kind == "service"
                        ? Services.Set(p.Service, true, c.StopSeconds)
                        : Tasks.Start(p.Task);
                    if (!ok) failed.Add(p.Label);
                }
            return failed.Count == 0 ? Outcome.Done()
                : Outcome.Fail("These did not start: " + string.Join(", ", failed));
        }

        // The gateway starting on the host is a request to bring Taltelio up, so it
        // clears a quit record.
        public static Outcome Ensure(Config c, bool gatewayStarting)
        {
            if (gatewayStarting && c.IsHost)
            {
                StopRecord.Clear(c);
                // Stopping leaves this switch off.
                if (!string.IsNullOrEmpty(c.WatchdogTask)) Tasks.SetEnabled(c.WatchdogTask, true);
            }
            if (!Supervise.Ensure(c)) return Outcome.Fail("The tray icon could not be shown.");
            return Outcome.Done();
        }

        public static Outcome SignIn(Config c)
        {
            // Sign-in entries can run before the desktop is ready to own a window,
            // so wait up to ten minutes for it.
            if (!Wait.Until(Supervise.DesktopUsable, 600))
                Log.Write("no usable desktop 10 minutes after sign-in");
            if (StartupSetting.Wanted(c)) return Start(c);
            // Startup is off. If nothing but the watchdog is up, record the stop and
            // switch the tasks off.
            if (Inventory.All(c).All(r => r.Kind == "watchdog"))
            {
                StopRecord.Write(c, "startup-off");
                if (c.IsHost) Tasks.SetEnabled(c.WatchdogTask, false);
                Tasks.SetEnabled(c.KeeperTask, false);
                return Outcome.Done();
            }
            if (!Supervise.Ensure(c)) return Outcome.Fail("The tray icon could not be shown.");
            return Outcome.Done();
        }

        // Opening brings Taltelio up after a stop, but not in the middle of an update.
        public static Outcome Open(Config c)
        {
            // With no stop record Taltelio is treated as meant to be up, so opening only ensures the
            // tray icon.
            if (Inventory.Updating(Inventory.All(c)) || StopRecord.Reason(c) == null)
            {
                if (!Supervise.Ensure(c)) return Outcome.Fail("The tray icon could not be shown.");
                return Outcome.Done();
            }
            return Start(c);
        }
    }
}
