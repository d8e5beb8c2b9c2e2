namespace GPUSBMassStorageStdAgentWrapper
{
    /// <summary>
    /// The bytes of one reply read from the device.
    /// </summary>
    public class Buff
    {
        public Buff(byte[] data)
        {
            this.Data = data;
        }

        public byte[] Data { get; private set; }
    }
}
