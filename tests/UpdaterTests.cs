/*
 * Tests Updater end to end on a device folder holding the two pictures it shows: where update and
 * total images land in flash, unlock-only runs, failures, and pausing. Updater reports through
 * events raised off the test thread, so the tests wait on ManualResetEvents set by those handlers
 * and then read the flash back through a separate USBCommnd.
 */
using Calvirel.McQueenUpdater.Flash;
using GPUSBMassStorageStdAgentWrapper;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Flash address where the tests expect the written image to begin.
        /// </summary>
        const uint START_ADDRESS = 0xA0000;

        readonly Device device = new Device();
        readonly ManualResetEvent succeeded = new ManualResetEvent(false);
        readonly ManualResetEvent failed = new ManualResetEvent(false);
        double lastProgress;

        public UpdaterTests()
        {
            File.WriteAllText(Path.Combine(this.device.Folder, "update_now.jpg"), "now");
            File.WriteAllText(Path.Combine(this.device.Folder, "update_complete.jpg"), "complete");
        }

        public void Dispose()
        {
            // CancelingEvent is static: setting it keeps a paused Updater from blocking and gives
            // the next test an open gate.
            Updater.CancelingEvent.Set();
            this.device.Dispose();
        }

        /// <summary>
        /// Starts an Updater as FlowUpdate does, with its bin file on the device's folder.
        /// </summary>
        void Start(bool isOnlyUnlock, byte[] bin)
        {
            string binFile = Path.Combine(this.device.Folder, "firmware.bin");
            if (bin != null)
            {
                File.WriteAllBytes(binFile, bin);
            }
            Updater updater = new Updater(isOnlyUnlock, @"H:\update_now.jpg", @"H:\update_complete.jpg") { BinFileLocation = binFile };
            updater.ProgressChanged += (args) =>
            {
                // Progress events come from pool threads; the lock and Math.Max keep the highest
                // value even when events race or arrive out of order.
                lock (this.succeeded)
                {
                    this.lastProgress = Math.Max(this.lastProgress, args.ProgressPercentage);
                }
            };
            updater.Successfully += () => this.succeeded.Set();
            updater.Fail += (exc) => this.failed.Set();
            updater.Start();
        }

        static byte[] Image(string flag, int flagAt, int length)
        {
            byte[] bin = new byte[length];
            new Random().NextBytes(bin);
            // The flag bytes at flagAt mark the image kind, and the random rest makes a misplaced
            // or missing block show up.
            Encoding.ASCII.GetBytes(flag).CopyTo(bin, flagAt);
            return bin;
        }

        static byte[] ReadFlash(uint address, int length)
        {
            using (USBCommnd cmd = new USBCommnd())
            {
                cmd.OpenDevice();
                // Rounds up to whole 4 KiB blocks: 0x23123 bytes need (0x23123 + 0xFFF) / 0x1000 =
                // 0x24 reads, and Take then trims the surplus.
                return Enumerable.Range(0, (length + 0xFFF) / 0x1000)
                    .SelectMany(i => cmd.ReadMemory(address + (uint)i * 0x1000).Data).Take(length).ToArray();
            }
        }

        [Fact]
        public void UpdateImageIsWrittenFromStartAddress()
        {
            // Two whole 64 KiB blocks, then three 4 KiB blocks and a part of one more.
            byte[] bin = Image("GPAP", 4, 0x20000 + 0x3000 + 0x123);
            Start(false, bin);

            Assert.True(this.succeeded.WaitOne(10000));
            Assert.False(this.failed.WaitOne(0));
            Assert.Equal(bin, ReadFlash(START_ADDRESS, bin.Length));
            // Progress handlers may still be running after Successfully; the pause lets the last
            // ones land before the check.
            Thread.Sleep(200);
            Assert.True(this.lastProgress >= 95);
        }

        [Fact]
        public void TotalImageSkipsItsLoader()
        {
            byte[] bin = Image("PGps", 0, (int)START_ADDRESS + 0x11000);
            Start(false, bin);

            Assert.True(this.succeeded.WaitOne(10000));
            // An image flagged PGps at offset 0 has its first START_ADDRESS bytes skipped, and the
            // rest is written from START_ADDRESS.
            Assert.Equal(bin.Skip((int)START_ADDRESS), ReadFlash(START_ADDRESS, 0x11000));
            // The skipped bytes don't reach address 0 either.
            Assert.NotEqual(bin.Take(0x1000), ReadFlash(0, 0x1000));
        }

        [Fact]
        public void UnlockCreatesUnlockBin()
        {
            Start(true, null);

            Assert.True(this.succeeded.WaitOne(10000));
            Thread.Sleep(200);
            // An unlock-only run reports progress of 100 and leaves unlock.bin on the disk.
            Assert.Equal(100, this.lastProgress);
            Assert.True(File.Exists(Path.Combine(this.device.Folder, "unlock.bin")));
        }

        [Fact]
        public void BadImageOrNoDeviceFails()
        {
            // An image without a known flag fails.
            Start(false, Image("none", 0, 0x2000));
            Assert.True(this.failed.WaitOne(10000));

            this.failed.Reset();
            // One byte more than fits between START_ADDRESS and the end of the 0x1000000-byte
            // flash.
            byte[] oversize = new byte[0x1000000 - START_ADDRESS + 1];
            Encoding.ASCII.GetBytes("GPAP").CopyTo(oversize, 4);
            Start(false, oversize);
            Assert.True(this.failed.WaitOne(10000));

            this.failed.Reset();
            // With no device attached, the update fails and never succeeds.
            Environment.SetEnvironmentVariable("GPUSB_DEVICE", null);
            Start(false, Image("GPAP", 4, 0x2000));
            Assert.True(this.failed.WaitOne(10000));
            Assert.False(this.succeeded.WaitOne(500));
        }

        [Fact]
        public void PausedUpdateWaitsForTheGate()
        {
            Start(false, Image("GPAP", 4, 0x30000));
            // While the gate is reset the update doesn't finish within a second; setting it lets
            // the update run to success.
            Updater.CancelingEvent.Reset();

            Assert.False(this.succeeded.WaitOne(1000));
            Updater.CancelingEvent.Set();
            Assert.True(this.succeeded.WaitOne(10000));
        }
    }
}
