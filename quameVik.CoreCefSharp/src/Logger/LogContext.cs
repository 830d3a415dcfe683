using quameVik.CoreFoundation;
using System;
using System.Diagnostics;

namespace quameVik.CoreCefSharp.Logger
{
    /// <summary>
    /// The browser controls' log, written by CoreFoundation's MyLog into CefSharpSetting.LogFolder.
    /// </summary>
    public static class LogContext
    {
        private const string LogName = "WebView2";

        public static void Log(string msg, string tag, bool flag = true)
        {
            MyLog.Write(CefSharpSetting.LogFolder, LogName, msg, tag);
        }

        public static void Log(Exception ex, string tag)
        {
            Log(ex?.ToString(), tag);
        }

        /// <summary>
        /// Logs a Stopwatch tick count in milliseconds.
        /// </summary>
        public static void LogElapsedTime(long elapsedTicks, string msg)
        {
            Log($"{msg}: {elapsedTicks * 1000.0 / Stopwatch.Frequency:F2} ms", nameof(LogElapsedTime));
        }

        public static void LogTimeDifference(DateTime start, string msg)
        {
            Log($"{msg}: {(DateTime.Now - start).TotalMilliseconds:F2} ms", nameof(LogTimeDifference));
        }

        /// <summary>
        /// The time in UTC+8.
        /// </summary>
        public static DateTime ConvertToEast8Time(DateTime time)
        {
            return DateTime.SpecifyKind(time.ToUniversalTime().AddHours(8), DateTimeKind.Unspecified);
        }
    }
}
