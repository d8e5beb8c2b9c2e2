/*
 * Wraps the native agent's calls for one open device. OpenDevice finds the agent and keeps its
 * pointer and id, and the device calls reach it through GetAgent, which throws when none is held.
 * Each agent return code passes through CheckCode, so a nonzero code surfaces as a USBException
 * carrying it. FsDiskSpace and FileStat join a call name and its argument with CRLF and send them
 * with WriteCommand, which returns the reply's length; they then fetch that many bytes with
 * ReadCommand and decode them. Flash is read in 4 KiB blocks, written by address and length, and
 * erased by a size code.
 */
using System;
using System.Text;

namespace GPUSBMassStorageStdAgentWrapper
{
    /// <summary>
    /// The calls that go to the native agent: opening the device, vendor commands, flash memory.
    /// </summary>
    public partial class USBCommnd
    {
        /// <summary>
        /// Size in bytes of the block ReadMemory always reads: 0x1000 is 4096.
        /// </summary>
        const uint MEMORY_BLOCK_SIZE = 0x1000;

        #region 设备API
        /// <summary>
        /// 打开设备；没有设备时 IsDeviceValid() 仍为 false
        /// </summary>
        public unsafe void OpenDevice()
        {
            sbyte* usbid;
            // Releases any agent already held, so opening again never leaks the old pointer and
            // id; when FindDevice then finds nothing, both fields stay null.
            this.CloseDevice();
            CGPUSBAgent* agent = CGPUSBAgent.FindDevice(out usbid);
            if (agent != null)
            {
                this.m_pDeviceAgent = agent;
                this.m_usbid = usbid;
            }
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        public unsafe void CloseDevice()
        {
            // Release frees the agent and its id together, so it runs only for a held agent;
            // nulling both afterwards makes a second CloseDevice do nothing.
            if (this.m_pDeviceAgent != null)
            {
                CGPUSBAgent.Release(this.m_pDeviceAgent, this.m_usbid);
            }
            this.m_pDeviceAgent = null;
            this.m_usbid = null;
        }

        /// <summary>
        /// 发送信令，返回设备回复的长度
        /// </summary>
        public unsafe uint WriteCommand(uint command, uint subCommand, string text)
        {
            uint length;
            // The text is copied into unmanaged ANSI memory for the agent; the finally frees it
            // even when GetAgent or CheckCode throws.
            System.IntPtr p = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(text);
            try
            {
                CheckCode(this.GetAgent()->VendorWrite(command, subCommand, (sbyte*)p.ToPointer(), out length));
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
            }
            // Callers pass this length straight to ReadCommand, as FsDiskSpace and FileStat do.
            return length;
        }

        /// <summary>
        /// 读取设备回复
        /// </summary>
        public unsafe Buff ReadCommand(uint command, uint subCommand, uint length)
        {
            byte[] data = new byte[length];
            // Pinning keeps the array in place while the native call fills it through p; a length
            // of 0 gives an empty Buff.
            fixed (byte* p = data)
            {
                CheckCode(this.GetAgent()->VendorRead(command, subCommand, p, length));
            }
            return new Buff(data);
        }

        /// <summary>
        /// 读取一块 (4 KiB) Flash
        /// </summary>
        public unsafe Buff ReadMemory(uint address)
        {
            byte[] data = new byte[MEMORY_BLOCK_SIZE];
            fixed (byte* p = data)
            {
                CheckCode(this.GetAgent()->ReadMemory(address, p, MEMORY_BLOCK_SIZE));
            }
            return new Buff(data);
        }

        /// <summary>
        /// 写入 Flash
        /// </summary>
        public unsafe void WriteMemory(uint address, byte[] data, ushort length)
        {
            // The length argument, not data.Length, sets how many bytes go to flash, and as a
            // ushort it is at most 65535.
            fixed (byte* p = data)
            {
                CheckCode(this.GetAgent()->WriteMemory(address, p, length));
            }
        }

        /// <summary>
        /// 擦除 Flash；sizeType: 0x08 = 4 KiB, 0x40 = 32 KiB, 0x80 = 64 KiB
        /// </summary>
        public unsafe void EraseMemory(uint address, uint sizeType)
        {
            CheckCode(this.GetAgent()->EraseMemory(address, sizeType));
        }

        /// <summary>
        /// 读取并清除设备的 sense key
        /// </summary>
        public unsafe int GetLastSenseKey()
        {
            int senseKey;
            // After a call fails with code 4, this tells the cause, e.g. 5 for an illegal request
            // or 2 when the disk is unmounted.
            CheckCode(this.GetAgent()->GetLastSenseKey(out senseKey));
            return senseKey;
        }

        /// <summary>
        /// 磁盘总容量及剩余空间
        /// </summary>
        public void FsDiskSpace(string disk, out ulong totalSize, out ulong remainSize)
        {
            Buff buff = null;
            uint rcode = WriteCommand(0xF388, 0x90, "fsdiskspace\r\n" + disk);
            // The read must follow the write, since rcode is the length of the reply that write
            // produced; fsdiskspace answers with 16 bytes.
            buff = ReadCommand(0xF377, 0x91, rcode);

            // Reply: total, then remaining, each a little-endian 64-bit count of bytes.
            totalSize = BitConverter.ToUInt64(buff.Data, 0);
            remainSize = BitConverter.ToUInt64(buff.Data, 8);
        }

        /// <summary>
        /// 文件或目录的信息
        /// </summary>
        public void FileStat(string path, out uint size, out uint attribute, out uint blocksize, out string ctime)
        {
            Buff buff = null;
            uint rcode = WriteCommand(0xF388, 0x90, "fsstat\r\n" + path);
            buff = ReadCommand(0xF377, 0x91, rcode);

            // Reply: size, attribute and block size, each a little-endian 32-bit value, then the
            // creation time as ASCII text.
            size = BitConverter.ToUInt32(buff.Data, 0);
            attribute = BitConverter.ToUInt32(buff.Data, 4);
            blocksize = BitConverter.ToUInt32(buff.Data, 8);
            // The text runs from offset 12 to the end of the reply, so a 31-byte reply yields 19
            // characters.
            ctime = Encoding.ASCII.GetString(buff.Data, 12, buff.Data.Length - 12);
        }
        #endregion

        unsafe CGPUSBAgent* GetAgent()
        {
            // Throws with DeviceCode 0, so a missing device can be told apart from an agent
            // refusal, which carries a nonzero code such as 4.
            if (!this.IsDeviceValid())
            {
                throw new USBException("The device is not open.");
            }
            return this.m_pDeviceAgent;
        }

        static void CheckCode(int code)
        {
            // Any nonzero agent code becomes a USBException carrying that code; 0 is the only
            // success.
            if (code != 0)
            {
                throw new USBException(string.Format("The device failed with code {0}.", code), code);
            }
        }
    }
}
