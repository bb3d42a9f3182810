/*
 * Static helpers for the disk layout. One maps an NT device path back to a drive letter by asking
 * QueryDosDevice about each letter. One shrinks a partition by resizing it to its size minus the
 * shrink. One creates a recovery partition with the GPT or MBR recovery type, whichever the disk's
 * style calls for, and wraps it as a Partition. One picks a free drive letter. The WMI and device
 * helpers log any exception and return false or null, while GetNextAvailableDriveLetter has no
 * catch.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;
using LogWrapper;
using NativeWrapper;

namespace diskmgmt
{
    /// <summary>
    /// Partition operations over MSFT_Disk/MSFT_Partition, and drive letter look-ups.
    /// </summary>
    public static class PartitionUtils
    {
        /// <summary>
        /// Sent as GptType when the disk is GPT.
        /// </summary>
        private const string RECOVERY_GPT_TYPE = "{de94bba4-06d1-4d40-a16a-bfd50179d6ac}";
        /// <summary>
        /// Sent as MbrType when the disk is not GPT.
        /// </summary>
        private const ushort RECOVERY_MBR_TYPE = 0x27;
        /// <summary>
        /// MSFT_Disk.PartitionStyle values: 1 is MBR and 2 is GPT. Any value other than 2, such as
        /// MBR or raw, takes the MBR branch.
        /// </summary>
        private const ushort PARTITION_STYLE_GPT = 2;

        /// <summary>
        /// The root ("X:\") of the drive whose letter maps to the NT device path, or null.
        /// </summary>
        public static string GetDrivePath(string ntDevicePath)
        {
            try
            {
                // QueryDosDevice writes its target into this buffer, up to Capacity characters. It
                // returns 0 when the letter has no mapping or the call fails.
                StringBuilder target = new StringBuilder(1024);
                for (char letter = 'A'; letter <= 'Z'; letter++)
                {
                    // The comparison ignores case, and the letters are tried A to Z, so the first
                    // match wins. For example, if D: maps to "\Device\HarddiskVolume3" and
                    // ntDevicePath is that same path in any case, the result is "D:\".
                    if (WinAPI.QueryDosDevice(letter + ":", target, target.Capacity) != 0
                        && String.Equals(target.ToString(), ntDevicePath, StringComparison.OrdinalIgnoreCase))
                    {
                        return letter + @":\";
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to look up the drive of " + ntDevicePath, ex);
            }
            // Reached when no letter matched or an exception was logged.
            return null;
        }

        /// <summary>
        /// Makes the partition smaller by shrinkSize bytes.
        /// </summary>
        public static bool ShrinkPartition(int diskNumber, uint partitionIndex, ulong shrinkSize)
        {
            try
            {
                ManagementObject partition = StorageWmi.QueryFirst(string.Format(
                    "SELECT * FROM MSFT_Partition WHERE DiskNumber = {0} AND PartitionNumber = {1}", diskNumber, partitionIndex));
                if (partition == null)
                {
                    Logger.Error(string.Format("Partition {0} not found on disk {1}.", partitionIndex, diskNumber));
                    return false;
                }
                // Size is a WMI uint64 and unboxes as ulong.
                ulong size = (ulong)partition["Size"];
                // This rejects shrinks that would leave zero bytes or wrap the unsigned
                // subtraction below. Size 1000 with shrink 1000 is refused; size 1000 with shrink
                // 300 resizes to 700.
                if (shrinkSize >= size)
                {
                    Logger.Error(string.Format("Cannot shrink partition {0} of {1} bytes by {2} bytes.", partitionIndex, size, shrinkSize));
                    return false;
                }
                ManagementBaseObject inParams = partition.GetMethodParameters("Resize");
                // Resize takes the new total size, not the amount to remove.
                inParams["Size"] = size - shrinkSize;
                ManagementBaseObject outParams;
                uint ret = StorageWmi.Invoke(partition, "Resize", inParams, out outParams);
                Logger.InfoIf(ret == 0, "MSFT_Partition.Resize returned " + ret);
                return ret == 0;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to shrink partition " + partitionIndex, ex);
                return false;
            }
        }

        /// <summary>
        /// Creates a recovery partition of size bytes on the disk, at offset (0: the first free extent
        /// large enough). isHidden hides it on an MBR disk; on GPT the recovery type already does.
        /// Returns null on failure.
        /// </summary>
        public static Partition CreateRecoveryPartition(uint diskNumber, ulong size, bool isHidden, ulong offset)
        {
            try
            {
                ManagementObject disk = StorageWmi.QueryFirst("SELECT * FROM MSFT_Disk WHERE Number = " + diskNumber);
                if (disk == null)
                {
                    Logger.Error("Disk " + diskNumber + " not found.");
                    return null;
                }
                ManagementBaseObject inParams = disk.GetMethodParameters("CreatePartition");
                inParams["Size"] = size;
                // When offset is 0, Offset stays unset and the placement is left to
                // CreatePartition.
                if (offset > 0)
                {
                    inParams["Offset"] = offset;
                }
                // PartitionStyle is a uint16 and unboxes as ushort.
                if ((ushort)disk["PartitionStyle"] == PARTITION_STYLE_GPT)
                {
                    inParams["GptType"] = RECOVERY_GPT_TYPE;
                }
                else
                {
                    inParams["MbrType"] = RECOVERY_MBR_TYPE;
                    // IsHidden is only sent on this MBR branch, so isHidden has no effect on a GPT
                    // disk.
                    inParams["IsHidden"] = isHidden;
                }
                ManagementBaseObject outParams;
                uint ret = StorageWmi.Invoke(disk, "CreatePartition", inParams, out outParams);
                if (ret != 0)
                {
                    Logger.Error("MSFT_Disk.CreatePartition returned " + ret);
                    return null;
                }
                // The embedded CreatedPartition is only a ManagementBaseObject. Partition needs a
                // ManagementObject to call GetRelated and InvokeMethod, so its disk and partition
                // numbers are used to query a live instance.
                ManagementBaseObject created = (ManagementBaseObject)outParams["CreatedPartition"];
                ManagementObject partition = StorageWmi.QueryFirst(string.Format(
                    "SELECT * FROM MSFT_Partition WHERE DiskNumber = {0} AND PartitionNumber = {1}", created["DiskNumber"], created["PartitionNumber"]));
                // If the new partition cannot be found again, null is returned even though it was
                // created.
                return partition == null ? null : new Partition(partition);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to create the recovery partition on disk " + diskNumber, ex);
                return null;
            }
        }

        /// <summary>
        /// The first drive letter from D that no drive uses ("E"), or null when all are taken.
        /// </summary>
        public static string GetNextAvailableDriveLetter()
        {
            // GetLogicalDrives gives roots such as "C:\", and this keeps only their upper-cased
            // first letters.
            string[] used = Environment.GetLogicalDrives().Select(d => d.Substring(0, 1).ToUpperInvariant()).ToArray();
            // The search starts at D, so A to C are never offered. With C and D in use, the result
            // is "E", the form Partition.AssignLetter takes.
            for (char letter = 'D'; letter <= 'Z'; letter++)
            {
                if (!used.Contains(letter.ToString()))
                {
                    return letter.ToString();
                }
            }
            // Reached when every letter from D to Z is in use.
            return null;
        }
    }
}
