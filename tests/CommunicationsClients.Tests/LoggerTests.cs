/*
 * Checks that lines logged before Enable still reach the log file, whether Enable gets a folder or
 * a bare file name.
 */
using System.IO;
using Xunit;

namespace CommunicationsClients.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LinesLoggedBeforeEnableReachTheLogFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);

            Logger.Info("before enable");
            Logger.Enable(folder);
            Logger.Warning("after enable");

            string log = File.ReadAllText(Path.Combine(folder, "install.log"));
            // Info lines carry a blank two-character tag and warnings carry WN.
            Assert.Contains("[  ] before enable", log);
            Assert.Contains("[WN] after enable", log);

            // a bare file name is written in the working folder
            Directory.SetCurrentDirectory(folder);
            Logger.Enable("bare.log");
            // Enabling a second file still writes the lines logged before the first Enable.
            Assert.Contains("[  ] before enable", File.ReadAllText(Path.Combine(folder, "bare.log")));
        }
    }
}
