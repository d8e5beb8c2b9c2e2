/*
 * Tests Log through the files it writes under the logs folder beside the binaries: level
 * filtering, moving a full day's file aside, and lines from concurrent threads. Log writes on a
 * thread of its own, so each test polls the day's file rather than reading it at once.
 */
using Calvirel.McQueenUpdater.Windows.UI;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    public class LogTests : IDisposable
    {
        readonly string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        readonly string today;

        public LogTests()
        {
            // Path of the day's file without its extension; it is named by the UTC date, and moved
            // copies add a number in parentheses.
            this.today = Path.Combine(this.folder, DateTime.UtcNow.ToString("yyyy-MM-dd"));
            if (Directory.Exists(this.folder))
            {
                // Each test starts with no log files, so counts and file names aren't carried over
                // from earlier runs.
                Directory.Delete(this.folder, true);
            }
        }

        public void Dispose()
        {
            // Log's level is shared by all tests; setting it to Verbose lets every message through
            // for the next test.
            Log.ChangeLogLevel(LogLevels.Verbose);
        }

        /// <summary>
        /// Waits for the writer thread, which writes about once a second.
        /// </summary>
        string WaitForLine(string text)
        {
            // Up to 50 tries 100 ms apart, about 5 seconds, against a writer that flushes about
            // once a second.
            for (int i = 0; i < 50; i++)
            {
                if (File.Exists(this.today + ".txt") && File.ReadAllText(this.today + ".txt").Contains(text))
                {
                    return File.ReadAllText(this.today + ".txt");
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException(text + " was not logged.");
        }

        [Fact]
        public void MessagesUnderTheLevelAreLeftOut()
        {
            Log.ChangeLogLevel(LogLevels.Warn);
            Log.Info("info-left-out");
            Log.Warn("warn-written");

            string text = WaitForLine("WARNING warn-written");
            // Info comes after Warn in LogLevels, so with the level at Warn it is dropped.
            Assert.DoesNotContain("info-left-out", text);
        }

        [Fact]
        public void FullDayFileIsMovedToTheFirstFreeName()
        {
            Directory.CreateDirectory(this.folder);
            // The test treats a 4 MiB file of zero bytes as a full day's file; with " (1)" already
            // taken, the move must land on " (2)".
            File.WriteAllBytes(this.today + ".txt", new byte[4 * 1024 * 1024]);
            File.WriteAllText(this.today + " (1).txt", "older");

            Log.Error(new InvalidOperationException("error-written"));

            // No zero byte in the day's file shows that the error went into a new file, not after
            // the old content.
            Assert.DoesNotContain("\0", WaitForLine("ERROR : error-written"));
            Assert.Equal(4 * 1024 * 1024, new FileInfo(this.today + " (2).txt").Length);
            Assert.Equal("older", File.ReadAllText(this.today + " (1).txt"));
        }

        [Fact]
        public void LinesFromSeveralThreadsAreAllWritten()
        {
            ManualResetEvent go = new ManualResetEvent(false);
            // Four threads wait on go so they all start logging together: 4 × 5000 = 20000 lines
            // in all.
            Thread[] threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
            {
                go.WaitOne();
                for (int i = 0; i < 5000; i++)
                {
                    Log.Info("thread-line");
                }
            })).ToArray();
            foreach (Thread thread in threads)
            {
                thread.Start();
            }
            go.Set();
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            Log.Info("last-line");

            // A line that meets WaitForLine's read of the day's file goes to the fail file instead.
            WaitForLine("INFO last-line");
            // Counts across every file in the folder, since lines may land in the fail file or in
            // a moved day's file.
            Assert.Equal(20000, Directory.GetFiles(this.folder).Sum(file => Regex.Matches(File.ReadAllText(file), "INFO thread-line").Count));
        }
    }
}
