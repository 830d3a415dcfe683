using System.Diagnostics;
using System.IO;
using CustomAction1;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace quameVik.Tests
{
    /// <summary>
    /// Tests in this collection run one at a time, because they share the CommonApplicationData
    /// folders.
    /// </summary>
    [Collection(SharedDataCollection.Name)]
    public class CustomActionsTests
    {
        [Fact]
        public void KillLauncher_KillsListedProcesses_CleansDataFolder_AndReplacesMsiHelp()
        {
            using (var data = new SharedDataFolder())
            {
                var logs = data.Write(Path.Combine(data.BizDaemon, "Logs", "WebView2", "a.log"));
                var kept = data.Write(Path.Combine(data.BizDaemon, "Logs", "run.log"));
                data.Write(Path.Combine(data.BizDaemon, "OpenOK.dll"));
                data.Write(Path.Combine(data.BizDaemon, "OneTime.ini"));
                // tbCmd40.exe holds "new" and msiHelp.exe holds "old". After the action,
                // msiHelp.exe must read "new", so tbCmd40.exe has been copied over it.
                var install = Temp.Folder();
                File.WriteAllText(Path.Combine(install, "tbCmd40.exe"), "new");
                File.WriteAllText(Path.Combine(install, "msiHelp.exe"), "old");
                // A process named as in the list (an underscore stands for a space).
                var program = Path.Combine(Temp.Folder(), "GarroVik Biz Daemon");
                // A copy of sleep gives a long-lived process with exactly this file name.
                File.Copy("/bin/sleep", program);
                // Marks the copy executable so Process.Start can run it.
                Process.Start("chmod", $"+x \"{program}\"").WaitForExit();
                // The argument 60 keeps the process alive far longer than the 5 s wait below.
                // Ending in time therefore means it was killed.
                var running = Process.Start(program, "60");
                var session = new Session();
                session["INSTALLFOLDER"] = install;

                Assert.Equal(ActionResult.Success, CustomActions.KillLauncher(session));

                Assert.True(running.WaitForExit(5000));
                Assert.False(Directory.Exists(Path.GetDirectoryName(logs)));
                Assert.True(File.Exists(kept));
                Assert.False(File.Exists(Path.Combine(data.BizDaemon, "OpenOK.dll")));
                Assert.False(File.Exists(Path.Combine(data.BizDaemon, "OneTime.ini")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(install, "msiHelp.exe")));
                // The action must not alter INSTALLFOLDER in the session.
                Assert.Equal(install, session["INSTALLFOLDER"]);
            }
        }

        /// <summary>
        /// Without an existing msiHelp.exe, nothing is copied. The absent BizDaemon folder and its
        /// files are also no error.
        /// </summary>
        [Fact]
        public void KillLauncher_CopiesOnlyWhenTargetExists_AndMissingFilesAreNoError()
        {
            using (new SharedDataFolder())
            {
                var install = Temp.Folder();
                File.WriteAllText(Path.Combine(install, "tbCmd40.exe"), "new");
                var session = new Session();
                session["INSTALLFOLDER"] = install;

                Assert.Equal(ActionResult.Success, CustomActions.KillLauncher(session));

                Assert.False(File.Exists(Path.Combine(install, "msiHelp.exe")));
                Assert.Equal(install, session["INSTALLFOLDER"]);
            }
        }

        /// <summary>
        /// Called first with no Launcher.exe at all, which must still succeed.
        /// </summary>
        [Fact]
        public void RunLauncher_StartsTheLauncherInTheInstallFolder_AndAMissingOneIsNoError()
        {
            var install = Temp.Folder();
            var session = new Session();
            session["INSTALLFOLDER"] = install;

            Assert.Equal(ActionResult.Success, CustomActions.RunLauncher(session));

            var launcher = Path.Combine(install, "Launcher.exe");
            // The script writes "started" beside itself, so its appearance proves this file was
            // started.
            File.WriteAllText(launcher, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
            Process.Start("chmod", $"+x \"{launcher}\"").WaitForExit();
            Assert.Equal(ActionResult.Success, CustomActions.RunLauncher(session));
            var started = Path.Combine(install, "started");
            // The launcher is not awaited, so poll for up to 100 × 50 ms = 5 s.
            for (int i = 0; i < 100 && !File.Exists(started); i++) System.Threading.Thread.Sleep(50);
            Assert.True(File.Exists(started));
        }

        /// <summary>
        /// The cached old.log keeps "cached", so existing files in the cache are never overwritten.
        /// The whole BizDaemon folder still goes, and OneTime.ini is not carried over.
        /// </summary>
        [Fact]
        public void MoveLogToTemp_MergesIntoCache_WithoutOverwriting()
        {
            using (var data = new SharedDataFolder())
            {
                data.Write(Path.Combine(data.BizDaemon, "Logs", "run.log"), "moved");
                data.Write(Path.Combine(data.BizDaemon, "Logs", "old.log"), "source");
                data.Write(Path.Combine(data.BizDaemon, "OneTime.ini"));
                data.Write(Path.Combine(data.LogData, "Logs", "old.log"), "cached");

                Assert.Equal(ActionResult.Success, CustomActions.MoveLogToTemp(new Session()));

                Assert.False(Directory.Exists(data.BizDaemon));
                Assert.Equal("moved", File.ReadAllText(Path.Combine(data.LogData, "Logs", "run.log")));
                Assert.Equal("cached", File.ReadAllText(Path.Combine(data.LogData, "Logs", "old.log")));
                Assert.False(File.Exists(Path.Combine(data.LogData, "OneTime.ini")));
            }
        }

        /// <summary>
        /// The reverse move handles nested folders. BizDaemon's own settings.ini ("new") wins over
        /// the cached one ("old").
        /// </summary>
        [Fact]
        public void MoveLogToLogFolder_MergesCacheBack_AndDropsOneTimeIni()
        {
            using (var data = new SharedDataFolder())
            {
                data.Write(Path.Combine(data.LogData, "Logs", "Deep", "run.log"), "moved");
                data.Write(Path.Combine(data.LogData, "OneTime.ini"));
                data.Write(Path.Combine(data.BizDaemon, "settings.ini"), "new");
                data.Write(Path.Combine(data.LogData, "settings.ini"), "old");

                Assert.Equal(ActionResult.Success, CustomActions.MoveLogToLogFolder(new Session()));

                Assert.False(Directory.Exists(data.LogData));
                Assert.Equal("moved", File.ReadAllText(Path.Combine(data.BizDaemon, "Logs", "Deep", "run.log")));
                Assert.Equal("new", File.ReadAllText(Path.Combine(data.BizDaemon, "settings.ini")));
                Assert.False(File.Exists(Path.Combine(data.BizDaemon, "OneTime.ini")));
            }
        }

        /// <summary>
        /// a.txt already exists in dest, so it stays in source and dest keeps "dest a". b.txt is
        /// still moved.
        /// </summary>
        [Fact]
        public void MoveDirectory_KeepsGoingPastAFileItCannotMove_AndMissingSourceIsNoError()
        {
            var source = Temp.Folder();
            var dest = Temp.Folder();
            File.WriteAllText(Path.Combine(source, "a.txt"), "source a");
            File.WriteAllText(Path.Combine(source, "b.txt"), "source b");
            File.WriteAllText(Path.Combine(dest, "a.txt"), "dest a");

            CustomActions.MoveDirectory(source, dest);
            // Missing sources and targets must throw nothing.
            CustomActions.MoveDirectory(Path.Combine(source, "missing"), dest);
            CustomActions.DeleteDirectory(Path.Combine(source, "missing"));
            CustomActions.DeleteFile(Path.Combine(source, "missing.txt"));

            Assert.Equal("dest a", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.Equal("source a", File.ReadAllText(Path.Combine(source, "a.txt")));
            Assert.Equal("source b", File.ReadAllText(Path.Combine(dest, "b.txt")));
        }
    }
}
