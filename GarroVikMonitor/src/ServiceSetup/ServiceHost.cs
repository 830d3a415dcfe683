/*
 * Picks a run mode from the executable's file name and turns it into two service names: a watchdog
 * service and the service it watches. The first command-line argument then decides the action:
 * install both services, run a monitor with the watched service, or host a ServiceWatcher under
 * the Windows service control manager.
 */
namespace ServiceSetup;

using quameVik.Android;
using quameVik.CoreFoundation;
using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

internal static class ServiceHost
{
    [STAThread]
    private static void Main(params string[] arrPara)
    {
        try
        {
            RunType runType = RunType.StartService;
            // The match is exact and case-sensitive, so "GarroViksvc.exe" gives MonitorGI, while
            // any other name, such as "garrovik.exe", falls through to StartService.
            switch (Path.GetFileNameWithoutExtension(Application.ExecutablePath))
            {
                case "GarroVikMonitor": runType = RunType.MonitorBiz; break;
                case "GarroViksvc": runType = RunType.MonitorGI; break;
                case "GarroVik": default: runType = RunType.StartService; break;
            }
            Folder.Init(runType, false);
            MyLog.WriteLine($"{runType}    {Application.ExecutablePath}", "", false);
            ParaMgr.LogPara("Para", arrPara);
            string serviceNameForWatchdog = string.Empty;
            string serviceNameForCrash = string.Empty;
            string servicePath = ServiceMgr.ServicePath;
            switch (runType)
            {
                case RunType.MonitorBiz:
                    serviceNameForWatchdog = ServiceMgr.ServiceNameForBizMonitor;
                    serviceNameForCrash = ServiceMgr.ServiceNameForBiz;
                    break;
                case RunType.MonitorGI:
                    serviceNameForWatchdog = ServiceMgr.ServiceNameForGIMonitor;
                    serviceNameForCrash = ServiceMgr.ServiceNameForRS;
                    break;
                case RunType.StartService:
                default:
                    serviceNameForWatchdog = ServiceMgr.ServiceNameForRSMonitor;
                    serviceNameForCrash = ServiceMgr.ServiceNameForRS;
                    break;
            }
            // With no arguments, both services are registered as manual-start and the process
            // exits; only the watched service gets the executable path.
            if (arrPara.Length == 0)
            {
                ServiceMgr.ServiceInstall(serviceNameForCrash, servicePath, StartType.Manual, "", false);
                ServiceMgr.ServiceInstall(serviceNameForWatchdog, "", StartType.Manual, "", false);
                return;
            }
            var arg = arrPara[0];
            // Only exact, case-sensitive arguments act; any other first argument returns without
            // doing anything.
            if (arg == "EnableMonitorRun") { ParaMgr.RunMonitor(serviceNameForCrash, servicePath, 30); return; }
            if (arg != "EnableMonitorStart") return;
            // ServiceBase.Run blocks until the hosted watcher service stops.
            ServiceBase.Run(new ServiceBase[]
            {
                new ServiceWatcher { MonitorServiceName = serviceNameForCrash, MonitorServicePath = servicePath }
            });
        }
        catch (Exception ex)
        {
            // Every exception is logged and swallowed, so Main ends normally.
            Common.LogException(ex, "Main");
        }
    }
}
