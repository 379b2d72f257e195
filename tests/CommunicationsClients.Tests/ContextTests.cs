/*
 * Checks that Context reads its repository address from CommunicationsClients/config.ini under the
 * folder in the ProgramData environment variable, which the test points at a fresh temporary
 * folder.
 */
using System;
using System.IO;
using Xunit;

// Context reads the process's environment and Logger writes one file for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CommunicationsClients.Tests
{
    public class ContextTests
    {
        [Fact]
        public void KnownRepositoryComesFromConfigIni()
        {
            string programData = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(programData, "CommunicationsClients"));
            // The lowercase key comes first and a second LoginServer follows, so the expected
            // value holds only with case-exact keys and the first match winning.
            File.WriteAllLines(Path.Combine(programData, "CommunicationsClients", "config.ini"), new[] { "[Login]", "loginserver=wrong", "LoginServer=repo.example:8085", "LoginServer=second" });

            string before = Environment.GetEnvironmentVariable("ProgramData");
            Environment.SetEnvironmentVariable("ProgramData", programData);
            try
            {
                Assert.Equal("repo.example:8085", new Context().Repository);
            }
            finally
            {
                // Restored even on failure, as later tests read the same environment.
                Environment.SetEnvironmentVariable("ProgramData", before);
            }
        }
    }
}
