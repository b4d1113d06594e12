/*
 * Exercises the file log and the console error output: which message kinds are written, per-kind
 * suppression, rollover to a numbered file, hourly deletion of old logs, and the error-message
 * switch. Each test reads today's file, which is named after the local date.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using EZNetPlusCS;
using Xunit;

namespace EZNetPlusCS.Tests
{
    // The engines log to Log/ under the current directory; these tests run one at a time.
    public class LogTests
    {
        private static readonly string Today = Path.Combine("Log", DateTime.Now.ToString("yyyyMMdd"));

        /// <summary>
        /// xUnit builds a new instance for every test, so each test begins with no Log directory
        /// and no lines left from earlier runs.
        /// </summary>
        public LogTests()
        {
            if (Directory.Exists("Log"))
            {
                Directory.Delete("Log", true);
            }
        }

        /// <summary>
        /// Sends one primary from the active side and waits until the passive side has received
        /// exactly one more, so its log lines exist before the file is read.
        /// </summary>
        private static void Exchange(Side passive, Side active, short nFunction)
        {
            int count = passive.Msgs.Count;
            active.Lib.SendMsg(active.Lib.CreateMsg(1, nFunction, 0));
            Assert.True(Net.Until(() => passive.Msgs.Count == count + 1));
        }

        [Fact]
        public void LogHasSendAndRecvLines_ASkippedKindOnlyAfterSkipLogReset()
        {
            (Side passive, Side active) = Net.Pair(26031, lib =>
            {
                lib.EnableLog();
                // Both sides skip S1F3, so the check below expects that kind on neither send nor
                // receive lines.
                lib.SkipLog(1, 3);
            });
            Exchange(passive, active, 1);
            Exchange(passive, active, 3);
            string log = File.ReadAllText(Today + ".log");
            Assert.Contains(" SEND S1F1 ", log);
            Assert.Contains(" RECV S1F1 ", log);
            Assert.DoesNotContain("S1F3", log);
            // Only the active side is reset, which is why the later check looks for a SEND line.
            active.Lib.SkipLogReset(1, 3);
            Exchange(passive, active, 3);
            Assert.Contains(" SEND S1F3 ", File.ReadAllText(Today + ".log"));
            passive.Close();
            active.Close();
        }

        [Fact]
        public void PastMaxLogFileSizeLinesGoOnInTheNextFile()
        {
            Directory.CreateDirectory("Log");
            // 1048577 bytes is one past 1048576, so today's file is already over a limit of 1
            // before any line is logged.
            File.WriteAllBytes(Today + ".log", new byte[1048577]);
            (Side passive, Side active) = Net.Pair(26032, lib =>
            {
                lib.EnableLog();
                lib.SetMaxLogFileSize(1);
            });
            Exchange(passive, active, 1);
            // The full file keeps its size and the new line lands in the file with suffix _1.
            Assert.Equal(1048577, new FileInfo(Today + ".log").Length);
            Assert.Contains(" SEND S1F1 ", File.ReadAllText(Today + "_1.log"));
            passive.Close();
            active.Close();
        }

        [Fact]
        public void OldLogsAreDeletedAtTheDelTimeHourOnly()
        {
            Directory.CreateDirectory("Log");
            File.WriteAllText("Log/old.log", "");
            File.WriteAllText("Log/new.log", "");
            // Three days old against a retention of 2, so only old.log is due for deletion.
            File.SetLastWriteTime("Log/old.log", DateTime.Now.AddDays(-3));
            CEZNetPlusLib lib = new CEZNetPlusLib();
            lib.SetLogRetention(2);
            Assert.Equal(-5, lib.SetLogDelTime(24));
            // The next hour, wrapping 23 to 0, so the deletion must not run during the one-second
            // wait.
            Assert.Equal(0, lib.SetLogDelTime((DateTime.Now.Hour + 1) % 24));
            Thread.Sleep(1000);
            Assert.True(File.Exists("Log/old.log"));
            Assert.Equal(0, lib.SetLogDelTime(DateTime.Now.Hour));
            Assert.True(Net.Until(() => !File.Exists("Log/old.log")));
            Assert.True(File.Exists("Log/new.log"));
            lib.Dispose();
        }

        [Fact]
        public void ErrorMessagesGoToTheConsoleOnlyWhileEnabled()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                CEZNetPlusLib lib = new CEZNetPlusLib();
                int msg = lib.CreateMsg(1, 1, 0);
                lib.SendMsg(msg);
                Assert.DoesNotContain("SendMsg", output.ToString());
                lib.EnableErrorMessage();
                lib.SendMsg(msg);
                // SendMsg fails with -2 on a library that was never started. Exactly one line
                // reports it while messages are enabled.
                Assert.Single(output.ToString().Split('\n'), line => line.Contains("SendMsg failed: -2"));
                lib.DisableErrorMessage();
                lib.SendMsg(msg);
                // Still one matching line, because the call after DisableErrorMessage wrote
                // nothing.
                Assert.Single(output.ToString().Split('\n'), line => line.Contains("SendMsg"));
                lib.Dispose();
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
