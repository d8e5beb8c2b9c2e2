// Stand-in for the vendor's native USB agent (CGPUSBAgent and Module1.ff) and for the device behind
// it; neither can be had here. It is compiled into the wrapper's assembly, as the native agent is
// linked into the real wrapper, and has only the calls that the wrapper makes.
// A device is attached when the environment variable GPUSB_DEVICE names an existing folder: that
// folder is the device's disk, and another folder is another device. Its 16 MiB of flash is held in
// memory. Every call returns 0, or 4 when the device refuses it, leaving a sense key (5: illegal
// request, 2: unmounted) for GetLastSenseKey.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

public unsafe struct CGPUSBAgent
{
    const int CODE_OK = 0;
    const int CODE_CHECK_CONDITION = 4;
    const int SENSE_NOT_READY = 2;
    const int SENSE_ILLEGAL_REQUEST = 5;

    const uint FLASH_SIZE = 0x1000000;
    const ulong DISK_CAPACITY = 0x4000000;
    const uint DISK_BLOCK_SIZE = 512;

    static byte[] flash;
    static string disk;
    static bool isMounted;
    static int senseKey;
    static byte[] reply = new byte[0];
    static FileStream openFile;

    /// <summary>
    /// Returns the attached device with its id, or null when none is attached.
    /// </summary>
    public static CGPUSBAgent* FindDevice(out sbyte* usbid)
    {
        usbid = null;
        string folder = Environment.GetEnvironmentVariable("GPUSB_DEVICE");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            return null;
        }
        if (folder != disk)
        {
            // Another device: its flash erased, its disk mounted.
            disk = folder;
            flash = Enumerable.Repeat((byte)0xFF, (int)FLASH_SIZE).ToArray();
            isMounted = true;
            senseKey = 0;
        }
        usbid = (sbyte*)Marshal.StringToHGlobalAnsi(Path.GetFullPath(folder));
        return (CGPUSBAgent*)Marshal.AllocHGlobal(sizeof(CGPUSBAgent));
    }

    public static void Release(CGPUSBAgent* agent, sbyte* usbid)
    {
        Marshal.FreeHGlobal((IntPtr)agent);
        Marshal.FreeHGlobal((IntPtr)usbid);
    }

    /// <summary>
    /// A file call: its name and arguments separated by CRLF. The reply waits for VendorRead.
    /// </summary>
    public int VendorWrite(uint command, uint subCommand, sbyte* text, out uint replyLength)
    {
        replyLength = 0;
        string[] args = new string(text).Split(new[] { "\r\n" }, StringSplitOptions.None);
        if (command != 0xF388 || subCommand != 0x90)
        {
            return Refuse(SENSE_ILLEGAL_REQUEST);
        }
        if (!isMounted && args[0] != "fsmount")
        {
            return Refuse(SENSE_NOT_READY);
        }
        try
        {
            reply = FileCall(args);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
        {
            return Refuse(SENSE_ILLEGAL_REQUEST);
        }
        replyLength = (uint)reply.Length;
        return CODE_OK;
    }

    public int VendorRead(uint command, uint subCommand, byte* buffer, uint length)
    {
        if ((command != 0xF377 && command != 0xF37F) || subCommand != 0x91 || length > reply.Length)
        {
            return Refuse(SENSE_ILLEGAL_REQUEST);
        }
        for (int i = 0; i < length; i++)
        {
            buffer[i] = reply[i];
        }
        return CODE_OK;
    }

    public int ReadMemory(uint address, byte* buffer, uint length)
    {
        if (!IsInFlash(address, length))
        {
            return Refuse(SENSE_ILLEGAL_REQUEST);
        }
        for (uint i = 0; i < length; i++)
        {
            buffer[i] = flash[address + i];
        }
        return CODE_OK;
    }

    public int WriteMemory(uint address, byte* data, uint length)
    {
        if (!IsInFlash(address, length))
        {
            return Refuse(SENSE_ILLEGAL_REQUEST);
        }
        for (uint i = 0; i < length; i++)
        {
            flash[address + i] = data[i];
        }
        return CODE_OK;
    }

    public int EraseMemory(uint address, uint sizeType)
    {
        uint length = sizeType == 0x08 ? 0x1000u : sizeType == 0x40 ? 0x8000u : sizeType == 0x80 ? 0x10000u : 0;
        if (length == 0 || !IsInFlash(address, length))
        {
            return Refuse(SENSE_ILLEGAL_REQUEST);
        }
        for (uint i = 0; i < length; i++)
        {
            flash[address + i] = 0xFF;
        }
        return CODE_OK;
    }

    public int GetLastSenseKey(out int key)
    {
        key = senseKey;
        senseKey = 0;
        return CODE_OK;
    }

    static bool IsInFlash(uint address, uint length)
    {
        return (ulong)address + length <= FLASH_SIZE;
    }

    static int Refuse(int key)
    {
        senseKey = key;
        return CODE_CHECK_CONDITION;
    }

    /// <summary>
    /// Maps a device path such as H:\unlock.bin or \music\*.mp3 into the disk's folder.
    /// </summary>
    static string MapPath(string devicePath)
    {
        if (devicePath.Length > 1 && devicePath[1] == ':')
        {
            devicePath = devicePath.Substring(2);
        }
        return Path.Combine(new[] { disk }.Concat(devicePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());
    }

    static byte[] FileCall(string[] args)
    {
        string path = args.Length > 1 ? MapPath(args[1]) : disk;
        switch (args[0])
        {
            case "fsfindfiles":
                string pattern = "*";
                if (Path.GetFileName(path).IndexOfAny(new[] { '*', '?' }) >= 0)
                {
                    pattern = Path.GetFileName(path);
                    path = Path.GetDirectoryName(path);
                }
                string names = string.Concat(Directory.GetFileSystemEntries(path, pattern).Select(entry => Path.GetFileName(entry) + "\r\n"));
                return Encoding.ASCII.GetBytes(names + "\0");
            case "fsmkdir":
                if (Directory.Exists(path) || File.Exists(path))
                {
                    throw new IOException(path + " exists.");
                }
                Directory.CreateDirectory(path);
                break;
            case "fsrmdir":
                Directory.Delete(path, false);
                break;
            case "fsunlink":
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException(path);
                }
                File.Delete(path);
                break;
            case "fsplay":
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException(path);
                }
                Console.Error.WriteLine("The device shows " + path);
                break;
            case "fsformat":
                foreach (string folder in Directory.GetDirectories(disk))
                {
                    Directory.Delete(folder, true);
                }
                foreach (string file in Directory.GetFiles(disk))
                {
                    File.Delete(file);
                }
                break;
            case "fsunmount":
                isMounted = false;
                break;
            case "fsmount":
                isMounted = true;
                break;
            case "fsopen":
                openFile = new FileStream(path, args[2].StartsWith("w") ? FileMode.Create : FileMode.Open);
                break;
            case "fsclose":
                if (openFile == null)
                {
                    throw new IOException("No file is open.");
                }
                openFile.Dispose();
                openFile = null;
                break;
            case "fsdiskspace":
                ulong used = (ulong)Directory.GetFiles(disk, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
                return BitConverter.GetBytes(DISK_CAPACITY).Concat(BitConverter.GetBytes(DISK_CAPACITY - Math.Min(used, DISK_CAPACITY))).ToArray();
            case "fsstat":
                FileSystemInfo info = Directory.Exists(path) ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
                if (!info.Exists)
                {
                    throw new FileNotFoundException(path);
                }
                uint size = info is FileInfo ? (uint)((FileInfo)info).Length : 0;
                uint attribute = info is DirectoryInfo ? 0x10u : 0;
                return BitConverter.GetBytes(size).Concat(BitConverter.GetBytes(attribute)).Concat(BitConverter.GetBytes(DISK_BLOCK_SIZE))
                    .Concat(Encoding.ASCII.GetBytes(info.CreationTime.ToString("yyyy-MM-dd HH:mm:ss"))).ToArray();
            default:
                throw new IOException("Unknown file call " + args[0]);
        }
        return new byte[0];
    }
}

public static unsafe class Module1
{
    /// <summary>
    /// Writes the bin file into flash from address 0; nonzero when it can't be read or doesn't fit.
    /// </summary>
    public static int ff(CGPUSBAgent* agent, sbyte* binFilePath)
    {
        byte[] bin;
        try
        {
            bin = File.ReadAllBytes(new string(binFilePath));
        }
        catch (Exception)
        {
            return 1;
        }
        if (agent == null)
        {
            return 1;
        }
        // WriteMemory refuses a bin that is larger than the flash.
        fixed (byte* p = bin)
        {
            return agent->WriteMemory(0, p, (uint)bin.Length);
        }
    }
}
