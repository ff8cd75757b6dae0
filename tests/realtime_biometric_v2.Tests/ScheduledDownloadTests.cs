using System;
using System.IO;
using System.Linq;
using Xunit;

namespace realtime_biometric_v2.Tests
{
    public class ScheduledDownloadTests
    {
        [Fact]
        public void StoresTheHalfMonthsNewPunchesOnce()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            Started.Sql("delete from cdtr where enroll in ('9201', '9202', '9203')");
            // 9203 already has a row at 08:00:05, and the log holds a 9203 punch at 08:00:40; the
            // count check below expects no second row for 9203.
            Started.Sql("insert into cdtr(enroll, date_t) values('9203', @p0)", today + " 08:00:05");

            string log = Path.GetTempFileName();
            // The last line is a 9201 punch dated one month back. The count for 9201 must stay 1,
            // so that punch is not stored.
            File.WriteAllLines(log, new[] {
                "9201;" + today + " 08:01:00",
                "9202;" + today + " 08:02:00",
                "9203;" + today + " 08:00:40",
                "9201;" + DateTime.Now.AddMonths(-1).ToString("yyyy-MM-dd") + " 08:03:00" });
            // FreePort stops its listener before returning, so nothing listens on nothing and
            // connecting to it fails.
            int port = Started.FreePort(), nothing = Started.FreePort();
            DateTime now = DateTime.Now;
            // Three times, 6, 7 and 8 seconds from now, one per line. For example, 10:00:00 gives
            // "10:00:06\n10:00:07\n10:00:08". The counts of 1 below must hold across all three.
            string times = string.Join("\n", new[] { 6, 7, 8 }.Select(s => now.AddSeconds(s).ToString("HH:mm:ss")));
            string folder = Started.Folder("clock;127.0.0.1;" + port + "\nabsent;127.0.0.1;" + nothing + "\n", times);

            using (Started device = new Started("device", folder, port.ToString(), log))
            {
                Assert.True(device.WaitFor("listening"));
                using Started program = new Started("realtime_biometric_v2", folder);
                Assert.True(program.WaitFor("Done!"), program.Output);
                Assert.Equal(1L, Started.Sql("select count(*) from cdtr where enroll = '9201' and date_t = @p0", today + " 08:01:00"));
                Assert.Equal(1L, Started.Sql("select count(*) from cdtr where enroll = '9202'"));
                Assert.Equal(1L, Started.Sql("select count(*) from cdtr where enroll = '9203'"));
                Assert.Equal(1L, Started.Sql("select count(*) from cdtr where enroll = '9201'"));
                // Looks only at output from the attempt on absent onward. If that text never
                // appears, IndexOf gives -1 and Substring throws.
                string download = program.Output.Substring(program.Output.IndexOf("Connecting absent"));
                Assert.Contains("absent Failed: 127.0.0.1:" + nothing, download);
            }
        }
    }
}
