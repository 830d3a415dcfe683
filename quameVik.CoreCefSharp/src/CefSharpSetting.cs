using quameVik.CoreFoundation;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// The browser controls' settings. The first read of IsInitialized is the library's one-time setup,
    /// made on the UI thread by the first control's constructor.
    /// </summary>
    public static class CefSharpSetting
    {
        private static readonly object _sync = new object();
        private static bool _isInitialized;

        public static bool IsInitialized
        {
            get
            {
                lock (_sync)
                {
                    if (!_isInitialized)
                    {
                        if (SynchronizationContext.Current == null)
                            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                        EdgeView.UITaskFactory = new TaskFactory(TaskScheduler.FromCurrentSynchronizationContext());
                        CacheCleaner.CleanOldCaches(LogFolder);
                        _isInitialized = true;
                    }
                    return _isInitialized;
                }
            }
        }

        /// <summary>
        /// The browser's logs and cache folders; the installer removes it with BizDaemon\Logs\WebView2.
        /// </summary>
        public static string LogFolder { get; set; } = Path.Combine(Folder.LogFolder, "WebView2");

        public static bool IsDebug { get; set; }

        public static bool IsDebugNetLog { get; set; }

        public static bool EnableDevTools { get; set; }

        public static bool IsPrivateMode { get; set; }

        public static bool DisabledWebSecurity { get; set; }

        public static bool InnerFormatJson { get; set; }

        public static CefLogSeverity Logseverity { get; set; } = CefLogSeverity.Disable;

        public static string LangName { get; set; } = CultureInfo.CurrentUICulture.Name;

        /// <summary>
        /// The folder of a fixed-version browser runtime, tried when the installed one cannot be used.
        /// </summary>
        public static string BrowserExecutableFolder { get; set; }

        public static bool IsWin7 { get; } = Environment.OSVersion.Platform == PlatformID.Win32NT
            && Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1;
    }

    internal static class EdgeView
    {
        /// <summary>
        /// Runs the controls' events on the UI thread; set by the library's setup.
        /// </summary>
        public static TaskFactory UITaskFactory { get; set; }
    }
}
