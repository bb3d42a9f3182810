namespace diskmgmt
{
    /// <summary>
    /// File systems a volume is formatted with; the names are those MSFT_Volume.Format takes.
    /// </summary>
    public enum FileSystem
    {
        NTFS
    }
}
