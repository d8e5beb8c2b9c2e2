/*
 * Tests USBCommnd's file and flash calls against a device whose disk is a temporary folder,
 * checking the results as well as the error codes and sense keys left on refusal. Each test gets a
 * fresh folder and an opened USBCommnd, and Dispose closes the command before the folder is
 * deleted.
 */
using GPUSBMassStorageStdAgentWrapper;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class USBCommndTests : IDisposable
    {
        readonly Device device = new Device();
        readonly USBCommnd cmd = new USBCommnd();

        public USBCommndTests()
        {
            this.cmd.OpenDevice();
        }

        public void Dispose()
        {
            // Closing first releases the agent while the device still exists; the folder goes
            // last.
            this.cmd.Dispose();
            this.device.Dispose();
        }

        string OnDisk(string name)
        {
            return Path.Combine(this.device.Folder, name);
        }

        [Fact]
        public void OpenFolderListsNamesAndFilters()
        {
            Directory.CreateDirectory(OnDisk("music"));
            // An empty folder lists as no names at all.
            Assert.Empty(this.cmd.OpenFolder(@"\music"));

            File.WriteAllText(OnDisk("music/a.mp3"), "a");
            File.WriteAllText(OnDisk("music/b.txt"), "b");
            Directory.CreateDirectory(OnDisk("music/sub"));
            // A drive letter in the path is dropped, so H:\music is the same folder as \music; the
            // listing order isn't fixed, hence the sort.
            Assert.Equal(new[] { "a.mp3", "b.txt", "sub" }, this.cmd.OpenFolder(@"H:\music").OrderBy(n => n));
            // A wildcard in the last part of the path filters the names, so only the file matching
            // *.mp3 remains.
            Assert.Equal(new[] { "a.mp3" }, this.cmd.OpenFolder(@"\music\*.mp3"));
        }

        [Fact]
        public void CreateFolderRemoveFolderAndRemoveFile()
        {
            this.cmd.CreateFolder(@"\pictures");
            File.WriteAllText(OnDisk("pictures/p.jpg"), "p");

            // A folder with a file in it can't be removed: the call fails with code 4.
            USBException exc = Assert.Throws<USBException>(() => this.cmd.RemoveFolder(@"\pictures"));
            Assert.Equal(4, exc.DeviceCode);
            // Sense key 5 marks an illegal request; reading it clears it, so the next read gives
            // 0.
            Assert.Equal(5, this.cmd.GetLastSenseKey());
            Assert.Equal(0, this.cmd.GetLastSenseKey());

            this.cmd.RemoveFile(@"\pictures\p.jpg");
            this.cmd.RemoveFolder(@"\pictures");
            Assert.Empty(Directory.GetFileSystemEntries(this.device.Folder));
            // Removing a file that is already gone fails as well.
            Assert.Throws<USBException>(() => this.cmd.RemoveFile(@"\pictures\p.jpg"));
        }

        [Fact]
        public void FsPlayNeedsAnExistingFile()
        {
            File.WriteAllText(OnDisk("now.jpg"), "n");
            this.cmd.FsPlay(@"H:\now.jpg");

            USBException exc = Assert.Throws<USBException>(() => this.cmd.FsPlay(@"H:\missing.jpg"));
            Assert.Equal(4, exc.DeviceCode);
        }

        [Fact]
        public void FsFormatEmptiesTheDisk()
        {
            Directory.CreateDirectory(OnDisk("music"));
            File.WriteAllText(OnDisk("music/a.mp3"), "a");
            File.WriteAllText(OnDisk("b.txt"), "b");

            this.cmd.FsFormat("H:");

            // After formatting, the root lists nothing, subfolders included.
            Assert.Empty(this.cmd.OpenFolder(@"\"));
        }

        [Fact]
        public void FileCallsAreRefusedWhileUnmounted()
        {
            this.cmd.FsUnmount();
            USBException exc = Assert.Throws<USBException>(() => this.cmd.OpenFolder(@"\"));
            Assert.Equal(4, exc.DeviceCode);
            // Sense key 2 shows the refusal came from the unmounted disk; FsMount makes file calls
            // work again.
            Assert.Equal(2, this.cmd.GetLastSenseKey());

            this.cmd.FsMount();
            Assert.Empty(this.cmd.OpenFolder(@"\"));
        }

        [Fact]
        public void IsDiskFullBelowSizePlusTen()
        {
            ulong total, before, after;
            this.cmd.FsDiskSpace("H:", out total, out before);
            File.WriteAllBytes(OnDisk("data.bin"), new byte[1000]);
            this.cmd.FsDiskSpace("H:", out total, out after);
            // Remaining space drops by exactly the bytes written, since it is counted from the
            // files on the disk.
            Assert.Equal(1000UL, before - after);

            // The disk counts as full once remaining space is below size plus 10: with size =
            // after - 10 the sum equals after, so not full; with after - 9 it exceeds after by 1.
            Assert.False(this.cmd.IsDiskFull("H:", (int)after - 10));
            Assert.True(this.cmd.IsDiskFull("H:", (int)after - 9));
        }

        [Fact]
        public void IsFolderTellsFoldersFromFiles()
        {
            Directory.CreateDirectory(OnDisk("music"));
            File.WriteAllText(OnDisk("music/a.mp3"), "a");

            Assert.True(this.cmd.IsFolder(@"\music"));
            Assert.False(this.cmd.IsFolder(@"\music\a.mp3"));
            // A path that doesn't exist throws rather than answering false.
            Assert.Throws<USBException>(() => this.cmd.IsFolder(@"\missing"));
        }

        [Fact]
        public void WriteFlashWritesTheBinFromAddressZero()
        {
            // 0x1800 bytes, 6144, span two 4 KiB blocks, and the i * 7 pattern makes a byte at a
            // wrong address show up.
            byte[] bin = Enumerable.Range(0, 0x1800).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(OnDisk("flash.bin"), bin);

            Assert.Equal(0, this.cmd.WriteFlash(OnDisk("flash.bin"), null));

            // ReadMemory always returns 4096 bytes, so two reads cover the bin and Take cuts off
            // the rest.
            byte[] flash = this.cmd.ReadMemory(0).Data.Concat(this.cmd.ReadMemory(0x1000).Data).ToArray();
            Assert.Equal(bin, flash.Take(bin.Length));
            // A bin that can't be read gives a nonzero result instead of an exception.
            Assert.NotEqual(0, this.cmd.WriteFlash(OnDisk("missing.bin"), null));
        }

        [Fact]
        public void OpenDeviceWithoutDeviceLeavesItInvalid()
        {
            // Without GPUSB_DEVICE no device is found.
            Environment.SetEnvironmentVariable("GPUSB_DEVICE", null);
            using (USBCommnd none = new USBCommnd())
            {
                none.OpenDevice();
                Assert.False(none.IsDeviceValid());
                USBException exc = Assert.Throws<USBException>(() => none.OpenFolder(@"\"));
                // The exception comes from the missing device, not from the agent, so it carries
                // no agent code such as 4.
                Assert.NotEqual(4, exc.DeviceCode);
            }
        }
    }
}
