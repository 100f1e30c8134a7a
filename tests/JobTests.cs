/*
 * Runs each command of the built program as its own process on a fresh Rig, then checks its exit
 * code, what it printed, and the files it left behind: settings and state under st/, the host home
 * under h/, task and service files, and the registry values Mono keeps under the rig's HOME. The
 * assembly attribute turns off parallel runs, so tests never overlap. Most host tests start from
 * Host's settings and then set the watchdog, a service file or a stop record to the state under
 * test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalneTec.Tests {
    // One test a job, each driving the built RalneTec.exe through the stand-ins' launcher.
    // signin gets none: it waits 600 s for a desktop that Mono never reports.
    public class JobTests {
        /// <summary>
        /// Reads the file in which Mono keeps the values of the current user's Run key under the
        /// rig's HOME; null until that key has been written.
        /// </summary>
        static string RunValue(Rig rig) {
            return rig.Read("home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
        }

        // A host whose gateway task exists, with one piece of the default kind on port.
        // With port 0, no pieces.
        static void Host(Rig rig, int port, string extra = "") {
            // The gateway task runs a Python web server on the port, so a /Run of this task shows
            // up as the port listening.
            rig.Task("TGateway", "/usr/bin/python3 -m http.server " + port + " --bind 127.0.0.1");
            // The watchdog does nothing when run; tests only look at its enabled flag.
            rig.Task("TWatchdog", "/bin/true");
            // extra is spliced in just before pieces, so it must begin with a comma, as the
            // releaseLock of the quit test does. The db piece names service TDb, which has no
            // service file until a test writes one. With port 0 the pieces array is empty.
            rig.Write("st/config.json", "{\"role\":\"host\",\"home\":\"" + rig.Dir + "/h\",\"gatewayTask\":\"TGateway\","
                + "\"watchdogTask\":\"TWatchdog\",\"keeperTask\":\"\",\"stopSeconds\":5" + extra + ",\"pieces\":["
                + (port == 0 ? "" : "{\"id\":\"gateway\",\"label\":\"Gateway\",\"port\":" + port + ",\"task\":\"TGateway\"},"
                + "{\"id\":\"db\",\"label\":\"Database\",\"kind\":\"service\",\"service\":\"TDb\"}") + "]}");
        }

        [Fact]
        public void InstallCopiesAndRegisters() {
            using (var rig = new Rig()) {
                // A first install without --role exits 1.
                var first = rig.Run("install");
                Assert.Equal(1, first.Code);
                Assert.Contains("a first install needs --role host or --role client", first.Err);

                var r = rig.Run("install", "--role", "client");
                Assert.Equal(0, r.Code);
                // A client install prints the path of its copy, which lies under st/versions/ in
                // the folder named by st/current.txt.
                var copy = r.Out.Trim();
                var id = rig.Read("st/current.txt");
                Assert.Equal(Path.Combine(rig.State, "versions", id, "RalneTec.exe"), copy);
                Assert.True(File.Exists(copy));
                Assert.Contains("\"role\":\"client\"", rig.Read("st/config.json"));
                Assert.Contains(id, rig.Read("st/installed.json"));
                Assert.Equal(0, rig.Schtasks("/Query", "/TN", "RalneTec_Keeper").Code);
                // The sign-in entry starts the copy, not the test build, with this rig's settings.
                Assert.Contains(copy + " signin --config " + rig.ConfigPath, RunValue(rig));
            }
        }

        [Fact]
        public void InstallAppliesHostTemplate() {
            using (var rig = new Rig()) {
                rig.Task("TGateway", "/bin/true");
                rig.Write("template.json", "{\"gatewayTask\":\"TGateway\",\"keeperTask\":\"\",\"pieces\":[{\"id\":\"db\",\"kind\":\"service\",\"service\":\"TDb\"}]}");
                // A host with no home has nowhere to put tray-required.json, and installs without it.
                Assert.Equal(0, rig.Run("install", "--role", "host", "--template", rig.Dir + "/template.json").Code);
                // With --home, the install writes h/tray-required.json naming this settings file.
                var r = rig.Run("install", "--role", "host", "--home", rig.Dir + "/h", "--template", rig.Dir + "/template.json");
                Assert.Equal(0, r.Code);
                Assert.Contains("\"service\":\"TDb\"", rig.Read("st/config.json"));
                Assert.Contains(rig.ConfigPath, rig.Read("h/tray-required.json"));
            }
        }

        [Fact]
        public void UninstallRemovesEntries() {
            using (var rig = new Rig()) {
                rig.Task("TGateway", "/bin/true");
                rig.Write("template.json", "{\"gatewayTask\":\"TGateway\",\"keeperTask\":\"\"}");
                Assert.Equal(0, rig.Run("install", "--role", "host", "--home", rig.Dir + "/h", "--template", rig.Dir + "/template.json").Code);
                Assert.Contains("signin", RunValue(rig));
                Assert.True(rig.Exists("h/tray-required.json"));

                // Uninstall has to undo both things that the host install added: the sign-in value
                // and the home's tray-required.json.
                Assert.Equal(0, rig.Run("uninstall").Code);
                Assert.DoesNotContain("signin", RunValue(rig));
                Assert.False(rig.Exists("h/tray-required.json"));
            }
        }

        [Fact]
        public void StatusListsAListeningPiece() {
            using (var rig = new Rig()) {
                var port = Rig.FreePort();
                Host(rig, port);
                // This server is started by the test, not through the gateway task, so status
                // finds a listening piece that the program did not start.
                var listener = Rig.Listener(port);
                try {
                    // Up to 15 s for Python to bind the port.
                    Assert.True(Wait.Until(() => Rig.Listening(port), 15));
                    var r = rig.Run("status");
                    Assert.Equal(0, r.Code);
                    Assert.StartsWith("{\"host\":true,", r.Out);
                    // The gateway piece has no kind in the settings and is reported as kind
                    // server.
                    Assert.Contains("{\"id\":\"gateway\",\"kind\":\"server\",\"label\":\"Gateway\"}", r.Out);
                } finally { listener.Kill(); }
            }
        }

        [Fact]
        public void StartBringsTheHostUp() {
            using (var rig = new Rig()) {
                var port = Rig.FreePort();
                Host(rig, port);
                // Sets up the three things a start has to undo: a disabled watchdog, a stopped
                // service and a stop record in the home.
                rig.Schtasks("/Change", "/TN", "TWatchdog", "/DISABLE");
                rig.Write("home/.ralnetec/services/TDb", "Stopped");
                rig.Write("h/taltelio-stopped.json", "{\"reason\":\"quit\"}");

                Assert.Equal(0, rig.Run("start").Code);
                Assert.False(rig.Exists("h/taltelio-stopped.json"));
                Assert.True(rig.TaskEnabled("TWatchdog"));
                Assert.Equal("Running", rig.Read("home/.ralnetec/services/TDb"));
                // The port listens only once start has run the gateway task.
                Assert.True(Wait.Until(() => Rig.Listening(port), 15));
                // Quit ends the gateway's server, whose command line does not hold the rig folder,
                // so the pkill in Dispose would not reach it.
                Assert.Equal(0, rig.Run("quit").Code);
            }
        }

        [Fact]
        public void StartReportsAMissingService() {
            using (var rig = new Rig()) {
                Host(rig, Rig.FreePort());
                // TDb has no service file here, so the service is not found. Start exits 1 and
                // names the piece by its label.
                var r = rig.Run("start");
                Assert.Equal(1, r.Code);
                Assert.Contains("These did not start: Database", r.Err);
                // Ends the gateway task that the failed start still ran.
                rig.Run("quit");
            }
        }

        [Fact]
        public void QuitStopsEverythingUnlessUpdating() {
            using (var rig = new Rig()) {
                var port = Rig.FreePort();
                // releaseLock points at a file in the rig folder that the test creates and
                // removes.
                Host(rig, port, ",\"releaseLock\":\"" + rig.Dir + "/release.json\"");
                rig.Write("home/.ralnetec/services/TDb", "Running");
                var listener = Rig.Listener(port);
                var recorded = Process.Start("sleep", "60");
                // A build record for a 60 s sleep, holding its pid and start ticks; the later quit
                // has to end this process.
                rig.Write("st/run/build.json", "{\"pid\":" + recorded.Id + ",\"started\":" + Procs.StartTicks(recorded) + ",\"kind\":\"build\"}");
                Assert.True(Wait.Until(() => Rig.Listening(port), 15));

                var me = Process.GetCurrentProcess();
                // The lock names the test process itself, which is alive with a matching start
                // time. Quit refuses with exit 1 and leaves the watchdog enabled.
                rig.Write("release.json", "{\"pid\":" + me.Id + ",\"started\":" + Procs.StartTicks(me) + "}");
                var blocked = rig.Run("quit");
                Assert.Equal(1, blocked.Code);
                Assert.Contains("Taltelio is updating. Quit when the update has finished.", blocked.Err);
                Assert.True(rig.TaskEnabled("TWatchdog"));

                // Without the lock, the next quit goes ahead.
                File.Delete(Path.Combine(rig.Dir, "release.json"));
                // Its exit code is not asserted: Mono's WaitForExit does not wait for a process that
                // is not its child (seen here), so whether the ended record counts as stopped is a race.
                rig.Run("quit", "--reason", "test");
                Assert.Contains("\"reason\":\"test\"", rig.Read("h/taltelio-stopped.json"));
                Assert.False(rig.TaskEnabled("TWatchdog"));
                Assert.False(Rig.Listening(port));
                // The sleep ends within 5 s, long before its own 60 s, so quit ended it.
                Assert.True(recorded.WaitForExit(5000));
                Assert.Equal("Stopped", rig.Read("home/.ralnetec/services/TDb"));

                // A host with no home keeps its stop record beside the settings.
                rig.Write("st/config.json", "{\"role\":\"host\",\"gatewayTask\":\"TGateway\",\"keeperTask\":\"\"}");
                // Uses the same services and tasks, only with the home key dropped.
                Assert.Equal(0, rig.Run("quit", "--reason", "nohome").Code);
                Assert.Contains("\"reason\":\"nohome\"", rig.Read("st/stopped.json"));
            }
        }

        [Fact]
        public void OpenStartsOnlyAfterAQuit() {
            using (var rig = new Rig()) {
                // No pieces, so only the stop record and the watchdog are in play.
                Host(rig, 0);
                rig.Schtasks("/Change", "/TN", "TWatchdog", "/DISABLE");
                // Without a stop record, open leaves the disabled watchdog alone and only writes
                // st/wanted.json.
                Assert.Equal(0, rig.Run("open").Code);
                Assert.False(rig.TaskEnabled("TWatchdog"));
                Assert.True(rig.Exists("st/wanted.json"));

                rig.Write("h/taltelio-stopped.json", "{\"reason\":\"quit\"}");
                // After a quit, open clears the stop record and turns the watchdog back on.
                Assert.Equal(0, rig.Run("open").Code);
                Assert.False(rig.Exists("h/taltelio-stopped.json"));
                Assert.True(rig.TaskEnabled("TWatchdog"));
            }
        }

        [Fact]
        public void EnsureGatewayClearsTheStop() {
            using (var rig = new Rig()) {
                Host(rig, 0);
                rig.Schtasks("/Change", "/TN", "TWatchdog", "/DISABLE");
                rig.Write("h/taltelio-stopped.json", "{\"reason\":\"quit\"}");
                // ensure --gateway clears a quit like start does: the stop record goes and the
                // watchdog is enabled again.
                Assert.Equal(0, rig.Run("ensure", "--gateway").Code);
                Assert.False(rig.Exists("h/taltelio-stopped.json"));
                Assert.True(rig.TaskEnabled("TWatchdog"));
            }
        }

        [Fact]
        public void SettingTurnsOnAndOff() {
            using (var rig = new Rig()) {
                rig.Write("st/config.json", "{\"role\":\"client\"}");
                // The exact defaults for a client with no startup.json: on until turned off, not
                // blocked because there is no StartupApproved value, and not a host.
                Assert.Equal("{\"startWithComputer\":true,\"blockedByWindows\":false,\"host\":false}\n", rig.Run("setting").Out);
                Assert.Contains("\"startWithComputer\":false", rig.Run("setting", "off").Out);
                Assert.Contains("\"startWithComputer\":false", rig.Run("setting").Out);
                Assert.Contains("\"startWithComputer\":true", rig.Run("setting", "on").Out);
                var wrong = rig.Run("setting", "maybe");
                // Anything other than on or off exits 2.
                Assert.Equal(2, wrong.Code);
                Assert.Contains("setting takes on or off", wrong.Err);
            }
        }

        [Fact]
        public void HostSetupNamesTasksAndRegistersTheKeeper() {
            using (var rig = new Rig()) {
                // host-setup only names the gateway and watchdog tasks, so the test creates them
                // here under the prefix P.
                rig.Task("PGateway", "/bin/true");
                rig.Task("PWatchdog", "/bin/true");
                // other is an unrelated key that the merge must keep.
                rig.Write("st/config.json", "{\"role\":\"host\",\"other\":1}");
                var before = rig.Read("st/config.json");

                // A dry run reports the names and exits 1 with complete false, while the settings
                // file stays byte for byte the same.
                var dry = rig.Run("host-setup", "--task-prefix", "P", "--home", rig.Dir + "/h", "--dry-run");
                Assert.Equal(1, dry.Code);
                Assert.Contains("\"complete\":false", dry.Out);
                Assert.Equal(before, rig.Read("st/config.json"));

                // The real run writes home and the three names into the settings, creates the
                // PKeeper task and exits 0.
                var r = rig.Run("host-setup", "--task-prefix", "P", "--home", rig.Dir + "/h");
                Assert.Equal(0, r.Code);
                Assert.Contains("\"complete\":true", r.Out);
                Assert.Contains("\"other\":1", rig.Read("st/config.json"));
                Assert.Contains("\"keeperTask\":\"PKeeper\"", rig.Read("st/config.json"));
                Assert.Equal(0, rig.Schtasks("/Query", "/TN", "PKeeper").Code);
                Assert.Contains("\"hostSetupComplete\":true", rig.Run("status").Out);
            }
        }

        [Fact]
        public void TrayShowsItsIconAndLeavesWhenAsked() {
            using (var rig = new Rig()) {
                rig.Write("st/config.json", "{\"role\":\"client\",\"keeperTask\":\"\"}");
                // The tray runs in the background, with its output in tray.out and tray.err.
                var tray = rig.Program("tray", "tray");
                Assert.True(Wait.Until(() => (rig.Read("st/tray-heartbeat.json") ?? "").Contains("\"iconShown\":true"), 15));
                // A tray-exit file in the state folder asks the tray to leave; it must end within
                // 2 s, with no exception on stderr and its heartbeat removed.
                File.WriteAllText(Path.Combine(rig.State, "tray-exit"), "test");
                var r = rig.Finish(tray, "tray", 2);
                Assert.Equal(0, r.Code);
                Assert.DoesNotContain("Exception", r.Err);
                Assert.False(rig.Exists("st/tray-heartbeat.json"));

                // Stopped with nothing running, it leaves by itself after three ticks.
                rig.Write("st/stopped.json", "{\"reason\":\"quit\"}");
                // Here 10 s leaves room for the three ticks.
                Assert.Equal(0, rig.Finish(rig.Program("tray", "tray"), "tray", 10).Code);
            }
        }

        [Fact]
        public void KeeperEndsWhenNothingWantsTheIcon() {
            using (var rig = new Rig()) {
                rig.Task("K", "/bin/true");
                rig.Write("st/config.json", "{\"role\":\"client\",\"keeperTask\":\"K\"}");
                rig.Write("st/stopped.json", "{\"reason\":\"quit\"}");
                var keeper = rig.Program("keeper", "keeper");
                // A stopped client's keeper ends by itself within 15 s, removes its heartbeat and
                // disables its own task K.
                Assert.Equal(0, rig.Finish(keeper, "keeper", 15).Code);
                Assert.False(rig.Exists("st/keeper-heartbeat.json"));
                Assert.False(rig.TaskEnabled("K"));
            }
        }

        [Fact]
        public void AlertShowsItsText() {
            using (var rig = new Rig()) {
                rig.Write("st/config.json", "{\"role\":\"client\"}");
                rig.Write("st/alert.txt", "Its tray icon could not be shown.");
                var alert = rig.Program("alert", "alert");
                // The alert window is found by its title, which is the text of st/alert.txt; this
                // needs an X display and xdotool.
                Assert.True(Wait.Until(() => X("xdotool", "search --name 'Its tray icon could not be shown.'").Length > 0, 15));
                // Finds the OK button's window by its exact name, then clicks 5 pixels inside its
                // corner.
                var ok = X("xdotool", "search --name ^OK$").Trim();
                X("xdotool", "mousemove --window " + ok + " 5 5 click 1");
                Assert.Equal(0, rig.Finish(alert, "alert", 10).Code);
            }
        }

        /// <summary>
        /// Returns the tool's standard output, which is empty when xdotool matches nothing. It
        /// reads to the end before waiting, so a full pipe cannot stall the tool.
        /// </summary>
        static string X(string tool, string args) {
            var p = Process.Start(new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        [Fact]
        public void UnknownCommandIsRefused() {
            using (var rig = new Rig()) {
                rig.Write("st/config.json", "{\"role\":\"client\"}");
                // An unknown command exits 2 and names the command.
                var r = rig.Run("frobnicate");
                Assert.Equal(2, r.Code);
                Assert.Contains("unknown command: frobnicate", r.Err);
            }
        }
    }
}
