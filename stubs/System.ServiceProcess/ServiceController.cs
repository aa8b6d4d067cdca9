// Stand-in for the client side of the Windows service control manager (the framework's
// System.ServiceProcess), with only the members the two programs call. A service exists while
// SYSTEM\CurrentControlSet\Services\<name> is in the registry. Start runs that key's ImagePath
// (a quoted exe, then its arguments) with pipes of its own and keeps "<process id>@<start time>"
// in the key's value Process; the service is Running while that process lives (its start time,
// read back to within a second, tells it from a later process with the same id). Stop ends it.
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }
    public class TimeoutException : SystemException { public TimeoutException(string message) : base(message) { } }
    public class ServiceController : IDisposable {
        readonly string name;
        public ServiceController(string name) { this.name = name; }
        RegistryKey Open(bool writable) { RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, writable); if (key == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'."); return key; }
        Process ServiceProcess() {
            string[] started; using (RegistryKey key = Open(false)) started = Convert.ToString(key.GetValue("Process", "")).Split('@');
            if (started.Length != 2) return null;
            try { Process process = Process.GetProcessById(Int32.Parse(started[0])); if (!process.HasExited && Math.Abs(process.StartTime.Ticks - Int64.Parse(started[1])) < TimeSpan.TicksPerSecond) return process; process.Dispose(); } catch (ArgumentException) { } catch (InvalidOperationException) { }
            return null;
        }
        public ServiceControllerStatus Status { get { using (Process process = ServiceProcess()) return process == null ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running; } }
        public void Start() {
            using (RegistryKey key = Open(true)) {
                string image = Convert.ToString(key.GetValue("ImagePath")); int end = image.IndexOf('"', 1);
                ProcessStartInfo startInfo = new ProcessStartInfo(image.Substring(1, end - 1), image.Substring(end + 1).Trim()) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process process = Process.Start(startInfo)) key.SetValue("Process", process.Id + "@" + process.StartTime.Ticks);
            }
        }
        public void Stop() { using (Process process = ServiceProcess()) if (process != null) process.Kill(); }
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) {
            for (DateTime end = DateTime.UtcNow + timeout; Status != desiredStatus; Thread.Sleep(100)) if (DateTime.UtcNow > end) throw new TimeoutException("Time out has expired and the operation has not been completed.");
        }
        public void Refresh() { }
        public void Dispose() { }
    }
}
