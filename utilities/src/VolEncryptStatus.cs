namespace utilities
{
    /// <summary>
    /// Win32_EncryptableVolume ProtectionStatus, plus Error when it could not be read.
    /// </summary>
    public enum VolEncryptStatus
    {
        Error = -1,
        Unprotected = 0,
        Protected = 1,
        Unknown = 2
    }
}
