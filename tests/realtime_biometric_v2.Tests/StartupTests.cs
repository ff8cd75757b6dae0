/*
 * Checks startup with a bad sql.conf. Three fields make the program print an error and exit before
 * "System Started!". Four fields with a wrong password let it go on to start the downloader after
 * reporting that MySQL is not connected.
 */
using Xunit;

namespace realtime_biometric_v2.Tests
{
    public class StartupTests
    {
        [Fact]
        public void SqlConfOfFewerThanFourFieldsEnds()
        {
            // device.conf and time.conf are empty, so only sql.conf decides what happens.
            using (Started program = new Started("realtime_biometric_v2", Started.Folder("", "", "localhost;attendance;biometric")))
            {
                Assert.True(program.WaitForExit());
                Assert.Contains("sql.conf is invalid", program.Output);
                Assert.DoesNotContain("System Started!", program.Output);
            }
        }

        [Fact]
        public void UnreachableDatabaseGoesOn()
        {
            // Same server, database and user as the test database, but the password is not the one
            // Sql uses.
            using (Started program = new Started("realtime_biometric_v2", Started.Folder("", "", "localhost;attendance;biometric;wrong")))
            {
                Assert.True(program.WaitFor("Downloader Started!"), program.Output);
                Assert.Contains("Mysql Connection not connected!", program.Output);
            }
        }
    }
}
