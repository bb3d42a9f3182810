/*
 * Wraps one MSFT_Partition object from the Windows Storage WMI namespace and acts on it and on the
 * volume it holds. PartitionIndex, Size and DriveLetter unbox fields of the stored instance. Label
 * and Format find the volume anew on each call through the partition-to-volume association.
 * Delete, Format and AssignLetter invoke WMI methods through StorageWmi.Invoke and turn a
 * ReturnValue of 0 into true. Exceptions in these three methods are logged and become false, but
 * the property getters do not catch.
 */
using System;
using System.Management;
using LogWrapper;

namespace diskmgmt
{
    /// <summary>
    /// One partition (an MSFT_Partition instance) and the operations on it and its volume.
    /// </summary>
    public class Partition
    {
        /// <summary>
        /// The properties read this stored instance and nothing here refreshes it, so they give the
        /// values it was fetched with.
        /// </summary>
        private readonly ManagementObject _partition;

        public Partition(ManagementObject msftPartition)
        {
            _partition = msftPartition;
        }

        public uint PartitionIndex
        {
            // PartitionNumber is a WMI uint32, so it unboxes only as uint.
            get { return (uint)_partition["PartitionNumber"]; }
        }

        public long Size
        {
            // A boxed WMI uint64 must be unboxed as ulong before it is converted; a direct (long)
            // unbox would throw InvalidCastException. In the default unchecked context a size
            // above long.MaxValue would wrap to a negative value.
            get { return (long)(ulong)_partition["Size"]; }
        }

        /// <summary>
        /// The drive letter, or '\0' when none is assigned.
        /// </summary>
        public char DriveLetter
        {
            get { return (char)_partition["DriveLetter"]; }
        }

        /// <summary>
        /// The file system label of the partition's volume, or null when it has none.
        /// </summary>
        public string Label
        {
            get
            {
                // Each read costs a new association query, because GetVolume is called every time.
                ManagementObject volume = GetVolume();
                return volume == null ? null : (string)volume["FileSystemLabel"];
            }
        }

        private ManagementObject GetVolume()
        {
            // Follows the MSFT_PartitionToVolume association to MSFT_Volume and returns the first
            // volume found. If there are several, the rest are ignored. If there are none, the
            // loop never runs and null is returned.
            foreach (ManagementObject volume in _partition.GetRelated("MSFT_Volume", "MSFT_PartitionToVolume", null, null, null, null, false, null))
            {
                return volume;
            }
            return null;
        }

        public bool Delete()
        {
            try
            {
                ManagementBaseObject outParams;
                // DeleteObject takes no in-parameters, so null is passed.
                uint ret = StorageWmi.Invoke(_partition, "DeleteObject", null, out outParams);
                Logger.InfoIf(ret == 0, "MSFT_Partition.DeleteObject returned " + ret);
                // Only ReturnValue 0 counts as success. StorageWmi.Invoke also yields 0 when the
                // call returns no out-parameters.
                return ret == 0;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to delete partition " + PartitionIndex, ex);
                return false;
            }
        }

        /// <summary>
        /// Formats the partition's volume with the file system and label; quick skips the full scan.
        /// </summary>
        public bool Format(FileSystem fileSystem, string label, bool quick)
        {
            try
            {
                ManagementObject volume = GetVolume();
                if (volume == null)
                {
                    Logger.Error("No volume on partition " + PartitionIndex + " to format.");
                    return false;
                }
                // Parameters that are not set below keep the defaults of the in-parameter object.
                ManagementBaseObject inParams = volume.GetMethodParameters("Format");
                // The enum name is sent as the file system string, e.g. FileSystem.NTFS gives
                // "NTFS".
                inParams["FileSystem"] = fileSystem.ToString();
                inParams["FileSystemLabel"] = label;
                // Full is the inverse of quick: quick = true sends Full = false.
                inParams["Full"] = !quick;
                // Force asks Format to go ahead even when the volume is in use.
                inParams["Force"] = true;
                ManagementBaseObject outParams;
                uint ret = StorageWmi.Invoke(volume, "Format", inParams, out outParams);
                Logger.InfoIf(ret == 0, "MSFT_Volume.Format returned " + ret);
                return ret == 0;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to format partition " + PartitionIndex, ex);
                return false;
            }
        }

        /// <summary>
        /// Assigns the drive letter ("E") to the partition.
        /// </summary>
        public bool AssignLetter(string letter)
        {
            try
            {
                ManagementBaseObject inParams = _partition.GetMethodParameters("AddAccessPath");
                // The letter is used as given, so "E" gives "E:\", while "E:" would give "E::\".
                inParams["AccessPath"] = letter + @":\";
                ManagementBaseObject outParams;
                uint ret = StorageWmi.Invoke(_partition, "AddAccessPath", inParams, out outParams);
                Logger.InfoIf(ret == 0, "MSFT_Partition.AddAccessPath returned " + ret);
                return ret == 0;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to assign letter " + letter + " to partition " + PartitionIndex, ex);
                return false;
            }
        }
    }
}
