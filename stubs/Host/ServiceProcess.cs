// A stand-in for Windows' Service Control Manager (System.ServiceProcess), which Mono only has as
// NotImplementedException. A service is a file in one folder, RALNETEC_SERVICES or else
// ~/.ralnetec/services, named after the service and holding its state; it exists when its file
// does. Nothing runs behind it: starting or stopping a service only records its new state.
using System.IO;
using System.Threading;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class TimeoutException : SystemException {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable {
        private readonly string name, file;

        public ServiceController(string name) {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("no service name");
            this.name = name;
            var dir = Environment.GetEnvironmentVariable("RALNETEC_SERVICES");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ralnetec", "services");
            file = Path.Combine(dir, name);
        }

        // Read fresh each time, as after Refresh on Windows.
        public ServiceControllerStatus Status {
            get {
                if (!File.Exists(file))
                    throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
                ServiceControllerStatus status;
                return Enum.TryParse(File.ReadAllText(file).Trim(), out status) ? status : ServiceControllerStatus.Stopped;
            }
        }

        public void Start() { Change(ServiceControllerStatus.Running); }
        public void Stop() { Change(ServiceControllerStatus.Stopped); }

        private void Change(ServiceControllerStatus to) {
            if (Status == to) throw new InvalidOperationException("Service " + name + " is already " + to + ".");
            File.WriteAllText(file, to.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout) {
            var end = DateTime.UtcNow + timeout;
            while (Status != desired) {
                if (DateTime.UtcNow >= end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Dispose() { }
    }
}
