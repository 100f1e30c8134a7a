using System;
using System.Runtime.InteropServices;

namespace RalneTec
{
    // Scheduled task control through the Task Scheduler COM service, with
    // schtasks.exe as the fallback when the service cannot be reached.
    internal static class Tasks
    {
        private const int StateDisabled = 1;   // TASK_STATE_DISABLED
        private const int StateRunning = 4;    // TASK_STATE_RUNNING

        // Looks the task up in the root folder. reachable is true once the
        // service answered, even when the task itself is absent.
        private static object Find(string name, out bool reachable)
        {
            // Set false before the try so any failure in creating, connecting or opening the root
            // folder reports the service as unreachable.
            reachable = false;
            try
            {
                var type = Type.GetTypeFromProgID("Schedule.Service");
                dynamic service = Activator.CreateInstance(type);
                service.Connect();
                dynamic folder = service.GetFolder("\\");
                reachable = true;
                // GetTask throwing lands in the catch with reachable already true, so callers read
                // a null result as "task absent" rather than "service down".
                return folder.GetTask(name); // throws when absent
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Returns whether the task is registered under the root folder.
        // Falls back to schtasks.exe when the service itself is unusable, so
        // the tray still works on a box where the COM route fails.
        public static bool Exists(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            bool reachable;
            var task = Find(name, out reachable);
            // When the service answered, its verdict stands even if the task is absent;
            // schtasks.exe is asked only when the service could not be reached.
            return reachable ? (task != null) : Schtasks.Query(name);
        }

        public static bool Running(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            bool reachable;
            dynamic task = Find(name, out reachable);
            // No schtasks.exe fallback here, so an unreachable service always reads as not
            // running.
            return (reachable && task != null && (int)task.State == StateRunning);
        }

        // False when the task is missing or disabled, and when neither the
        // service nor schtasks.exe can tell.
        public static bool Enabled(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            bool reachable;
            dynamic task = Find(name, out reachable);
            if (reachable)
            {
                // Any state other than disabled counts as enabled, including running.
                return (task != null) && ((int)task.State != StateDisabled);
            }

            // A null answer from schtasks.exe means it could not tell, and is reported as not
            // enabled.
            return Schtasks.Enabled(name) ?? false;
        }

        // Runs an action against the task, trying the COM route first and
        // falling back to schtasks.exe. Returns false with a logged reason
        // when neither route works, rather than letting the menu handler die.
        private static bool Try(string name, string verb, Action<dynamic> action,
                                Func<bool> fallback)
        {
            if (string.IsNullOrEmpty(name))
            {
                // An empty name counts as success, unlike the query methods, which report false
                // for it.
                return true;
            }

            bool reachable;
            dynamic task = Find(name, out reachable);
            // Only an unreachable service triggers the schtasks.exe fallback; a reachable service
            // with no such task does not.
            if (!reachable)
            {
                return fallback();
            }
            if (task == null)
            {
                Log.Write("no scheduled task " + name + " to " + verb);
                return false;
            }

            try
            {
                action(task);
                return true;
            }
            catch (COMException e)
            {
                Log.Write(verb + " " + name + " failed: " + e.Message);
                return false;
            }
            catch (UnauthorizedAccessException e)
            {
                Log.Write(verb + " " + name + " refused: " + e.Message);
                return false;
            }
        }

        // Enables or disables the task's registration.
        public static bool SetEnabled(string name, bool on)
        {
            return Try(name, on ? "enable" : "disable",
                       delegate(dynamic t) { t.Enabled = on; },
                       delegate() { return Schtasks.Change(name, on); });
        }

        // Start runs the task now; End stops a running instance.
        public static bool Start(string name)
        {
            return Try(name, "start",
                       delegate(dynamic t) { t.Run(null); },
                       delegate() { return Schtasks.Start(name); });
        }

        public static bool End(string name)
        {
            return Try(name, "end",
                       delegate(dynamic t) { t.Stop(0); },
                       delegate() { return Schtasks.End(name); });
        }
    }
}
