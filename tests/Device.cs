using System;
using System.IO;
using Xunit;

// The stand-in's device is one shared state: tests take it one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Attaches a new, empty device folder for one test through GPUSB_DEVICE.
    /// </summary>
    public class Device : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "gpusb-" + Guid.NewGuid().ToString("N"));

        public Device()
        {
            Directory.CreateDirectory(this.Folder);
            Environment.SetEnvironmentVariable("GPUSB_DEVICE", this.Folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GPUSB_DEVICE", null);
            Directory.Delete(this.Folder, true);
        }
    }
}
