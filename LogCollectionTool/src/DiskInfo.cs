/*
 * Writes a plain-text snapshot of storage to outFile as UTF-8: a timestamp line, then a "[Class]"
 * header for each WMI instance of the disk, partition and logical-disk classes, each followed by
 * one "Property:value" line per requested property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;

namespace LogCollectionTool
{
    /// <summary>
    /// Writes the disks, partitions and volumes Windows reports (WMI root\cimv2) into a log file.
    /// </summary>
    public static class DiskInfo
    {
        public static void CollectDiskInfo(string outFile)
        {
            List<string> lines = new List<string>();
            lines.Add("CurrentTime:" + DateTime.Now.ToString("yyyyMMddHHmmss.ffff"));
            AddInstances(lines, "Win32_DiskDrive", "Index", "Model", "InterfaceType", "MediaType", "Partitions", "Size", "Status");
            AddInstances(lines, "Win32_DiskPartition", "DiskIndex", "Index", "Name", "Type", "BootPartition", "StartingOffset", "Size");
            AddInstances(lines, "Win32_LogicalDisk", "DeviceID", "DriveType", "FileSystem", "VolumeName", "Size", "FreeSpace");

            // WriteAllLines does not create folders, so the parent folder is made first; an
            // outFile with no directory part gives an empty name here and CreateDirectory throws.
            Directory.CreateDirectory(Path.GetDirectoryName(outFile));
            File.WriteAllLines(outFile, lines, Encoding.UTF8);
        }

        private static void AddInstances(List<string> lines, string wmiClass, params string[] properties)
        {
            // The query selects only the listed columns, e.g. "SELECT DeviceID,DriveType,... FROM
            // Win32_LogicalDisk"; a class with no instances adds no lines.
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT " + string.Join(",", properties) + " FROM " + wmiClass))
            {
                foreach (ManagementBaseObject instance in searcher.Get())
                {
                    lines.Add("[" + wmiClass + "]");
                    foreach (string property in properties)
                    {
                        // A null property value concatenates as empty, giving "Property:".
                        lines.Add(property + ":" + instance[property]);
                    }
                }
            }
        }
    }
}
