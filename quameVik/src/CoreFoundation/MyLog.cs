using System;
using System.IO;

namespace quameVik.CoreFoundation
{
    /// <summary>
    /// Appends lines to a dated log file in the log folder. A write that fails is dropped, so logging
    /// never breaks its caller.
    /// </summary>
    public static class MyLog
    {
        private static readonly object _sync = new object();

        public static void WriteLine(string msg, string tag, bool flag)
        {
            Write(Folder.LogFolder, Folder.LogName, msg, tag);
        }

        public static void Write(string folder, string name, string msg, string tag)
        {
            try
            {
                var now = DateTime.Now;
                var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{tag}] {msg}{Environment.NewLine}";
                lock (_sync)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, $"{name}_{now:yyyyMMdd}.log"), line);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public static class Common
    {
        public static void LogException(Exception ex, string tag)
        {
            MyLog.WriteLine(ex?.ToString(), tag, false);
        }
    }
}
