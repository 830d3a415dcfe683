/*
 * A Windows service that, once started, runs ServiceMgr.Watch on a background thread for
 * MonitorServiceName and MonitorServicePath with a 30-second span and the shared stop event;
 * stopping sets that event and waits briefly for the thread.
 */
namespace ServiceSetup;

using quameVik.CoreFoundation;
using System;
using System.ServiceProcess;
using System.Threading;

/// <summary>
/// The watchdog service: once started, it keeps MonitorServiceName running until it is stopped.
/// </summary>
internal class ServiceWatcher : ServiceBase
{
    private readonly ManualResetEvent _stop = new ManualResetEvent(false);
    private Thread _thread;

    public string MonitorServiceName { get; set; }
    public string MonitorServicePath { get; set; }

    protected override void OnStart(string[] args)
    {
        MyLog.WriteLine($"OnStart {MonitorServiceName}", nameof(ServiceWatcher), false);
        // The event must be cleared here, or a start after an earlier stop would hand Watch an
        // event that is already set.
        _stop.Reset();
        _thread = new Thread(() => ServiceMgr.Watch(MonitorServiceName, MonitorServicePath, TimeSpan.FromSeconds(30), _stop)) { IsBackground = true };
        _thread.Start();
    }

    protected override void OnStop()
    {
        MyLog.WriteLine($"OnStop {MonitorServiceName}", nameof(ServiceWatcher), false);
        _stop.Set();
        _thread?.Join(5000);
    }
}
