// Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager), which
// Mono does not implement. Each installed service is a file station/services/<name> of "Key=Value"
// lines; its State line (Stopped, Running, ...) is what Start, Stop and Status read and write.
// A service without a file is not installed: it fails as on Windows with InvalidOperationException.
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using K2Tools.Stubs.Windows;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController
    {
        private readonly string machineName;
        private ServiceControllerStatus? status;

        public ServiceController(string name) : this(name, ".") { }

        /// <summary>
        /// The machine name appears only in messages: every computer's services come from the same
        /// local station folder, where Windows asks that computer's service control manager.
        /// </summary>
        public ServiceController(string name, string machineName)
        {
            ServiceName = name;
            this.machineName = machineName;
        }

        public string ServiceName { get; private set; }

        public string MachineName { get { return machineName; } }

        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                {
                    string state = ServiceFile.Read(ServiceFile.Find(ServiceName, machineName), "State");
                    status = state == null ? ServiceControllerStatus.Stopped : (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), state, true);
                }
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        public void Start()
        {
            string file = ServiceFile.Find(ServiceName, machineName);
            Refresh();
            if (Status != ServiceControllerStatus.Stopped)
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '{1}'.", ServiceName, machineName), new Win32Exception(1056));
            // No process is started or stopped. The state line goes straight to Running, so
            // StartPending is never seen, where Windows reports the pending state until the
            // service answers.
            ServiceFile.Write(file, "State", ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            string file = ServiceFile.Find(ServiceName, machineName);
            Refresh();
            if (Status == ServiceControllerStatus.Stopped)
                throw new InvalidOperationException(string.Format("Cannot stop {0} service on computer '{1}'.", ServiceName, machineName), new Win32Exception(1062));
            ServiceFile.Write(file, "State", ServiceControllerStatus.Stopped.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            for (Refresh(); Status != desiredStatus; Refresh())
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }
    }
}
