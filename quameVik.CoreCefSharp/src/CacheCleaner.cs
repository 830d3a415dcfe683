/*
 * Runs a detached background task that deletes stale cache subfolders. It first makes a one-off
 * pass that drops folders older than 3 days when the temp drive has under 1 GB free, then repeats
 * an hourly pass using the nday retention. A folder is skipped if it was written recently or if a
 * probe file can't be created in it exclusively, and every error is swallowed.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace quameVik.CoreCefSharp
{
    internal static class CacheCleaner
    {
        private static readonly TimeSpan CLEANUP_INTERVAL = TimeSpan.FromHours(1);

        internal static void CleanOldCaches(string log_path, long nday = 7)
        {
            // Each call starts another endless loop, and every loop reads this shared field, so
            // the latest path is used by all of them.
            _cache_path = log_path;
            // start cache cleaning async task
            _ = Task.Run(async () =>
            {
                await CheckDiskSpace();
                while (true)
                {
                    await Task.Delay(CLEANUP_INTERVAL);
                    await CleanOldCaches(TimeSpan.FromDays(nday), _cache_path);
                }
            });
        }

        private static string _cache_path;

        private static async Task CleanOldCaches(TimeSpan retentionPeriod, string log_path)
        {
            try
            {
                // A null path becomes an empty string, which makes enumeration throw; the catch
                // then ends this pass with nothing deleted.
                var cacheDirs = Directory.EnumerateDirectories(log_path ?? "", "*");   // get cache folder list 
                foreach (var dir in cacheDirs)
                {
                    await ProcessDirectory(dir, retentionPeriod);
                }
            }
            catch (Exception)
            {
            }
        }

        private static async Task ProcessDirectory(string dirPath, TimeSpan retention)
        {
            try
            {
                // Age is measured from the last write time: with nday 7, a folder last written 8
                // days ago is deleted and one written 6 days ago is kept.
                var dirInfo = new DirectoryInfo(dirPath);

                // passing not expired folders 
                if (DateTime.Now - dirInfo.LastWriteTime < retention)
                    return;

                // comfirm file lock
                if (IsDirectoryLocked(dirPath))
                    return;

                // try multiple times with delay
                await DeleteDirectoryWithRetry(dirPath);
            }
            catch (Exception)
            {
            }
        }

        private static bool IsDirectoryLocked(string path)
        {
            try
            {
                using (var fs = new FileStream(
                    Path.Combine(path, ".locktest"),
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None))
                {
                    return false;
                }
            }
            catch
            {
                // Any failure to create the probe, including a permission error, counts as locked
                // and skips the folder.
                return true;
            }
        }

        private static async Task DeleteDirectoryWithRetry(string path, int maxRetry = 3)
        {
            for (int i = 0; i < maxRetry; i++)
            {
                int result = 0;
                try
                {
                    Directory.Delete(path, true);
                }
                catch (IOException) when (i < maxRetry - 1)
                {
                    // Only the first two IOExceptions lead to a retry, after waiting 1 s and then
                    // 2 s; a third passes the filter, propagates to ProcessDirectory and is
                    // swallowed there.
                    result = 1;
                }
                catch (UnauthorizedAccessException)
                {
                }
                if (result == 1)
                {
                    await Task.Delay(1000 * (i + 1));  // wait a little longer on each retry 
                    continue;
                }
                break;
            }
        }

        private static async Task CheckDiskSpace()
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetTempPath()));
            if (drive.AvailableFreeSpace < 1_000_000_000)  // 1 GB 
            {
                // immediately clear before 3 days caches
                await CleanOldCaches(TimeSpan.FromDays(3), _cache_path);
            }
        }
    }
}
