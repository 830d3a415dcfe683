namespace quameVik.CoreFoundation
{
    /// <summary>
    /// The watchdog program's role, taken from its own file name.
    /// </summary>
    public enum RunType
    {
        StartService,
        MonitorBiz,
        MonitorGI,
    }

    /// <summary>
    /// A service's start type, as the service control manager names them (sc.exe's start= values).
    /// </summary>
    public enum StartType
    {
        Boot,
        System,
        Automatic,
        Manual,
        Disabled,
    }
}
