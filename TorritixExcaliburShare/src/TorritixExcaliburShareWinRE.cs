namespace TorritixExcaliburShare
{
    /// <summary>
    /// Names of the WinRE side of the recovery layout.
    /// </summary>
    public static class TorritixExcaliburShareWinRE
    {
        /// <summary>
        /// Partitions by their volume label.
        /// </summary>
        public enum PartitionType { WINRETOOLS }
    }
}
