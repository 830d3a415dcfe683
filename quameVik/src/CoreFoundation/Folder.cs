using System;
using System.IO;

namespace quameVik.CoreFoundation
{
    /// <summary>
    /// The program's data folder, CommonApplicationData\BizDaemon, and its Logs folder.
    /// </summary>
    public static class Folder
    {
        public static string DataFolder { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BizDaemon");

        public static string LogFolder => Path.Combine(DataFolder, "Logs");

        /// <summary>
        /// The log file's name starts with the role, so each role keeps its own log.
        /// </summary>
        public static string LogName { get; private set; } = RunType.StartService.ToString();

        public static void Init(RunType runType, bool flag)
        {
            LogName = runType.ToString();
            Directory.CreateDirectory(LogFolder);
        }
    }
}
