/*
 * Windows Installer custom actions that clear out a running copy of the product before install or
 * removal, and start it again afterward. KillLauncher first signals the app's windows. Then, for
 * each listed name, it kills matching processes and stops and deletes the service of that name,
 * and removes leftover files from the product folder under common application data. MoveLogToTemp
 * and MoveLogToLogFolder are inverses: they shift that folder's contents to and from a
 * Cache\LogData folder using MoveDirectory followed by DeleteDirectory. RunLauncher starts
 * Launcher.exe from the install folder. Every action returns Success; the helpers swallow their
 * own errors, and KillLauncher and RunLauncher catch everything else.
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using System.IO;


namespace CustomAction1
{
    public class CustomActions
    {
        /// <summary>
        /// The installer calls this through the CustomAction attribute. The whole body sits in one
        /// try, so the first exception skips every later step, yet Success is still returned.
        /// </summary>
        [CustomAction]
        public static ActionResult KillLauncher(Session session)
        {
            try
            {
                // Common application data is the machine-wide folder, e.g. C:\ProgramData, so
                // these paths are shared by all users.
                string globalFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "BizDaemon");
                // Semicolon-separated list. Each entry is used both as a process name for
                // GetProcessesByName, which takes names without ".exe", and as a service name.
                string ProcName = "Launcher;usbmuxd;BDMonitor;GarroVik_Biz_Daemon_Monitor;BizDaemon;GarroVik_Biz_Daemon;Helper";
                string[] names = ProcName.Split(';');
                // Signals every window with this exact title before anything is killed, passing
                // 10086 as the message id and 61728 as wParam. The call blocks until each found
                // window has handled it.
                MsiHelper.SendMessage("GarroVik Biz Daemon-Windows MDM Solution", 10086, 61728);
                foreach (string name in names)
                {
                    // Process and service names in the list use underscores for spaces, e.g.
                    // "GarroVik_Biz_Daemon" becomes "GarroVik Biz Daemon".
                    string dname = name.Replace("_", " ");
                    // A process is killed before the service of the same name is stopped and
                    // deleted. A name matching no process or service passes silently, since each
                    // helper catches its own errors.
                    MsiHelper.KillProces(dname);
                    MsiHelper.StopService(dname);
                    MsiHelper.DeleteService(dname);
                }

                // Removes the WebView2 log subfolder and everything in it.
                string webViewLogPath = Path.Combine(globalFolder, @"Logs\WebView2");
                DeleteDirectory(webViewLogPath);

                DeleteFile(Path.Combine(globalFolder, @"OpenOK.dll"));
                DeleteFile(Path.Combine(globalFolder, @"OneTime.ini"));

                // The copy below depends on the installer's INSTALLFOLDER property from the
                // session.
                var installFolder = session["INSTALLFOLDER"];
                var copySourceFile = Path.Combine(installFolder, @"tbCmd40.exe");
                var targetFile = Path.Combine(installFolder, @"msiHelp.exe");
                // The copy only refreshes an existing msiHelp.exe by overwriting it with
                // tbCmd40.exe; if the target is absent nothing is copied. A missing source makes
                // File.Copy throw into the catch.
                if (File.Exists(targetFile))
                {
                    File.Copy(copySourceFile, targetFile, true);
                }
            }
            catch (System.Exception)
            {

            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Moves the product folder's contents into Cache\LogData, then deletes the product folder
        /// itself. Anything MoveDirectory could not move, such as a file whose name already exists
        /// at the destination, is deleted along with the folder.
        /// </summary>
        [CustomAction]
        public static ActionResult MoveLogToTemp(Session session)
        {
            var targetDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "BizDaemon");
            MoveDirectory(targetDir, Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Cache\LogData"));
            DeleteDirectory(targetDir);

            // The moved OneTime.ini is dropped so it does not travel with the logs.
            var logDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Cache\LogData");
            DeleteFile(Path.Combine(logDir, @"OneTime.ini"));

            return ActionResult.Success;
        }

        /// <summary>
        /// Inverse of MoveLogToTemp: moves Cache\LogData back into the product folder, deletes
        /// Cache\LogData, then removes OneTime.ini from the restored folder.
        /// </summary>
        [CustomAction]
        public static ActionResult MoveLogToLogFolder(Session session)
        {
            var targetDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Cache\LogData");
            MoveDirectory(targetDir, Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "BizDaemon"));
            DeleteDirectory(targetDir);

            var logDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "BizDaemon");
            DeleteFile(Path.Combine(logDir, @"OneTime.ini"));

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RunLauncher(Session session)
        {
            try
            {
                // The product's own folder; the default one when the property is not set.
                var installFolder = session["INSTALLFOLDER"];
                var fileName = Path.Combine(string.IsNullOrEmpty(installFolder) ? @"C:\Program Files (x86)\GarroVik Biz Daemon" : installFolder, @"Launcher.exe");

                // Returns as soon as the process has started; the installer does not wait for it
                // to exit.
                Process.Start(fileName);
            }
            catch (System.Exception)
            {

            }

            // As in KillLauncher, a launcher that cannot start never aborts the install.
            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes the file if present. Any error, such as a locked file, is ignored, so callers
        /// cannot tell whether the file is gone.
        /// </summary>
        public static void DeleteFile(string strFile)
        {
            try
            {
                if (File.Exists(strFile)) File.Delete(strFile);
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Deletes the folder and its whole tree. One locked file makes Directory.Delete throw,
        /// which is ignored and can leave part of the tree already removed.
        /// </summary>
        public static void DeleteDirectory(string strDir)
        {
            try
            {
                if (Directory.Exists(strDir)) Directory.Delete(strDir, true);
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// Merges strDir into destDir: top-level files move one by one, then each subfolder is
        /// handled by a recursive call into the matching folder under destDir. Source folders stay
        /// behind, emptied, for the caller to delete. Example: A\x.log and A\B\y.log become D\x.log
        /// and D\B\y.log.
        /// </summary>
        public static void MoveDirectory(string strDir, string destDir)
        {
            try
            {

                if (!Directory.Exists(strDir)) return;//严谨一点好，这样就不用在外部判断该文件夹不存在了

                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }//如果部存在目标目录，就创建

                foreach (string filePath in Directory.GetFiles(strDir, "*.*", SearchOption.TopDirectoryOnly))
                {//获得该目录中的每一个文件，并将其移动到目标目录
                    string filename = Path.GetFileName(filePath);
                    string destFilePath = Path.Combine(destDir, filename);
                    try
                    {
                        // File.Move throws when the destination file already exists. That file
                        // stays in the source, and the loop goes on with the next one.
                        File.Move(filePath, destFilePath);//移动文件
                    }
                    catch (System.Exception)
                    {
                    }
                }
                foreach (string path in Directory.GetDirectories(strDir))
                {
                    //获得该目录的每个文件夹，运用刚写的文件夹移动方法来移动文件夹的路径和文件
                    //每次移动完一对文件夹后，重新调用此方法传文件夹路径和新的目标路径  即可解决不定层数的文件夹的 移动
                    string directoryName = Path.GetFileName(path);
                    string temppath = Path.Combine(destDir, directoryName);
                    MoveDirectory(path, temppath);
                }
            }
            catch (System.Exception)
            {
            }
        }
    }

}
