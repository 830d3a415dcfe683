using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace quameVik.CoreFoundation
{
    /// <summary>
    /// Installs, queries and starts services through the service control manager's sc.exe, started
    /// the way MsiHelper.DeleteService starts "sc delete".
    /// </summary>
    public static class ServiceMgr
    {
        public const string ServiceNameForBiz = "GarroVik Biz Daemon";
        public const string ServiceNameForBizMonitor = "GarroVik Biz Daemon Monitor";
        public const string ServiceNameForRS = "GarroVik RS Daemon";
        public const string ServiceNameForRSMonitor = "GarroVik RS Daemon Monitor";
        public const string ServiceNameForGIMonitor = "GarroVik GI Daemon Monitor";

        /// <summary>
        /// The watched service's program, beside this one.
        /// </summary>
        public static string ServicePath =>
            Path.Combine(Path.GetDirectoryName(typeof(ServiceMgr).Assembly.Location), "BizDaemon.exe");

        /// <summary>
        /// Creates the service. An empty path is the watchdog's own: the service control manager then
        /// runs this program with EnableMonitorStart.
        /// </summary>
        public static bool ServiceInstall(string serviceName, string servicePath, StartType startType, string arguments, bool start)
        {
            if (string.IsNullOrEmpty(servicePath))
            {
                servicePath = System.Reflection.Assembly.GetEntryAssembly().Location;
                arguments = "EnableMonitorStart";
            }
            var binPath = $"\\\"{servicePath}\\\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
            var created = Sc($"create \"{serviceName}\" binPath= \"{binPath}\" start= {ScStartType(startType)}", out var output) == 0;
            MyLog.WriteLine($"Install {serviceName}: {output.Trim()}", nameof(ServiceInstall), false);
            if (created && start) ServiceStart(serviceName);
            return created;
        }

        public static bool ServiceStart(string serviceName)
        {
            var started = Sc($"start \"{serviceName}\"", out var output) == 0;
            MyLog.WriteLine($"Start {serviceName}: {output.Trim()}", nameof(ServiceStart), false);
            return started;
        }

        /// <summary>
        /// Checks the service every interval and starts it whenever it is not running, installing it
        /// from servicePath first when it is missing, until stop is set.
        /// </summary>
        public static void Watch(string serviceName, string servicePath, TimeSpan interval, WaitHandle stop)
        {
            MyLog.WriteLine($"Watching {serviceName} every {interval.TotalSeconds}s", nameof(Watch), false);
            do
            {
                try
                {
                    // FAILED 1060: the service does not exist.
                    if (Sc($"query \"{serviceName}\"", out var state) != 0 && state.Contains("1060"))
                        ServiceInstall(serviceName, servicePath, StartType.Manual, "", false);
                    if (!state.Contains("RUNNING"))
                        ServiceStart(serviceName);
                }
                catch (Exception ex)
                {
                    Common.LogException(ex, nameof(Watch));
                }
            } while (!stop.WaitOne(interval));
        }

        private static string ScStartType(StartType startType)
        {
            switch (startType)
            {
                case StartType.Boot: return "boot";
                case StartType.System: return "system";
                case StartType.Automatic: return "auto";
                case StartType.Disabled: return "disabled";
                default: return "demand";
            }
        }

        private static int Sc(string arguments, out string output)
        {
            var info = new ProcessStartInfo("sc", arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    public static class ParaMgr
    {
        public static void LogPara(string name, string[] paras)
        {
            MyLog.WriteLine($"{name}: [{string.Join(", ", paras ?? new string[0])}]", nameof(LogPara), false);
        }

        /// <summary>
        /// What EnableMonitorRun runs: watches the service every interval seconds until the process is
        /// ended.
        /// </summary>
        public static void RunMonitor(string name, string path, int interval)
        {
            ServiceMgr.Watch(name, path, TimeSpan.FromSeconds(interval), new ManualResetEvent(false));
        }
    }
}
