/*
 * Wraps a native USB device agent and drives a device-side file system by sending text commands.
 * Each file-system method builds a command word, a CRLF and an argument, sends it through
 * WriteCommand with one fixed pair of codes, then passes the returned code to ReadCommand with a
 * second fixed pair to collect the reply. Mount and unmount only send. IsDiskFull and IsFolder
 * build yes-or-no answers from FsDiskSpace and FileStat. Disposing releases the device through
 * CloseDevice.
 */
using System;
using System.Text;

namespace GPUSBMassStorageStdAgentWrapper
{
    public partial class USBCommnd : IDisposable
    {
        /// <summary>
        /// Native agent pointer, passed straight to the flash routine and checked by IsDeviceValid.
        /// </summary>
        unsafe CGPUSBAgent* m_pDeviceAgent;
        unsafe sbyte* m_usbid;

        unsafe sbyte* m_sDest = null;

        public unsafe USBCommnd()
        {
            this.m_pDeviceAgent = null;
        }

        #region 方法API
        void ReleaseDevice()
        {
            CloseDevice();
        }
        public unsafe bool IsDeviceValid()
        {
            // A device counts as usable only when both the agent pointer and the id pointer are
            // set.
            return m_pDeviceAgent != null && m_usbid != null;
        }

        /// <summary>
        /// 获取指定路径及指定文件筛选符下面的所有文件及子目录名称（非路径）
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        public string[] OpenFolder(string folder)
        {
            Buff buff = null;

            string pack;
            int length, i;

            string[] strPosts = null;

            //发送信令
            uint rcode = this.WriteCommand(0xF388, 0x90, "fsfindfiles\r\n" + folder);

            //将从模拟文件系统读取必要的数据
            buff = ReadCommand(0xF377, 0x91, rcode);

            // The reply buffer may carry trailing zero bytes, so the text is cut at the first
            // zero. If there is no zero, the whole buffer is used.
            length = buff.Data.Length;
            for (i = 0; i < length; i++)
            {
                if (buff.Data[i] == 0)
                {
                    length = i;
                    break;
                }
            }

            pack = Encoding.ASCII.GetString(buff.Data, 0, length);

            strPosts = new string[1] { "\r\n" };

            // Names are separated by CRLF, and empty entries are dropped. For example,
            // "a.txt\r\nsub\r\n\0\0" gives ["a.txt", "sub"].
            return pack.Split(strPosts, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// 创建文件夹
        /// </summary>
        /// <param name="folder"></param>
        public void CreateFolder(string folder)
        {
            uint rcode = this.WriteCommand(0xF388, 0x90, "fsmkdir\r\n" + folder);
            // The reply is read and discarded. This keeps the request and reply sequence in step
            // before the next command.
            ReadCommand(0xF377, 0x91, rcode);
        }

        /// <summary>
        /// 移除文件夹
        /// </summary>
        /// <param name="folder"></param>
        public void RemoveFolder(string folder)
        {
            uint rcode = WriteCommand(0xF388, 0x90, "fsrmdir\r\n" + folder);
            ReadCommand(0xF377, 0x91, rcode);
        }

        /// <summary>
        /// 移除/删除文件
        /// </summary>
        /// <param name="file"></param>
        public void RemoveFile(string file)
        {
            uint rcode = WriteCommand(0xF388, 0x90, "fsunlink\r\n" + file);
            ReadCommand(0xF377, 0x91, rcode);
        }

        /// <summary>
        /// 播放文件
        /// </summary>
        /// <param name="filePath"></param>
        public void FsPlay(string filePath)
        {
            uint rcode = WriteCommand(0xF388, 0x90, "fsplay\r\n" + filePath);
            ReadCommand(0xF377, 0x91, rcode);
        }

        /// <summary>
        /// 格式化磁盘
        /// </summary>
        /// <param name="disk"></param>
        public void FsFormat(string disk)
        {
            uint rcode = WriteCommand(0xF388, 0x90, "fsformat\r\n" + disk);
            ReadCommand(0xF377, 0x91, rcode);
        }

        /// <summary>
        /// 卸载文件系统
        /// </summary>
        public void FsUnmount()
        {
            // Only the command is sent. No argument or reply follows.
            WriteCommand(0xF388, 0x90, "fsunmount");
        }

        /// <summary>
        /// 挂载文件系统
        /// </summary>
        public void FsMount()
        {
            WriteCommand(0xF388, 0x90, "fsmount");
        }

        /// <summary>
        /// 判断磁盘剩余空间是否小于某数值
        /// </summary>
        /// <param name="disk"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public bool IsDiskFull(string disk, int size)
        {
            ulong remainSize, totalSize;
            this.FsDiskSpace(disk, out totalSize, out remainSize);
            // A margin of 10 is added to the requested size. For example, with 100 remaining and
            // size 95, the limit is 105, so the result is true.
            return remainSize < (ulong)(size + 10);
        }


        /// <summary>
        /// 判断指定文件或目录是否是文件夹
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool IsFolder(string path)
        {
            uint size, blocksize, attribute;
            string ctime = null;
            this.FileStat(path, out size, out attribute, out blocksize, out ctime);

            // Tests the bit with value 0x10. For example, attribute 0x30 gives 0x10, so the result
            // is true, while 0x20 gives false.
            return (attribute & 0x010) > 0;
        }

        /// <summary>
        /// 烧写Flash 操作函数
        /// </summary>
        /// <param name="binFilePath"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public unsafe int WriteFlash(string binFilePath, Action<string> callback)
        {
            // The path is copied to unmanaged ANSI memory for the native call. The finally block
            // frees it whether ff returns or throws.
            System.IntPtr p = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(binFilePath);
            try
            {
                // The native routine's integer result is returned unchanged.
                return Module1.ff(this.m_pDeviceAgent, (sbyte*)p.ToPointer());
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
            }
        }

        #endregion

        #region IDisposable 成员
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Device release happens only on an explicit Dispose, not when disposing is false.
                this.ReleaseDevice();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            // The object is already cleaned up, so finalization is skipped.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
