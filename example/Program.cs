using GPUSBMassStorageStdAgentWrapper;
using System;

/// <summary>
/// Lists a folder of the device's disk, marking the subfolders, and tells whether the disk is full.
/// Usage: ListFolder.exe \folder
/// </summary>
class Program
{
    static void Main(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : "\\";
        using (USBCommnd cmd = new USBCommnd())
        {
            cmd.OpenDevice();
            foreach (string name in cmd.OpenFolder(folder))
            {
                string path = folder.TrimEnd('\\') + "\\" + name;
                Console.WriteLine((cmd.IsFolder(path) ? "[folder] " : "         ") + name);
            }
            Console.WriteLine("Disk full: " + cmd.IsDiskFull("H:", 0));
        }
    }
}
