using System;
using System.IO;
using System.Threading;
using Xunit;

namespace realtime_biometric_v2.Tests
{
    public class RealtimeCaptureTests
    {
        [Fact]
        public void StoresEachPunchAsItComes()
        {
            // Clears rows left by earlier runs, so the counts below start from zero.
            Started.Sql("delete from cdtr where enroll in ('9101', '9102')");
            string log = Path.GetTempFileName();
            int port = Started.FreePort();
            string folder = Started.Folder("clock;127.0.0.1;" + port + "\n", "");

            using (Started device = new Started("device", folder, port.ToString(), log))
            {
                Assert.True(device.WaitFor("listening"));
                using Started program = new Started("realtime_biometric_v2", folder);
                Assert.True(program.WaitFor("clock Connected for real time!"), program.Output);
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Written only after the program reports the real-time connection. The device's
                // REG feed starts at the file's length when REG arrives, so lines written before
                // then would never be sent.
                File.AppendAllText(log, "9101;" + now + "\n9102;" + now + "\n");

                // Polls every 100 ms, up to 100 times (about 10 s), until both rows are there.
                // count(*) comes back from ExecuteScalar as a boxed long, hence 2L.
                for (int i = 0; i < 100 && Started.Sql("select count(*) from cdtr where enroll in ('9101', '9102')") is not 2L; i++)
                    Thread.Sleep(100);
                // date_t is matched against the same second-resolution string that was written to
                // the log.
                Assert.Equal(1L, Started.Sql("select count(*) from cdtr where enroll = '9101' and date_t = @p0", now));
                Assert.Equal(1L, Started.Sql("select count(*) from cdtr where enroll = '9102' and date_t = @p0", now));
            }
        }
    }
}
