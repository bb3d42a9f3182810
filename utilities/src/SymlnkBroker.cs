/*
 * Looks up partitions through the Windows Storage WMI provider and keeps the volumes that pass a
 * GPT type, label and file filter. Each MSFT_Partition of the matching type is followed to its
 * related MSFT_Volume objects, and the Path of each volume that passes is what the caller gets
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace utilities
{
    public class SymlnkBroker
    {
        /// <summary>
        /// Volume names ("\\?\Volume{guid}\") of the GPT partitions of type partitionTypeGuid whose
        /// file system label is label (any when null) and that hold every path of critPaths (none
        /// checked when null).
        /// </summary>
        public static IList<string> FindPartitions(string partitionTypeGuid, string[] critPaths, string label)
        {
            List<string> result = new List<string>();
            ManagementScope scope = new ManagementScope(@"root\Microsoft\Windows\Storage");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_Partition")))
            {
                foreach (ManagementObject partition in searcher.Get())
                {
                    // The type compare ignores case, so the braced GUID need only match up to
                    // case; a partition with a null GptType never equals a non-null
                    // partitionTypeGuid and is skipped.
                    if (!string.Equals((string)partition["GptType"], partitionTypeGuid, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    foreach (ManagementObject volume in partition.GetRelated("MSFT_Volume"))
                    {
                        string volumeName = (string)volume["Path"];
                        // A volume with no label fails whenever a label is asked for.
                        if (label != null && !string.Equals((string)volume["FileSystemLabel"], label, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // A path counts when it exists as either a file or a folder under the
                        // volume root; an empty critPaths passes every volume.
                        if (critPaths != null && !Array.TrueForAll(critPaths,
                            p => File.Exists(Path.Combine(volumeName, p)) || Directory.Exists(Path.Combine(volumeName, p))))
                        {
                            LogWrapper.Logger.Info("FindPartitions: " + volumeName + " lacks the critical paths");
                            continue;
                        }
                        result.Add(volumeName);
                    }
                }
            }
            // Empty, not null, when no volume matches.
            return result;
        }
    }
}
