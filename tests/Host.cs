/*
 * NewFolder gives each test a unique empty folder under the temp path. Stubs finds the
 * repository's stubs folder, and Message returns the text of the exception an action must throw.
 */
using System;
using System.IO;

namespace CyneRo.Tests
{
    /// <summary>Fresh folders for a test, where the repository's stubs are, and a refusal's message.</summary>
    static class Host
    {
        public static string Message(Action action) => Xunit.Assert.ThrowsAny<Exception>(action).Message;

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
