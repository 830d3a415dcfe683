using System;
using System.IO;
using Xunit;

namespace quameVik.Tests
{
    /// <summary>
    /// Tests that touch CommonApplicationData's BizDaemon and Cache folders run one at a time. What
    /// stood there before is set aside and put back afterwards, so a test removes only what it made.
    /// </summary>
    [CollectionDefinition(Name)]
    public class SharedDataCollection { public const string Name = "CommonApplicationData"; }

    public sealed class SharedDataFolder : IDisposable
    {
        public static readonly string Root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public readonly string BizDaemon = Path.Combine(Root, "BizDaemon");
        public readonly string Cache = Path.Combine(Root, "Cache");
        public string LogData => Path.Combine(Cache, "LogData");
        private readonly string _aside = Path.Combine(Root, ".aside-" + Guid.NewGuid().ToString("N"));

        public SharedDataFolder()
        {
            Directory.CreateDirectory(_aside);
            foreach (var dir in new[] { BizDaemon, Cache })
                if (Directory.Exists(dir)) Directory.Move(dir, Path.Combine(_aside, Path.GetFileName(dir)));
        }

        public string Write(string path, string text = "x")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            foreach (var dir in new[] { BizDaemon, Cache })
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                var kept = Path.Combine(_aside, Path.GetFileName(dir));
                if (Directory.Exists(kept)) Directory.Move(kept, dir);
            }
            Directory.Delete(_aside, true);
        }
    }
}
