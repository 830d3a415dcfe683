/*
 * Creates a directory under the system temp path, named with a new GUID, and returns its path.
 */
using System;
using System.IO;

namespace quameVik.Tests
{
    internal static class Temp
    {
        public static string Folder()
        {
            var path = Path.Combine(Path.GetTempPath(), "quameVik-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
