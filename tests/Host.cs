using System;
using System.IO;

namespace CyneRo.Tests
{
    /// <summary>Fresh folders for a test, and where the repository's stubs are.</summary>
    static class Host
    {
        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "restart-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string Stubs
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return Path.Combine(dir, "stubs");
            }
        }
    }
}
