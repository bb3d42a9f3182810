using System;
using System.Management;
using TorritixExcaliburShare;
using LogWrapper;

namespace OSRIUtils
{
    public static class OSRIPartitionWrapper
    {
        /// <summary>
        /// Whether a volume labelled with the partition type's name exists; false when it cannot be told.
        /// </summary>
        public static bool HasPartition(TorritixExcaliburShareWinRE.PartitionType type)
        {
            try
            {
                // The label matched is the enum member's name as ToString gives it.
                ManagementScope scope = new ManagementScope(OSRIPartitionCollection.STORAGE_NAMESPACE);
                scope.Connect();
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                    new ObjectQuery("SELECT FileSystemLabel FROM MSFT_Volume WHERE FileSystemLabel = '" + type + "'")))
                {
                    return searcher.Get().Count > 0;
                }
            }
            catch (Exception ex)
            {
                // Any WMI failure, including a failed Connect, is logged and reported as no
                // partition.
                Logger.Error("Failed to look for the " + type + " partition", ex);
                return false;
            }
        }
    }
}
