namespace SOSCore
{
    /// <summary>
    /// Where the running SOS was booted from: a USB key, the support (DS) partition, or a RAM disk.
    /// </summary>
    public enum SOSBootMode
    {
        USBBoot,
        DSBoot,
        MemoryBoot
    }
}
