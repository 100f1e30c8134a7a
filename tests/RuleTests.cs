/*
 * Exercises the rules behind the jobs by calling them directly in this test process, with the help
 * of Rig, which provides a scratch directory, state and home folders, a config path and registered
 * tasks. Load is the one shared step: it rewrites the rig's config, sets the tasks location and
 * reads the config back, so every call sees the latest JSON. The theories and facts cover argument
 * quoting, tray YAML flags, JSON reading, how the host is recognised, release paths, quit
 * confirmation and blocking, heartbeats, version pointers and the Windows startup-approval flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace RalneTec.Tests {
    // The rules the jobs rest on, called in this process; schtasks.exe is found on PATH and keeps
    // its tasks under the rig's home.
    public class RuleTests {
        static RuleTests() {
            // Puts the repo's stubs/bin directory ahead of the existing PATH, joined with ':', so
            // a program lookup finds that directory first; it runs once before any test in the
            // class.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Rig.Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Rewrites st/config.json and sets RALNETEC_TASKS before calling Config.Load, so the
        /// loaded config picks up both; calling it again with new JSON yields a fresh Config for
        /// the same rig.
        /// </summary>
        static Config Load(Rig rig, string json) {
            rig.Write("st/config.json", json);
            Environment.SetEnvironmentVariable("RALNETEC_TASKS", Path.Combine(rig.Home, ".ralnetec", "tasks"));
            return Config.Load(rig.ConfigPath);
        }

        /// <summary>
        /// Expected quoting: an empty argument becomes "", and a space forces surrounding quotes.
        /// An embedded quote is escaped as \", and backslashes just before a quote are doubled, so
        /// a\"b becomes "a\\\"b". A trailing backslash is doubled only when the argument gets
        /// wrapped, so C:\a b\ ends in \\ before the closing quote.
        /// </summary>
        [Theory]
        [InlineData("plain", "plain")]
        [InlineData("", "\"\"")]
        [InlineData("a b", "\"a b\"")]
        [InlineData("a\"b", "\"a\\\"b\"")]
        [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
        [InlineData("C:\\a b\\", "\"C:\\a b\\\\\"")]
        public void QuoteKeepsArgumentsWhole(string arg, string quoted) {
            Assert.Equal(quoted, Control.Quote(arg));
        }

        [Fact]
        public void TrayFlagReadsOnlyTheTraySection() {
            // A trailing # comment after the value is dropped, so false is read and the default
            // true is overridden.
            Assert.False(Yaml.TrayFlag(new[] { "tray:", "  quit_stops_download_page: false # off" }, "quit_stops_download_page", true));
            // The key counts only inside the tray section, so under other: the default true comes
            // back.
            Assert.True(Yaml.TrayFlag(new[] { "other:", "  quit_stops_download_page: false" }, "quit_stops_download_page", true));
            // A comment after the section header still opens the tray section.
            Assert.False(Yaml.TrayFlag(new[] { "tray: # comment", "  quit_stops_download_page: false" }, "quit_stops_download_page", true));
            Assert.True(Yaml.TrayFlag(new[] { "tray:", "  # quit_stops_download_page: false" }, "quit_stops_download_page", true));
            // An unreadable value like maybe is skipped and a later key is used, with FALSE read
            // without regard to case.
            Assert.False(Yaml.TrayFlag(new[] { "tray:", "  quit_stops_download_page: maybe", "  quit_stops_download_page: FALSE" }, "quit_stops_download_page", true));
            // Any unindented key such as x: closes the tray section, so the indented line after it
            // is ignored.
            Assert.True(Yaml.TrayFlag(new[] { "tray:", "x:", "  quit_stops_download_page: false" }, "quit_stops_download_page", true));
        }

        [Fact]
        public void JsonReadsObjectsOnly() {
            using (var rig = new Rig()) {
                // The leading byte-order mark must be skipped for the object to parse; "a" holds
                // the string "true", which Flag does not accept as a boolean.
                rig.Write("bom.json", "\uFEFF{\"a\":\"true\",\"b\":true}");
                rig.Write("list.json", "[1,2]");
                var map = Json.Read(Path.Combine(rig.Dir, "bom.json"));
                Assert.False(Json.Flag(map, "a", false));
                Assert.True(Json.Flag(map, "b", false));
                // A top-level array and a file in a missing directory both read as null rather
                // than throwing.
                Assert.Null(Json.Read(Path.Combine(rig.Dir, "list.json")));
                Assert.Null(Json.Read(Path.Combine(rig.Dir, "missing", "x.json")));
            }
        }

        [Fact]
        public void HostIsNamedByHostJsonElseByRole() {
            using (var rig = new Rig()) {
                rig.Task("TGateway", "/bin/true");
                var json = "{\"role\":\"client\",\"home\":\"" + rig.Dir + "/h\",\"gatewayTask\":\"TGateway\"}";
                // The surrounding whitespace is there to show that the id is trimmed before
                // comparison.
                rig.Write("h/install_id", " 0123456789ABCDEF0123456789abcdef\n");
                Assert.False(Load(rig, json).IsHost);
                Assert.True(Load(rig, json.Replace("client", "host")).IsHost);
                // Role host alone is not enough: the gateway task must exist, and TNone was never
                // registered.
                Assert.False(Load(rig, json.Replace("client", "host").Replace("TGateway", "TNone")).IsHost);

                // Once host.json exists it decides, even for role client: its id matches
                // install_id despite differing letter case.
                rig.Write("h/host.json", "{\"host\":{\"id\":\"0123456789abcdef0123456789ABCDEF\"}}");
                Assert.True(Load(rig, json).IsHost);
                rig.Write("h/install_id", "0123456789abcdef");
                // A shorter install_id no longer matches, so the check fails.
                Assert.False(Load(rig, json).IsHost);
                rig.Write("h/host.json", "{\"host\":null}");
                // With host.json present but its host null, the role is not consulted and the
                // result is false.
                Assert.False(Load(rig, json.Replace("client", "host")).IsHost);
            }
        }

        [Fact]
        public void CodeNowFollowsOnlyAValidRelease() {
            using (var rig = new Rig()) {
                var c = Load(rig, "{\"home\":\"" + rig.Dir + "/h\",\"pieces\":[{\"python\":\"py\",\"code\":\"src\"}]}");
                // Without current.txt the piece's own values are used unchanged.
                Assert.Equal("py", c.CodeNow(c.Pieces[0])["{python}"]);
                rig.Write("h/current.txt", "0123456789ab\n");
                var release = Path.Combine(rig.Dir, "h", "releases", "0123456789ab");
                Assert.Equal(Path.Combine(release, "venv", "Scripts", "python.exe"), c.CodeNow(c.Pieces[0])["{python}"]);
                Assert.Equal(Path.Combine(release, "repo"), c.CodeNow(c.Pieces[0])["{code}"]);
                // A value that is not a bare release id falls back to the piece's configured code
                // path.
                rig.Write("h/current.txt", "../../0123ab");
                Assert.Equal("src", c.CodeNow(c.Pieces[0])["{code}"]);
            }
        }

        [Fact]
        public void ConfirmationListsWhatAQuitEnds() {
            using (var rig = new Rig()) {
                var c = Load(rig, "{\"role\":\"client\"}");
                Assert.DoesNotContain("These will be ended", Control.Confirmation(c));
                var me = Process.GetCurrentProcess();
                // Using this process's real id and start ticks makes the records count as live.
                var record = "{\"pid\":" + me.Id + ",\"started\":" + Procs.StartTicks(me);
                rig.Write("st/run/a.json", record + ",\"kind\":\"terminal\",\"label\":\"Shell\"}");
                rig.Write("st/run/b.json", record + ",\"kind\":\"update\",\"label\":\"Update\"}");
                rig.Write("st/run/c.json", "{\"pid\":" + me.Id + ",\"started\":1,\"label\":\"Reused\"}");
                var text = Control.Confirmation(c);
                // Only the terminal record is listed; the update record is left out, and text
                // follows a blank line.
                Assert.EndsWith("\n\nThese will be ended:\n  Shell", text);
                // A record whose start ticks do not match the process is treated as a reused id
                // and deleted.
                Assert.False(rig.Exists("st/run/c.json"));
            }
        }

        [Fact]
        public void DeadUpdateBlocksQuitOnTheHost() {
            using (var rig = new Rig()) {
                rig.Task("TGateway", "/bin/true");
                // The lock names a pid and start time that the test expects to match no live
                // process.
                rig.Write("lock.json", "{\"pid\":999999,\"started\":1}");
                var c = Load(rig, "{\"role\":\"host\",\"gatewayTask\":\"TGateway\",\"releaseLock\":\"" + rig.Dir + "/lock.json\"}");
                Assert.Equal("An update stopped unexpectedly and is being cleaned up. Try again in a few minutes.",
                    Control.QuitBlocked(c, new List<Running>()));
                // An empty lock object no longer blocks, so QuitBlocked returns null.
                rig.Write("lock.json", "{}");
                Assert.Null(Control.QuitBlocked(c, new List<Running>()));
            }
        }

        [Fact]
        public void BeatIsFreshOnlyWithinStaleSeconds() {
            using (var rig = new Rig()) {
                var c = Load(rig, "{\"staleSeconds\":10}");
                bool fresh, shown;
                Beat.Write(c, "tray", true);
                Assert.NotNull(Beat.Read(c, "tray", out fresh, out shown));
                Assert.True(fresh && shown);
                var beat = Json.Read(c.State("tray-heartbeat.json"));
                // Backdating by exactly staleSeconds makes the beat stale by the time of the read:
                // the beat is still returned but with both flags false.
                beat["at"] = DateTime.UtcNow.AddSeconds(-10).Ticks;
                Json.Write(c.State("tray-heartbeat.json"), beat);
                Assert.NotNull(Beat.Read(c, "tray", out fresh, out shown));
                Assert.False(fresh || shown);
            }
        }

        [Fact]
        public void VersionsPointAtCopiesUnderVersions() {
            using (var rig = new Rig()) {
                var c = Load(rig, "{}");
                Assert.Null(Versions.Exe(c, "good.txt"));
                rig.Write("st/good.txt", " \n");
                // A whitespace-only pointer file counts as unset.
                Assert.Null(Versions.Exe(c, "good.txt"));
                rig.Write("st/current.txt", "abc\n");
                var copy = Path.Combine(rig.State, "versions", "abc", "RalneTec.exe");
                Assert.Equal(copy, Versions.Exe(c, "current.txt"));
                // A path outside st/versions leaves good.txt untouched; a copy under it writes
                // just the folder name, with no newline.
                Versions.MarkGood(c, Path.Combine(rig.Dir, "elsewhere", "RalneTec.exe"));
                Assert.Equal(" \n", rig.Read("st/good.txt"));
                Versions.MarkGood(c, copy);
                Assert.Equal("abc", rig.Read("st/good.txt"));
            }
        }

        [Fact]
        public void StartupBlockedByAnOddFirstByte() {
            const string approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            // Writes to the real current-user registry; the finally block removes the value, and
            // passing false means no error if it is already gone.
            using (var key = Registry.CurrentUser.CreateSubKey(approved)) {
                try {
                    // First byte 3 is odd, so Windows is taken to block startup, while the even
                    // byte 2 is not.
                    key.SetValue("RalneTec", new byte[] { 3, 0 }, RegistryValueKind.Binary);
                    Assert.True(StartupSetting.BlockedByWindows());
                    key.SetValue("RalneTec", new byte[] { 2, 0 }, RegistryValueKind.Binary);
                    Assert.False(StartupSetting.BlockedByWindows());
                } finally { key.DeleteValue("RalneTec", false); }
            }
        }
    }
}
