namespace utilities
{
    /// <summary>
    /// WMI namespace and class names shared by drive and encryption queries.
    /// </summary>
    public static class Drive_Utilities
    {
        public const string CIM_NAMESPACE = @"root\cimv2";
        public const string WIN32_LOGICALDISKTOPARTITION = "Win32_LogicalDiskToPartition";
        public const string VOLENC_NAMESPACE = @"root\cimv2\Security\MicrosoftVolumeEncryption";
        public const string CLS_WIN32_ENCVOL = "Win32_EncryptableVolume";
    }
}
