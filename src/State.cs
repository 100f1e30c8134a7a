using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace RalneTec {
    internal static class Beat {
        /// <summary>
        /// The start time is stored with the pid so a reader can tell a reused pid from the process
        /// that wrote it.
        /// </summary>
        public static void Write(Config c, string who, bool iconShown) {
            Process me = Process.GetCurrentProcess();
            Json.Write(c.State(who + "-heartbeat.json"), new Dictionary<string, object> {
                {"pid", me.Id},
                {"started", Procs.StartTicks(me)},
                {"at", DateTime.UtcNow.Ticks},
                {"iconShown", iconShown},
                {"exe", me.MainModule.FileName}
            });
        }

        // Healthy only means a fresh heartbeat of THIS process showing an icon.
        public static Process Read(Config c, string who, out bool fresh, out bool shown) {
            Dictionary<string, object> beat = Json.Read(c.State(who + "-heartbeat.json"));
            fresh = shown = false;
            if (beat == null) return null;
            int pid = (int)Json.Number(beat, "pid");
            Process process = Procs.Live(pid, Json.Number(beat, "started"));
            // Fresh needs the same live process and a write less than StaleSeconds old; a
            // StaleSeconds of 10 rejects a beat written 10 s or more ago.
            fresh = process != null && DateTime.UtcNow.Ticks
                - Json.Number(beat, "at") < TimeSpan.FromSeconds(c.StaleSeconds).Ticks;
            shown = fresh && Json.Flag(beat, "iconShown", false);
            // The process is returned even when its beat is stale, so the keeper can end a hung
            // tray.
            return process;
        }

        // Whether a running tray is showing its icon.
        public static bool IconHealthy(Config c) {
            bool fresh, shown;
            Read(c, "tray", out fresh, out shown);
            return shown;
        }
    }

    // Which copy of the tray to run, and which one is known to work.
    internal static class Versions {
        /// <summary>
        /// Null for an empty or unreadable pointer, so callers fall back to another copy.
        /// </summary>
        public static string Exe(Config c, string pointer) {
            try {
                string version = File.ReadAllText(c.State(pointer)).Trim();
                if (version.Length == 0) return null;
                // A pointer holding "x" names versions\x\RalneTec.exe under the state directory.
                return Path.Combine(c.StateDir, "versions", version, "RalneTec.exe");
            } catch (IOException) { return null; }
        }

        // The copy the current pointer names, else this one.
        public static string Current(Config c) {
            return Exe(c, "current.txt") ?? System.Windows.Forms.Application.ExecutablePath;
        }

        public static void MarkGood(Config c, string exe) {
            // The version is the name of the folder that holds the exe.
            string version = Path.GetFileName(Path.GetDirectoryName(exe));
            // Only copies under the versions folder are recorded; a copy run from anywhere else
            // never becomes the known-good one.
            if (exe.StartsWith(Path.Combine(c.StateDir, "versions"),
                StringComparison.OrdinalIgnoreCase)) {
                File.WriteAllText(c.State("good.txt"), version);
            }
        }
    }

    internal static class Supervise {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet =
            System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string title);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr OpenInputDesktop(int flags, bool inherit, int access);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr desktop);

        // The shell tray window, and write access to the active desktop. A copy
        // already showing its icon is never judged from this.
        public static bool DesktopUsable() {
            // Without the shell tray window or an interactive session there is nowhere to put an
            // icon.
            if (!Environment.UserInteractive || FindWindow("Shell_TrayWnd", null) == IntPtr.Zero) return false;
            // The handle is only a probe for access and is closed at once.
            IntPtr desktop = OpenInputDesktop(0, false, 0x0002);   // DESKTOP_CREATEWINDOW
            if (desktop == IntPtr.Zero) return false;
            CloseDesktop(desktop);
            return true;
        }

        public static Process Launch(Config c, string exe, string verb) {
            try {
                return Process.Start(new ProcessStartInfo(exe, verb + " --config "
                    + Control.Quote(c.SettingsPath)) {
                    UseShellExecute = false, CreateNoWindow = true
                });
            } catch (System.ComponentModel.Win32Exception error) {
                Log.Write("cannot start " + verb + " from " + exe + ": " + error.Message);
                return null;
            }
        }

        // Only a fresh keeper heartbeat counts as alive.
        private static bool KeeperAlive(Config c) {
            bool fresh, shown;
            Beat.Read(c, "keeper", out fresh, out shown);
            return fresh;
        }

        public static void StartKeeper(Config c) {
            // Falls back to launching directly when the task is unnamed, missing or will not
            // start.
            if (string.IsNullOrEmpty(c.KeeperTask) || !Tasks.Exists(c.KeeperTask) || !Tasks.Start(c.KeeperTask)) {
                Launch(c, Versions.Current(c), "keeper");
            }
        }

        // With no usable desktop no icon can show, so it does not wait for one.
        public static bool Ensure(Config c) {
            // Re-enables the keeper task, which the keeper disables when it ends for lack of
            // demand.
            if (!string.IsNullOrEmpty(c.KeeperTask)) Tasks.SetEnabled(c.KeeperTask, true);
            File.Delete(c.State("keeper-exit"));
            // Marks a start as pending for the icon grace period plus 30 s, so the keeper and tray
            // do not exit before the icon appears.
            Json.Write(c.State("wanted.json"), new Dictionary<string, object> {
                {"until", DateTime.UtcNow.AddSeconds(c.IconGraceSeconds + 30).Ticks}
            });
            if (!KeeperAlive(c)) StartKeeper(c);
            // Reports success without waiting, since no icon could appear on this desktop.
            if (!DesktopUsable()) return true;
            return Wait.Until(() => Beat.IconHealthy(c), c.IconGraceSeconds);
        }

        // Whether a recently asked-for start is still within its grace period.
        public static bool StartPending(Config c) {
            // A missing wanted.json has no until value and is taken as no pending start.
            return DateTime.UtcNow.Ticks < Json.Number(Json.Read(c.State("wanted.json")), "until");
        }

        // Whether the icon is wanted at all: something is running, Taltelio was not
        // stopped, or a start is pending.
        public static bool IconWanted(Config c, List<Running> all) {
            // A missing stop record alone keeps the icon wanted, so the icon stays until Taltelio is
            // stopped.
            return all.Count > 0 || StopRecord.Reason(c) == null || StartPending(c);
        }

        // The keeper loop. It keeps the icon alive and ends once nothing has wanted
        // it for a few seconds.
        public static void Keep(Config c) {
            DateTime missing = DateTime.MinValue;
            DateTime launched = DateTime.MinValue;
            DateTime unwanted = DateTime.MinValue;
            while (!File.Exists(c.State("keeper-exit"))) {
                Beat.Write(c, "keeper", false);
                List<Running> all = Inventory.All(c);
                if (!IconWanted(c, all)) {
                    // The first unwanted pass only starts the clock; the loop ends after 5 s of
                    // continuous unwanted passes.
                    if (unwanted == DateTime.MinValue) unwanted = DateTime.UtcNow;
                    else if ((DateTime.UtcNow - unwanted).TotalSeconds >= 5) break;
                    Thread.Sleep(1000);
                    continue;
                }
                unwanted = DateTime.MinValue;
                bool fresh;
                bool shown;
                Process tray = Beat.Read(c, "tray", out fresh, out shown);
                if (shown) {
                    missing = launched = DateTime.MinValue;
                    // A shown icon proves this exe works, so it becomes the fallback.
                    Versions.MarkGood(c, tray.MainModule.FileName);
                } else if (!DesktopUsable()) {
                    // No usable session right now, so the grace period starts over.
                    missing = DateTime.MinValue;
                } else {
                    if (missing == DateTime.MinValue) missing = DateTime.UtcNow;
                    double seconds = (DateTime.UtcNow - missing).TotalSeconds;
                    // Past the grace period Taltelio is stopped; the keeper stays while parts still
                    // run and ends once none do.
                    if (seconds >= c.IconGraceSeconds) {
                        IconFailed(c);
                        missing = DateTime.MinValue;
                        if (Inventory.All(c).Any()) {
                            Thread.Sleep(1000);
                            continue;
                        }
                        break;
                    }
                    // Switching to the known-good copy starts after FallbackSeconds and only if
                    // one is recorded.
                    bool replace = seconds >= c.FallbackSeconds
                        && Versions.Exe(c, "good.txt") != null;
                    // Launches are spaced at least 5 s apart, or half of FallbackSeconds when that
                    // is more; with MinValue the first launch is immediate.
                    bool retry = (DateTime.UtcNow - launched).TotalSeconds
                        >= Math.Max(5, c.FallbackSeconds / 2);
                    if (tray != null && !fresh) {
                        // The tray process lives but its heartbeat is stale.
                        Log.Write("tray is not responding; ending it");
                        Procs.KillTree(tray);
                        launched = DateTime.MinValue;
                    } else if (tray != null && replace && retry) {
                        Procs.KillTree(tray);
                        // Resetting the launch time lets the replacement start on the next pass.
                        launched = DateTime.MinValue;
                    } else if (tray == null && retry) {
                        Launch(c, replace ? Versions.Exe(c, "good.txt") : Versions.Current(c), "tray");
                        launched = DateTime.UtcNow;
                    }
                }
                Thread.Sleep(1000);
            }
            // The task is disabled only when the keeper ended for lack of demand, not when it was
            // told to exit.
            if (!File.Exists(c.State("keeper-exit"))
                && !IconWanted(c, Inventory.All(c))
                && !string.IsNullOrEmpty(c.KeeperTask)) {
                Tasks.SetEnabled(c.KeeperTask, false);
            }
            File.Delete(c.State("keeper-heartbeat.json"));
            Log.Write("keeper stopped");
        }

        // The icon could not be shown within the grace period: end Taltelio rather than
        // leave backends running with no way to reach the app, and say why.
        private static void IconFailed(Config c) {
            // Not while an update is running.
            if (Inventory.Updating(Inventory.All(c))) return;
            Log.Write("the tray icon could not be shown for " + c.IconGraceSeconds
                + "s; stopping Taltelio");
            // Removing the pending start stops it from keeping the icon wanted after the quit.
            File.Delete(c.State("wanted.json"));
            Outcome result = Control.Quit(c, "icon");
            string text = "Its tray icon could not be shown, and Taltelio doesn't run without "
                + "it." + (result.Ok ? "" : " " + result.Message)
                + " Open the Taltelio app or restart this computer to try again.";
            Log.Write(text);
            Alert.Show(c, text);
        }
    }

    internal static class Alert {
        // The keeper does not draw UI of its own. It starts the tray in a mode that
        // only shows a message.
        public static void Show(Config c, string text) {
            File.WriteAllText(c.State("alert.txt"), text);
            Supervise.Launch(c, System.Windows.Forms.Application.ExecutablePath, "alert");
        }
    }

    internal static class Wait {
        // Polls rather than blocks, so any condition can be waited on; true as soon as it holds.
        public static bool Until(Func<bool> condition, int seconds) {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) {
                if (DateTime.UtcNow >= end) return false;
                Thread.Sleep(250);
            }
            return true;
        }
    }

    internal static class Names {
        // One name per install and purpose: every copy that loads the same settings shares the
        // state directory, so a digest of it tells installs apart and keeps backslashes out.
        public static string For(Config c, string what) {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                byte[] digest = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
                    c.StateDir.ToLowerInvariant()));
                return "Local\\RalneTec-" + what + "-"
                    + BitConverter.ToString(digest, 0, 8).Replace("-", "");
            }
        }
    }
}
