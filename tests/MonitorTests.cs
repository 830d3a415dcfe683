using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using quameVik.CoreFoundation;
using Xunit;

namespace quameVik.Tests
{
    /// <summary>
    /// Runs the built watchdog program under its three names, as the README does, with stubs/ first on
    /// PATH and a service state folder of its own.
    /// </summary>
    [Collection(SharedDataCollection.Name)]
    public sealed class MonitorTests : IDisposable
    {
        /// <summary>
        /// A field initializer, so the shared folders are set aside before every test and put back
        /// in Dispose.
        /// </summary>
        private readonly SharedDataFolder _data = new SharedDataFolder();
        private readonly string _bin = Temp.Folder();
        private readonly string _state = Temp.Folder();
        /// <summary>
        /// The stubs folder sits four levels above the test output folder.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));

        public MonitorTests()
        {
            // A private copy of the program makes the paths written to the log and to service
            // entries name _bin.
            foreach (var file in new[] { "quameVik.dll", "BizDaemon.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(_bin, file));
            // One executable under three names. Each name installs its own service pair.
            foreach (var name in new[] { "GarroVikMonitor", "GarroViksvc", "GarroVik" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarroVikMonitor.exe"), Path.Combine(_bin, name + ".exe"));
        }

        private Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            // Stubs come first, so "sc" resolves to the stub. The separator is ':' as on Unix.
            info.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            // The sc stub keeps its service state here, one folder per test.
            info.EnvironmentVariables["SC_STATE_DIR"] = _state;
            // Lets Mono resolve Windows-style paths regardless of case and separators.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        private void Run(string name, string arguments = "")
        {
            using (var process = Start("mono", $"\"{Path.Combine(_bin, name + ".exe")}\" {arguments}"))
                Assert.True(process.WaitForExit(20000));
        }

        private string Sc(string arguments)
        {
            using (var process = Start(Path.Combine(Stubs, "sc"), arguments))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The stub names its pid files with underscores in place of spaces.
        /// </summary>
        private string Pid(string service) => File.ReadAllText(Path.Combine(_state, service.Replace(' ', '_') + ".pid")).Trim();

        private void WaitRunning(string service, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The state line of an sc query reads "4  RUNNING", with two spaces.
            while (!Sc($"query \"{service}\"").Contains("4  RUNNING"))
            {
                Assert.True(DateTime.Now < until, service + " did not start");
                Thread.Sleep(300);
            }
        }

        private void Stop(string service)
        {
            // Killing the recorded pid stands for the service stopping. Then wait until sc no
            // longer reports it running.
            Process.Start("kill", Pid(service)).WaitForExit();
            while (Sc($"query \"{service}\"").Contains("RUNNING")) Thread.Sleep(100);
        }

        /// <summary>
        /// Empty when nothing has logged yet.
        /// </summary>
        private string Log() => Directory.Exists(Folder.LogFolder) ? string.Join("\n", Directory.GetFiles(Folder.LogFolder).Select(File.ReadAllText)) : "";

        [Fact]
        public void NoArgument_EachNameInstallsItsOwnPairForManualStart()
        {
            Run("GarroVikMonitor");
            Run("GarroViksvc");
            Run("GarroVik");

            foreach (var service in new[] { ServiceMgr.ServiceNameForBiz, ServiceMgr.ServiceNameForBizMonitor, ServiceMgr.ServiceNameForRS,
                ServiceMgr.ServiceNameForGIMonitor, ServiceMgr.ServiceNameForRSMonitor })
                Assert.Contains("1  STOPPED", Sc($"query \"{service}\""));
            // "demand" means the service is set for manual start.
            Assert.Equal("demand", File.ReadAllText(Path.Combine(_state, "GarroVik_Biz_Daemon.start")));
            Assert.Contains("GarroViksvc.exe\" EnableMonitorStart", File.ReadAllText(Path.Combine(_state, "GarroVik_GI_Daemon_Monitor.bin")));
            Assert.Contains("BizDaemon.exe", File.ReadAllText(Path.Combine(_state, "GarroVik_RS_Daemon.bin")));
            var log = Log();
            Assert.Contains("MonitorBiz    " + Path.Combine(_bin, "GarroVikMonitor.exe"), log);
            Assert.Contains("MonitorGI    ", log);
            Assert.Contains("StartService    " + Path.Combine(_bin, "GarroVik.exe"), log);
        }

        [Fact]
        public void EnableMonitorRun_StartsTheStoppedService_AndAgainAfterItStops()
        {
            // Services must be installed before the monitor can start them.
            Run("GarroVikMonitor");
            using (var monitor = Start("mono", $"\"{Path.Combine(_bin, "GarroVikMonitor.exe")}\" EnableMonitorRun"))
            {
                try
                {
                    WaitRunning(ServiceMgr.ServiceNameForBiz, 30);
                    Stop(ServiceMgr.ServiceNameForBiz);
                    // The longer wait gives the monitor time to notice the stop and start the
                    // service again.
                    WaitRunning(ServiceMgr.ServiceNameForBiz, 45);
                    Assert.False(monitor.HasExited);
                }
                finally
                {
                    // Killed in any case, so the monitor never outlives the test.
                    monitor.Kill();
                }
            }
            Assert.Contains("Para: [EnableMonitorRun]", Log());
        }

        [Fact]
        public void EnableMonitorStart_UnderTheServiceManager_KeepsTheWatchedServiceRunning()
        {
            Run("GarroVik");
            Sc($"start \"{ServiceMgr.ServiceNameForRSMonitor}\"");

            WaitRunning(ServiceMgr.ServiceNameForRS, 30);
            Stop(ServiceMgr.ServiceNameForRS);
            WaitRunning(ServiceMgr.ServiceNameForRS, 45);
            Assert.Contains("4  RUNNING", Sc($"query \"{ServiceMgr.ServiceNameForRSMonitor}\""));
            Assert.Contains("OnStart " + ServiceMgr.ServiceNameForRS, Log());
        }

        [Fact]
        public void OtherArgument_InstallsAndStartsNothing_ButLogsTheRun()
        {
            Run("GarroVik", "Something");

            // An empty state folder means no service was registered or started.
            Assert.Empty(Directory.GetFiles(_state));
            Assert.Contains("Para: [Something]", Log());
        }

        [Fact]
        public void Monitor_InstallsAMissingService_AndLogsAStartThatFails()
        {
            // Without BizDaemon.exe, starting the RS service fails.
            File.Delete(Path.Combine(_bin, "BizDaemon.exe"));
            using (var monitor = Start("mono", $"\"{Path.Combine(_bin, "GarroVik.exe")}\" EnableMonitorRun"))
            {
                try
                {
                    var until = DateTime.Now.AddSeconds(15);
                    while (!Log().Contains("FAILED 2") && DateTime.Now < until) Thread.Sleep(200);
                    Assert.False(monitor.HasExited);
                }
                finally
                {
                    monitor.Kill();
                }
            }
            Assert.Contains("1  STOPPED", Sc($"query \"{ServiceMgr.ServiceNameForRS}\""));
            Assert.Contains("The system cannot find the file specified", Log());
        }

        public void Dispose()
        {
            // A service that is stopping still writes to its log: wait for it to end before its folder goes.
            foreach (var pid in Directory.GetFiles(_state, "*.pid"))
                Stop(Path.GetFileNameWithoutExtension(pid).Replace('_', ' '));
            _data.Dispose();
        }
    }
}
