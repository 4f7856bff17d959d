// Stand-in for the Windows service manager, which Mono does not have on Linux: the members of
// System.ServiceProcess that FenberexRedirectionAgent uses. Each service is a file, named after the
// service, in the folder that SERVICE_STATE_DIR names (default: "services" in the temp folder); the
// file holds the service's status. Stop and Start change that status at once.
using System.IO;
using System.Threading;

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
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController
    {
        readonly string m_szStateFile;

        ServiceController(string a_szStateFile)
        {
            m_szStateFile = a_szStateFile;
        }

        static string StateFolder
        {
            get
            {
                string szFolder = Environment.GetEnvironmentVariable("SERVICE_STATE_DIR");
                return string.IsNullOrEmpty(szFolder) ? Path.Combine(Path.GetTempPath(), "services") : szFolder;
            }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(StateFolder))
            {
                return new ServiceController[0];
            }
            return Array.ConvertAll(Directory.GetFiles(StateFolder), szFile => new ServiceController(szFile));
        }

        public string ServiceName
        {
            get { return Path.GetFileName(m_szStateFile); }
        }

        public ServiceControllerStatus Status
        {
            // Reads the file on every get; .NET's ServiceController instead keeps the status it
            // last read until Refresh is called.
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(m_szStateFile).Trim()); }
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(string.Format("Service {0} is not running.", ServiceName));
            }
            File.WriteAllText(m_szStateFile, ServiceControllerStatus.Stopped.ToString());
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException(string.Format("Service {0} is already running.", ServiceName));
            }
            File.WriteAllText(m_szStateFile, ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime oStart = DateTime.Now;
            while (Status != desiredStatus)
            {
                if (DateTime.Now - oStart > timeout)
                {
                    throw new TimeoutException(string.Format("Service {0} did not reach {1}.", ServiceName, desiredStatus));
                }
                Thread.Sleep(250);
            }
        }
    }
}
