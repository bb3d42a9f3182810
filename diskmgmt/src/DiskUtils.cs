using System;
using System.Management;
using LogWrapper;

namespace diskmgmt
{
    /// <summary>
    /// Disk queries over MSFT_Disk.
    /// </summary>
    public static class DiskUtils
    {
        /// <summary>
        /// The size of the disk in bytes, or 0 when it cannot be read.
        /// </summary>
        public static ulong GetDiskTotalSizeInBytes(uint diskNumber)
        {
            try
            {
                ManagementObject disk = StorageWmi.QueryFirst("SELECT Size FROM MSFT_Disk WHERE Number = " + diskNumber);
                if (disk == null)
                {
                    Logger.Error("Disk " + diskNumber + " not found.");
                    return 0;
                }
                return (ulong)disk["Size"];
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get the size of disk " + diskNumber, ex);
                return 0;
            }
        }
    }
}
