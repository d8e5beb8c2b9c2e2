using System;

namespace GPUSBMassStorageStdAgentWrapper
{
    /// <summary>
    /// A failure of the device or of a call on it. DeviceCode is the agent's code for it, or 0
    /// when the agent reported none.
    /// </summary>
    public class USBException : Exception
    {
        public USBException(string message)
            : this(message, 0)
        {
        }

        public USBException(string message, int deviceCode)
            : base(message)
        {
            this.DeviceCode = deviceCode;
        }

        public int DeviceCode { get; private set; }
    }
}
