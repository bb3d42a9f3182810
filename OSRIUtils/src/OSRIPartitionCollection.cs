/*
 * Queries the Windows Storage WMI namespace for the MSFT_Partition objects of one disk number and
 * indexes them by volume label, so callers can test for and fetch a partition by name. The
 * snapshot is taken once in the constructor and is not refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace OSRIUtils
{
    /// <summary>
    /// The partitions of one disk, keyed by their volume label ("OS", "WINRETOOLS"). Partitions
    /// without a label are left out; of two with the same label the first counts.
    /// </summary>
    public class OSRIPartitionCollection
    {
        internal const string STORAGE_NAMESPACE = @"root\Microsoft\Windows\Storage";
        /// <summary>
        /// Ordinal ignore-case keys let a lookup of "OS" also match a label written "os".
        /// </summary>
        private readonly Dictionary<string, diskmgmt.Partition> _partitions = new Dictionary<string, diskmgmt.Partition>(StringComparer.OrdinalIgnoreCase);

        public OSRIPartitionCollection(uint diskNumber)
        {
            ManagementScope scope = new ManagementScope(STORAGE_NAMESPACE);
            scope.Connect();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT * FROM MSFT_Partition WHERE DiskNumber = " + diskNumber)))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    diskmgmt.Partition partition = new diskmgmt.Partition(obj);
                    string label = partition.Label;
                    if (!String.IsNullOrEmpty(label) && !_partitions.ContainsKey(label))
                    {
                        _partitions.Add(label, partition);
                    }
                }
            }
        }

        public bool ContainsPartition(string label)
        {
            return _partitions.ContainsKey(label);
        }

        /// <summary>
        /// An absent label throws KeyNotFoundException, so callers check ContainsPartition first.
        /// </summary>
        public diskmgmt.Partition this[string label]
        {
            get { return _partitions[label]; }
        }
    }
}
