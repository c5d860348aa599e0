using System;
using System.IO;

namespace FinTechSetupHelper.Tests
{
    /// <summary>
    /// A folder of a test's own under the system's temporary folder.
    /// </summary>
    sealed class Sandbox
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fintech-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
