/*
 * Flashes a bin image to a USB mass-storage device through USBCommnd; in unlock mode it only sends
 * a file-open and file-close command pair instead. Start runs the whole job on one background
 * thread. It checks the file header and size, shows a picture and unmounts. It then erases and
 * writes 4 KiB blocks from START_ADDRESS upward, verifies them against the file, remounts and
 * shows the completion picture. Progress, success and failure are raised with BeginInvoke, so
 * handlers run on thread-pool threads. The static CancelingEvent is waited on between steps, so
 * resetting it pauses the worker at its next checkpoint until it is set again.
 */
using GPUSBMassStorageStdAgentWrapper;
using Calvirel.McQueenUpdater.Windows.UI;
using System;
using System.IO;
using System.Threading;

namespace Calvirel.McQueenUpdater.Flash
{
    public class Updater
    {
        /// <summary>
        /// Compared with file bytes 0–3; a match marks a full image whose first START_ADDRESS bytes
        /// are skipped when writing and verifying.
        /// </summary>
        static readonly byte[] TOTAL_ROM_FLAG = new byte[] { 0x50, 0x47, 0x70, 0x73 };         // "PGps"
        /// <summary>
        /// Compared with file bytes 4–7; a match marks an image that is written starting from file
        /// offset 0.
        /// </summary>
        static readonly byte[] UPDATE_ROM_FLAG = new byte[] { 0x47, 0x50, 0x41, 0x50 };        // "GPAP"

        /// <summary>
        /// Command codes passed to WriteCommand and ReadCommand by unlock.
        /// </summary>
        const uint VENDOR_READ = 0xF37F;
        const uint VENDOR_WRITE = 0xF388;

        const uint VCMD_FILE_CALL = 0x90;
        const uint VCMD_FILE_CALL_RETURN = 0x91;

        /// <summary>
        /// Flash address where writing and verifying begin; it is also the file offset of the
        /// flashed part of a total ROM.
        /// </summary>
        const uint START_ADDRESS = 0xA0000;

        /// <summary>
        /// Unit of every write and verify read; file lengths are rounded up to a multiple of it.
        /// </summary>
        const int READ_WRITE_BLOCK_SIZE = 0x1000;
        /// <summary>
        /// Size of one full erase in write(); a tail shorter than this is erased 4 KiB at a time.
        /// </summary>
        const int ERASE_BLOCK_SIZE = 0x10000;

        /// <summary>
        /// Flash size limit, used by the size check in Start and by the dump in readToFile.
        /// </summary>
        const int MEMORY_MAX_SIZE = 0x1000000;

        /// <summary>
        /// Shared by every Updater instance and by UCConfirmExit. It starts set, and while it is
        /// reset each WaitOne in the worker blocks, which pauses the run.
        /// </summary>
        public static ManualResetEvent CancelingEvent = new ManualResetEvent(true);

        bool isOnlyUnlock = false;
        /// <summary>
        /// Filled by IsBinCode in Start; write and verify read isTotalRom to decide whether to skip
        /// the loader.
        /// </summary>
        bool isTotalRom = false;
        bool isUpdateRom = false;

        string updateNowPicture;
        string updateCompletePicture;

        /// <summary>
        /// Opened at the start of each run and closed in its finally block; write, verify and
        /// unlock all go through it.
        /// </summary>
        USBCommnd cmd;


        /// <summary>
        /// The two picture names are passed to FsPlay before and after the work; isOnlyUnlock picks
        /// the unlock path over flashing.
        /// </summary>
        public Updater(bool isOnlyUnlock, string updateNowPicture, string updateCompletePicture)
        {
            this.isOnlyUnlock = isOnlyUnlock;
            this.updateNowPicture = updateNowPicture;
            this.updateCompletePicture = updateCompletePicture;
        }

        /// <summary>
        /// Must be set before Start unless isOnlyUnlock is true; both IsBinCode and the size check
        /// open this path.
        /// </summary>
        public string BinFileLocation { get; set; }

        /// <summary>
        /// Raised through BeginInvoke, as are Successfully and Fail, so handlers run off the worker
        /// thread and must marshal to the UI themselves.
        /// </summary>
        public event Action<UpdateProgressChangedEventArgs> ProgressChanged;

        public event Action Successfully;

        public event Action<USBException> Fail;

        /// <summary>
        /// Returns at once, and the outcome arrives only through Successfully or Fail. The worker
        /// is a background thread, so it does not keep the process alive. Setting CancelingEvent
        /// first clears any pause left over from an earlier run.
        /// </summary>
        public void Start()
        {
            CancelingEvent.Set();
            new Thread(() =>
            {
                try
                {
                    cmd = new USBCommnd();
                    cmd.OpenDevice();




                    // The unlock path reports 10 and 30 here, then unlock continues from 40 to
                    // 100.
                    if (isOnlyUnlock)
                    {
                        CancelingEvent.WaitOne();
                        updateProgressForUnlock(10);
                        cmd.FsPlay(updateNowPicture);

                        CancelingEvent.WaitOne();
                        updateProgressForUnlock(30);
                        this.unlock();
                    }
                    else
                    {
                        // A file that fails both header checks is rejected before anything is sent
                        // to the opened device.
                        if (!IsBinCode(this.BinFileLocation, out isTotalRom, out isUpdateRom))
                        {
                            throw new USBException(string.Format("\"{0}\" is not a valid bin file.", this.BinFileLocation));
                        }

                        FileInfo fileInfo = new FileInfo(this.BinFileLocation);
                        // Rounded up to whole 4 KiB blocks; for example, 0x2345 bytes counts as
                        // 0x3000.
                        long len = (fileInfo.Length % READ_WRITE_BLOCK_SIZE == 0) ? fileInfo.Length : (fileInfo.Length / READ_WRITE_BLOCK_SIZE + 1) * READ_WRITE_BLOCK_SIZE;
                        // A total ROM includes its loader, so it is measured against the whole
                        // flash. Other images start at START_ADDRESS and may use only
                        // MEMORY_MAX_SIZE - START_ADDRESS = 0xF60000 bytes, so a file of 0xF60001
                        // bytes, rounded up to 0xF61000, is rejected.
                        if (isTotalRom)
                        {
                            if (len > MEMORY_MAX_SIZE)
                            {
                                throw new USBException(string.Format("\"{0}\" is oversize.", this.BinFileLocation));
                            }
                        }
                        else
                        {
                            if (len > MEMORY_MAX_SIZE - START_ADDRESS)
                            {
                                throw new USBException(string.Format("\"{0}\" is oversize.", this.BinFileLocation));
                            }
                        }

                        cmd.FsPlay(updateNowPicture);
                        try
                        {
                            // Unmount and mount failures are ignored, and the write and verify
                            // still run.
                            cmd.FsUnmount();
                        }
                        catch (USBException) { }
                        this.write();
                        Thread.Sleep(3);
                        this.verify();
                        try
                        {
                            cmd.FsMount();
                        }
                        catch (USBException) { }
                        CancelingEvent.WaitOne();
                        cmd.FsPlay(updateCompletePicture);
                    }

                    // In unlock mode this also fires when the fsclose steps failed, because unlock
                    // swallows those errors.
                    if (Successfully != null)
                    {
                        Successfully.BeginInvoke(null, null);
                    }
                }
                catch (USBException exc)
                {
                    // Fail is raised before any cleanup, so a handler may run while the sense-key
                    // read and CloseDevice are still in progress.
                    if (Fail != null)
                    {
                        Fail.BeginInvoke(exc, null, null);
                    }
                    if (exc.DeviceCode == 4)
                    {
                        // Trying to clean error. A failure here is only logged, as Fail has
                        // already been raised.
                        try
                        {
                            cmd.GetLastSenseKey();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any other exception is wrapped in a USBException that carries only its
                    // message, so Fail handlers always receive one type.
                    if (Fail != null)
                    {
                        Fail.BeginInvoke(new USBException(e.Message), null, null);
                    }
                }
                finally
                {
                    // Runs on success and on failure alike; a failed close is only logged.
                    try
                    {
                        cmd.CloseDevice();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
            })
            {
                IsBackground = true
            }.Start();
        }

        /// <summary>
        /// Convenience overload that discards which header matched.
        /// </summary>
        public static bool IsBinCode(string filePath)
        {
            bool isTotalRom;
            bool isUpdateRom;
            return IsBinCode(filePath, out isTotalRom, out isUpdateRom);
        }

        /// <summary>
        /// Reads the first 8 bytes, comparing bytes 0–3 with TOTAL_ROM_FLAG and bytes 4–7 with
        /// UPDATE_ROM_FLAG. Both can match, and Start then treats the file as a total ROM because
        /// it tests isTotalRom first. In a file shorter than 8 bytes, the unread buffer bytes stay
        /// zero and match neither flag.
        /// </summary>
        public static bool IsBinCode(string filePath, out bool isTotalRom, out bool isUpdateRom)
        {
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buff = new byte[8];
                fileStream.Read(buff, 0, buff.Length);

                isTotalRom = (buff[0] == TOTAL_ROM_FLAG[0])
                                && (buff[1] == TOTAL_ROM_FLAG[1])
                                && (buff[2] == TOTAL_ROM_FLAG[2])
                                && (buff[3] == TOTAL_ROM_FLAG[3]);

                isUpdateRom = (buff[4] == UPDATE_ROM_FLAG[0])
                                && (buff[5] == UPDATE_ROM_FLAG[1])
                                && (buff[6] == UPDATE_ROM_FLAG[2])
                                && (buff[7] == UPDATE_ROM_FLAG[3]);

                return isTotalRom || isUpdateRom;
            }
        }

        /// <summary>
        /// Erases and writes the image from START_ADDRESS upward in 4 KiB blocks, holding back the
        /// first block until the end. Example for an update ROM of 0x24800 bytes: fileLen rounds to
        /// 0x25000. That gives 2 full erases at 0xA0000 and 0xB0000 with 31 writes, the first block
        /// being skipped. Then 5 tail blocks are erased and written one by one at 0xC0000–0xC4000,
        /// and finally the first block goes to 0xA0000. The total is 37 blocks, equal to fileLen,
        /// so progress ends at 95%.
        /// </summary>
        private void write()
        {
            long fileLen = 0;
            uint writeLen = 0;

            using (FileStream fileStream = new FileStream(this.BinFileLocation, FileMode.Open, FileAccess.Read))
            {
                // For a total ROM, the flashed part is the file minus its loader.
                fileLen = isTotalRom ? (fileStream.Length - START_ADDRESS) : fileStream.Length;
                if (fileLen % READ_WRITE_BLOCK_SIZE != 0)
                {
                    fileLen = (fileLen / READ_WRITE_BLOCK_SIZE + 1) * READ_WRITE_BLOCK_SIZE;
                }

                long eraseBlockCount = fileLen / ERASE_BLOCK_SIZE;
                // fileLen is already a multiple of 4 KiB here, so this is the remainder after the
                // full 64 KiB blocks divided by 4 KiB; for example, a remainder of 0x5000 gives 5.
                long lastReadWriteBlockCount = (fileLen % ERASE_BLOCK_SIZE % READ_WRITE_BLOCK_SIZE == 0
                                            ? fileLen % ERASE_BLOCK_SIZE / READ_WRITE_BLOCK_SIZE
                                            : fileLen % ERASE_BLOCK_SIZE / READ_WRITE_BLOCK_SIZE + 1);

                uint address = START_ADDRESS;

                // Seek
                if (isTotalRom)
                {
                    // Skip loader.
                    fileStream.Seek(START_ADDRESS, SeekOrigin.Begin);
                }

                for (long i = 0; i < eraseBlockCount; i++)
                {
                    cmd.EraseMemory(address, this.convertToEraseMemorySizeType(ERASE_BLOCK_SIZE));

                    for (uint j = 0; j < ERASE_BLOCK_SIZE; j += READ_WRITE_BLOCK_SIZE)
                    {
                        // This skip and the tail loop's address != START_ADDRESS check must stay
                        // paired with the final write below; changing one alone writes the first
                        // block twice or never.
                        if (i == 0 && j == 0)
                        {
                            // Skip the first 4kb in the first 64kb
                            fileStream.Seek(READ_WRITE_BLOCK_SIZE, SeekOrigin.Current);
                        }
                        else
                        {
                            // A read past the end of the file leaves the rest of the fresh buffer
                            // zero, so the rounded-up tail is written as zeros.
                            byte[] toWriteBuff = new byte[READ_WRITE_BLOCK_SIZE];
                            fileStream.Read(toWriteBuff, 0, READ_WRITE_BLOCK_SIZE);

                            this.writeBlock(address + j, toWriteBuff, READ_WRITE_BLOCK_SIZE);

                            // writeLen counts only the blocks actually written, so it reaches
                            // fileLen only after the held-back first block.
                            this.updateProgress(fileLen, writeLen += READ_WRITE_BLOCK_SIZE, false);
                        }
                    }

                    address += ERASE_BLOCK_SIZE;
                }

                // With no full 64 KiB block, this loop starts at START_ADDRESS and so also erases
                // the first block.
                for (int i = 0; i < lastReadWriteBlockCount; i++)
                {
                    CancelingEvent.WaitOne();

                    // Last erase
                    cmd.EraseMemory(address, this.convertToEraseMemorySizeType(READ_WRITE_BLOCK_SIZE));

                    byte[] toWriteBuff = new byte[READ_WRITE_BLOCK_SIZE];
                    fileStream.Read(toWriteBuff, 0, READ_WRITE_BLOCK_SIZE);

                    // With no whole 64 KiB block, the first 4kb is skipped here, as it is written last.
                    if (address != START_ADDRESS)
                    {
                        this.writeBlock(address, toWriteBuff, READ_WRITE_BLOCK_SIZE);
                        this.updateProgress(fileLen, writeLen += READ_WRITE_BLOCK_SIZE, false);
                    }
                    address += READ_WRITE_BLOCK_SIZE;
                }

                // Write the first bytes.
                // Update rom: 0x0 ~ 0x1000
                // Total rom:  0xA0000 ~ 0xA1000
                fileStream.Seek(isTotalRom ? START_ADDRESS : 0, SeekOrigin.Begin);
                // For a total ROM the first block comes from file offset START_ADDRESS, and for an
                // update ROM from offset 0. Both go to flash START_ADDRESS, which one of the loops
                // above has already erased.
                byte[] writeFirstBlock = new byte[READ_WRITE_BLOCK_SIZE];
                fileStream.Read(writeFirstBlock, 0, READ_WRITE_BLOCK_SIZE);
                this.writeBlock(START_ADDRESS, writeFirstBlock, READ_WRITE_BLOCK_SIZE);
                this.updateProgress(fileLen, writeLen += READ_WRITE_BLOCK_SIZE, false);
            }
        }

        /// <summary>
        /// Every write passes the pause checkpoint first; length is a ushort, which holds
        /// READ_WRITE_BLOCK_SIZE.
        /// </summary>
        private void writeBlock(uint toWriteFlashPosition, byte[] toWriteBuff, ushort length)
        {
            CancelingEvent.WaitOne();
            cmd.WriteMemory(toWriteFlashPosition, toWriteBuff, length);
        }

        /// <summary>
        /// Reads back each 4 KiB block from START_ADDRESS onward and compares it with the same
        /// stretch of the file, zero-padded tail included. The first mismatch throws, so the run
        /// skips FsMount and goes straight to Fail. Progress here fills 95–100%.
        /// </summary>
        private void verify()
        {
            using (FileStream fileStream = new FileStream(this.BinFileLocation, FileMode.Open, FileAccess.Read))
            {
                long len = (isTotalRom ? (fileStream.Length - START_ADDRESS) : fileStream.Length);
                if (len % READ_WRITE_BLOCK_SIZE != 0)
                {
                    len = (len / READ_WRITE_BLOCK_SIZE + 1) * READ_WRITE_BLOCK_SIZE;
                }
                // len now counts blocks rather than bytes, and is passed to updateProgress as the
                // total.
                len = len / READ_WRITE_BLOCK_SIZE;

                // Seek
                if (isTotalRom)
                {
                    // Skip loader.
                    fileStream.Seek(START_ADDRESS, SeekOrigin.Begin);
                }

                for (int i = 0; i < len; i++)
                {
                    CancelingEvent.WaitOne();

                    uint address = (uint)(START_ADDRESS + (READ_WRITE_BLOCK_SIZE * i));

                    // A returned array of any length other than 4 KiB fails the compare.
                    byte[] readBytes = cmd.ReadMemory(address).Data;

                    byte[] contrastBytes = new byte[READ_WRITE_BLOCK_SIZE];
                    fileStream.Read(contrastBytes, 0, READ_WRITE_BLOCK_SIZE);

                    if (!this.isByteArrayEqual(readBytes, contrastBytes))
                    {
                        throw new USBException("Verify flash memory fail.");
                    }

                    this.updateProgress(len, i + 1, true);
                }
            }
        }

        /// <summary>
        /// Sends an fsopen command line, with its path and mode on separate lines, and then
        /// fsclose. Each is sent as a vendor write followed by a vendor read of the length the
        /// write returned. A failure in the open step reaches Start's Fail path; failures after it
        /// are swallowed, and progress still reaches 100 in finally.
        /// </summary>
        private void unlock()
        {
            string cmdLine = string.Format("fsopen\r\n{0}\r\nwb", @"H:\unlock.bin");
            uint length = cmd.WriteCommand(VENDOR_WRITE, VCMD_FILE_CALL, cmdLine);
            updateProgressForUnlock(40);
            cmd.ReadCommand(VENDOR_READ, VCMD_FILE_CALL_RETURN, length);
            updateProgressForUnlock(50);
            try
            {
                CancelingEvent.WaitOne();
                length = cmd.WriteCommand(VENDOR_WRITE, VCMD_FILE_CALL, "fsclose");
                updateProgressForUnlock(70);
                cmd.ReadCommand(VENDOR_READ, VCMD_FILE_CALL_RETURN, length);
                updateProgressForUnlock(80);
                CancelingEvent.WaitOne();
                cmd.FsPlay(updateCompletePicture);
                updateProgressForUnlock(90);
            }
            catch
            {
            }
            finally
            {
                CancelingEvent.WaitOne();
                updateProgressForUnlock(100);
            }
        }

        /// <summary>
        /// Dumps the whole flash from address 0 into filePath, MEMORY_MAX_SIZE / 4 KiB = 4096
        /// reads, replacing any existing file.
        /// </summary>
        private void readToFile(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite))
            {
                long len = MEMORY_MAX_SIZE / READ_WRITE_BLOCK_SIZE;
                for (int i = 0; i < len; i++)
                {
                    byte[] buff = cmd.ReadMemory((uint)(READ_WRITE_BLOCK_SIZE * i)).Data;
                    fs.Write(buff, 0, buff.Length);
                }
            }
        }

        /// <summary>
        /// Maps write progress into 0–95% and verify progress into 95–100%; for example, verify at
        /// 8 of 16 blocks gives 50 * 0.05 + 95 = 97.5. totalLength is in bytes when writing and in
        /// blocks when verifying.
        /// </summary>
        private void updateProgress(long totalLength, long writedLength, bool isVerify)
        {
            double progressPercentage = writedLength * 100.0d / totalLength;
            if (isVerify)
            {
                progressPercentage = progressPercentage * 0.05 + 95;
            }
            else
            {
                progressPercentage = progressPercentage * 0.95;
            }

            UpdateProgressChangedEventArgs eventArgs = new UpdateProgressChangedEventArgs()
            {
                TotalBytesToWrite = totalLength,
                BytesWrited = writedLength,
                ProgressPercentage = progressPercentage
            };

            if (ProgressChanged != null)
            {
                ProgressChanged.BeginInvoke(eventArgs, null, null);
            }
        }

        /// <summary>
        /// Unlock has no byte counts, so a fixed percentage is sent with both counts set to 1.
        /// </summary>
        private void updateProgressForUnlock(double progressPercentage)
        {
            UpdateProgressChangedEventArgs eventArgs = new UpdateProgressChangedEventArgs()
            {
                TotalBytesToWrite = 1,
                BytesWrited = 1,
                ProgressPercentage = progressPercentage
            };

            if (ProgressChanged != null)
            {
                ProgressChanged.BeginInvoke(eventArgs, null, null);
            }
        }

        /// <summary>
        /// A null array or differing lengths compare as unequal.
        /// </summary>
        private bool isByteArrayEqual(byte[] arr1, byte[] arr2)
        {
            if (arr1 == null || arr2 == null || arr1.Length != arr2.Length)
            {
                return false;
            }

            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only 4 KiB, 32 KiB and 64 KiB have codes for EraseMemory; any other size throws
        /// NotSupportedException.
        /// </summary>
        private uint convertToEraseMemorySizeType(int size)
        {
            switch (size)
            {
                case READ_WRITE_BLOCK_SIZE:
                    return 0x00000008;
                case 0x8000:
                    return 0x00000040;
                case ERASE_BLOCK_SIZE:
                    return 0x00000080;
                default:
                    throw new NotSupportedException("Invalid erase size");
            }
        }
    }
}
