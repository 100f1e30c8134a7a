// A stand-in for Windows' System.Management (WMI), which Mono only has as NotImplementedException:
// the one query the program makes, the process table with each process's parent, read from /proc.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management {
    public class ManagementObject {
        private readonly Dictionary<string, object> properties;
        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
        public object this[string name] { get { return properties[name]; } }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable {
        private readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    // Whatever the query, the answer is Win32_Process's ProcessId and ParentProcessId: the one
    // query the program makes.
    public class ManagementObjectSearcher : IDisposable {
        public ManagementObjectSearcher(string query) { }

        public ManagementObjectCollection Get() {
            var found = new List<ManagementObject>();
            foreach (var dir in Directory.GetDirectories("/proc")) {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                string stat;
                try { stat = File.ReadAllText(Path.Combine(dir, "stat")); }
                catch (IOException) { continue; /* ended meanwhile */ }
                // pid (comm) state ppid ...: the name may hold spaces and parentheses, so read
                // past its last closing parenthesis.
                var rest = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                found.Add(new ManagementObject(new Dictionary<string, object> {
                    { "ProcessId", (uint)pid }, { "ParentProcessId", uint.Parse(rest[1]) }
                }));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }
}
