namespace ServiceSetup;

using quameVik.Android;
using quameVik.CoreFoundation;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Windows.Forms;

internal static class ServiceHost
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    [STAThread]
    private static void Main(params string[] arrPara)
    {
        try
        {
            RunType o = RunType.StartService;
            // The match is exact and case-sensitive, so any other file name, including a renamed
            // copy, runs as StartService.
            switch (Path.GetFileNameWithoutExtension(Application.ExecutablePath))
            {
                case "GarroVikMonitor": o = RunType.MonitorBiz; break;
                case "GarroViksvc": o = RunType.MonitorGI; break;
                case "GarroVik": default: o = RunType.StartService; break;
            }
            Folder.Init(o, false);
            MyLog.WriteLine($"{o}    {Application.ExecutablePath}", "", false);
            ParaMgr.LogPara("Para", arrPara);
            string serviceNameForSuicid = string.Empty;
            string serviceNameForCrash = string.Empty;
            string servicePath = ServiceMgr.ServicePath;
            switch (o)
            {
                case RunType.MonitorBiz:
                    serviceNameForSuicid = ServiceMgr.ServiceNameForBizMonitor;
                    serviceNameForCrash = ServiceMgr.ServiceNameForBiz;
                    break;
                case RunType.MonitorGI:
                    serviceNameForSuicid = ServiceMgr.ServiceNameForGIMonitor;
                    // MonitorGI watches the same crash service as StartService; only the watchdog
                    // service name differs.
                    serviceNameForCrash = ServiceMgr.ServiceNameForRS;
                    break;
                case RunType.StartService:
                default:
                    serviceNameForSuicid = ServiceMgr.ServiceNameForRSMonitor;
                    serviceNameForCrash = ServiceMgr.ServiceNameForRS;
                    break;
            }
            // With no arguments, both services are installed for manual start; the watchdog gets
            // an empty path.
            if (arrPara.Length == 0)
            {
                ServiceMgr.ServiceInstall(serviceNameForCrash, servicePath, StartType.Manual, "", false);
                ServiceMgr.ServiceInstall(serviceNameForSuicid, "", StartType.Manual, "", false);
                return;
            }
            var arg = arrPara[0];
            if (arg == "EnableMonitorRun") { ParaMgr.RunMonitor(serviceNameForCrash, servicePath, 30); return; }
            // Only the first argument counts, and an unrecognised one exits without installing or
            // running anything.
            if (arg != "EnableMonitorStart") return;
            ServiceBase.Run(new ServiceBase[]
            {
                new ServiceWatcher { MonitorServiceName = serviceNameForCrash, MonitorServicePath = servicePath }
            });
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the process still exits normally.
            Common.LogException(ex, "Main");
        }
    }
}
