/*
 * Works out what is running from four sources: each configured piece, checked by service state,
 * scheduled task, image name or port listener; JSON records in the state "run" folder whose pid
 * and start time still match a live process; the enabled watchdog task and the app process; and,
 * on the host, the live holder of the release lock, listed as an "update". Control asks Updating
 * over All before quitting and DeadUpdate to tell a crashed update from one in flight.
 * StopRecord's file marks Taltelio as switched off until cleared, and Outcome carries each result
 * back, logging every failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace RalneTec
{
    /// <summary>
    /// One running thing; pieces fill only Id, Kind and Label, while records also carry the process
    /// and the record file path.
    /// </summary>
    internal class Running
    {
        public string Id;
        public string Label;
        public string Kind;
        public Process Process;
        public string RecordPath;
    }

    // Works out what is running now.
    internal static class Inventory
    {
        public static List<Process> Listening(PieceSpec p, out bool foreign)
        {
            // A listener whose image is not one of the piece's own belongs to something else.
            var yours = new List<Process>();
            // Starts false and turns true as soon as any listener on the port is skipped as
            // someone else's.
            foreign = false;
            foreach (int pid in Ports.Listeners(p.Port))
            {
                var image = Procs.ImagePath(pid);
                // A listener with an unknown image, or any listener when the piece lists no
                // images, counts as the piece's own; otherwise its image path must start with one
                // of the listed images, ignoring case.
                if (image != null && p.Exes.Count > 0
                    && !p.Exes.Any(e =>
                        image.StartsWith(e, StringComparison.OrdinalIgnoreCase)))
                {
                    foreign = true;
                    continue;
                }
                // The process can exit between the port scan and this lookup, which then throws
                // and is skipped.
                try { yours.Add(Process.GetProcessById(pid)); }
                catch (ArgumentException) { }
            }
            return yours;
        }

        /// <summary>
        /// Service, finish and local pieces each have one check; any other kind, including the
        /// default "server", counts as running when it has a listener of its own on its port or its
        /// task is running.
        /// </summary>
        public static bool IsRunning(PieceSpec p)
        {
            switch (p.Kind)
            {
                case "service":
                    return Services.Running(p.Service);
                case "finish":
                    return Tasks.Running(p.Task);
                case "local":
                    return p.Exes.Any(e => Procs.ByImage(e).Count > 0);
            }
            return Listening(p, out _).Count > 0 || Tasks.Running(p.Task);
        }

        public static List<Running> Records(Config c)
        {
            var found = new List<Running>();
            var dir = c.State("run");
            if (!Directory.Exists(dir)) return found;

            // Each record is a JSON object with pid, started, kind and label; a file that cannot
            // be read as an object is skipped and left in place.
            foreach (var file in Directory.GetFiles(dir, "*.json"))
            {
                var rec = Json.Read(file);
                if (rec == null) continue;
                var p = Procs.Live((int)Json.Number(rec, "pid", 0),
                                   Json.Number(rec, "started", 0));
                if (p == null)
                {
                    // The process ended without removing its record.
                    try { File.Delete(file); } catch (IOException) { }
                    continue;
                }
                // A record without a kind is a "program", and its label falls back to the kind.
                var kind = Json.Text(rec, "kind", "program");
                found.Add(new Running
                {
                    Id = "record", Kind = kind,
                    Label = Json.Text(rec, "label", kind),
                    Process = p, RecordPath = file
                });
            }
            return found;
        }

        // The live process that holds the release lock, if any.
        private static Running ReleaseOwner(Config c)
        {
            // With no lock path set, or a lock that cannot be read, nobody holds the release lock.
            var held = string.IsNullOrEmpty(c.ReleaseLock) ? null : Json.Read(c.ReleaseLock);
            if (held == null) return null;
            var p = Procs.Live((int)Json.Number(held, "pid", 0), Json.Number(held, "started", 0));
            if (p == null) return null;
            return new Running { Id = "release", Kind = "update", Label = "Updating", Process = p };
        }

        /// <summary>
        /// True only when the lock names a pid but that process is gone or no longer matches the
        /// recorded start time, meaning an update ended without releasing it.
        /// </summary>
        public static bool DeadUpdate(Config c)
        {
            var held = string.IsNullOrEmpty(c.ReleaseLock) ? null : Json.Read(c.ReleaseLock);
            return held != null && held.ContainsKey("pid") && ReleaseOwner(c) == null;
        }

        public static List<Running> All(Config c)
        {
            var all = new List<Running>();
            foreach (var p in c.LocalPieces())
                if (IsRunning(p))
                    all.Add(new Running { Id = p.Id, Kind = p.Kind, Label = p.Label });

            // The watchdog is listed only on the host and only while its task is enabled, so
            // SignIn can see "only the watchdog" as nothing else up.
            if (c.IsHost && Tasks.Enabled(c.WatchdogTask))
                all.Add(new Running { Id = "watchdog", Kind = "watchdog", Label = "Watchdog" });
            if (Procs.ByImage(c.AppExe).Count > 0)
                all.Add(new Running { Id = "app", Kind = "app", Label = "Taltelio app" });

            all.AddRange(Records(c));
            // Only the host looks at the release lock.
            var owner = c.IsHost ? ReleaseOwner(c) : null;
            if (owner != null) all.Add(owner);
            return all;
        }

        public static bool Updating(IEnumerable<Running> all)
        {
            return all.Any(r => r.Kind == "update");
        }
    }

    // Why Taltelio is switched off.
    internal static class StopRecord
    {
        /// <summary>
        /// Null means no stop is recorded; a readable record without a reason gives "unknown".
        /// </summary>
        public static string Reason(Config c)
        {
            var m = Json.Read(c.StopRecordPath);
            if (m != null) return Json.Text(m, "reason", "unknown");
            // A stop record that exists but cannot be parsed still means Taltelio was stopped, with
            // the reason unknown.
            return File.Exists(c.StopRecordPath) ? "unknown" : null;
        }

        public static void Write(Config c, string reason)
        {
            Json.Write(c.StopRecordPath, new Dictionary<string, object>
            {
                { "reason", reason }, { "at", DateTime.Now.ToString("o") }
            });
        }

        /// <summary>
        /// Quitting and starting call this when no record may exist.
        /// </summary>
        public static void Clear(Config c)
        {
            File.Delete(c.StopRecordPath);
        }
    }

    // One answer to every tray click.
    internal class Outcome
    {
        /// <summary>
        /// Done leaves Message empty; Fail sets it and leaves Ok false.
        /// </summary>
        public bool Ok;
        public string Message = "";

        public static Outcome Done()
        {
            return new Outcome { Ok = true };
        }

        public static Outcome Fail(string why)
        {
            Log.Write(why);
            return new Outcome { Message = why };
        }
    }
}
