using Calvirel.McQueenUpdater.Windows.UI;
using System;
using System.IO;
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
            this.today = Path.Combine(this.folder, DateTime.UtcNow.ToString("yyyy-MM-dd"));
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        public void Dispose()
        {
            Log.ChangeLogLevel(LogLevels.Verbose);
        }

        /// <summary>
        /// Waits for the writer thread, which writes about once a second.
        /// </summary>
        string WaitForLine(string text)
        {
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
            Assert.DoesNotContain("info-left-out", text);
        }

        [Fact]
        public void FullDayFileIsMovedToTheFirstFreeName()
        {
            Directory.CreateDirectory(this.folder);
            File.WriteAllBytes(this.today + ".txt", new byte[4 * 1024 * 1024]);
            File.WriteAllText(this.today + " (1).txt", "older");

            Log.Error(new InvalidOperationException("error-written"));

            Assert.DoesNotContain("\0", WaitForLine("ERROR : error-written"));
            Assert.Equal(4 * 1024 * 1024, new FileInfo(this.today + " (2).txt").Length);
            Assert.Equal("older", File.ReadAllText(this.today + " (1).txt"));
        }
    }
}
