using System.Collections.Generic;
using System.Management;

namespace utilities
{
    /// <summary>
    /// A Win32_DiskPartition and the disk drives it lies on.
    /// </summary>
    public class Partition
    {
        public List<Drive> Drives { get; private set; }

        public Partition(ManagementObject diskPartition)
        {
            Drives = new List<Drive>();
            foreach (ManagementObject diskDrive in diskPartition.GetRelated("Win32_DiskDrive"))
            {
                Drives.Add(new Drive(diskDrive));
            }
        }
    }
}
