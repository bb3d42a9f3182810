using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using NativeWrapper;

namespace utilities
{
    public class PartitionHelper
    {
        public enum CompID
        {
            /// <summary>The TorritixSupport partition: the SOS apps and sources\sos.wim.</summary>
            SOS,
            /// <summary>The EFI system partition.</summary>
            ESP,
            /// <summary>The WinRE tools partition: Recovery\WindowsRE\winre.wim.</summary>
            WINRE,
            /// <summary>The factory image partition (label "Image"): the OS image WIMs.</summary>
            Image
        }

        private const string WINRE_LABEL = "WINRETOOLS";

        /// <summary>
        /// Mounts the partition of id on the folder mountPoint (created if absent). False when the
        /// partition is not found exactly once or the mount fails.
        /// </summary>
        public static bool TryMountPartition(CompID id, string mountPoint)
        {
            try
            {
                switch (id)
                {
                    case CompID.SOS:
                        mount_dellsupport(mountPoint);
                        break;
                    case CompID.ESP:
                        mount_esp(mountPoint);
                        break;
                    case CompID.WINRE:
                        mount_wre(mountPoint);
                        break;
                    case CompID.Image:
                        mount(SymlnkBroker.FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, null, "Image"), mountPoint, true);
                        break;
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("TryMountPartition " + id + " on " + mountPoint + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the mount point set by TryMountPartition and its empty folder.
        /// </summary>
        public static bool TryUnmountPartition(CompID id, string mountPoint)
        {
            return umount(mountPoint);
        }

        /// <summary>
        /// Resolves a volume name ("\\?\Volume{guid}\") to its NT device, e.g.
        /// "\Device\HarddiskVolume3". Null when it cannot be resolved.
        /// </summary>
        public static string GetSymbolicLinkTarget(string volumeName)
        {
            try
            {
                string deviceName = volumeName.Replace(@"\\?\", string.Empty).TrimEnd('\\');
                StringBuilder sb = new StringBuilder(1024);
                if (WinAPI.QueryDosDevice(deviceName, sb, sb.Capacity) == 0)
                {
                    LogWrapper.Logger.Error("QueryDosDevice " + deviceName + " failed: " + WinAPI.GetLastError());
                    return null;
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetSymbolicLinkTarget " + volumeName + " failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// True when exactly one TorritixSupport partition holds every path of checkPaths.
        /// </summary>
        public static bool IsTorritixSupportPartitionExist(string[] checkPaths)
        {
            return IsPartitionExist(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, checkPaths, "DELLSUPPORT");
        }

        /// <summary>
        /// True when exactly one WinRE tools partition holds every path of checkPaths.
        /// </summary>
        public static bool IsWinREPartitionExist(string[] checkPaths)
        {
            return IsPartitionExist(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, checkPaths, WINRE_LABEL);
        }

        /// <summary>
        /// Mounts the WinRE tools partition that holds every path of checkPaths on mountPoint;
        /// throws when it is not found exactly once or the mount fails.
        /// </summary>
        public static void mount_wre(string mountPoint, string[] checkPaths = null)
        {
            mount(SymlnkBroker.FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, checkPaths, WINRE_LABEL), mountPoint, true);
        }

        public static void umount_wre(string mountPoint)
        {
            umount(mountPoint);
        }

        private static bool IsPartitionExist(string partitionTypeGuid, string[] checkPaths, string label)
        {
            try
            {
                return SymlnkBroker.FindPartitions(partitionTypeGuid, checkPaths, label).Count == 1;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("Partition " + label + " lookup failed: " + ex.Message);
                return false;
            }
        }

        private static string MountPointPath(string mountPoint)
        {
            return mountPoint.TrimEnd('\\') + "\\";
        }

        /// <summary>GPT type of the EFI system partition.</summary>
        private const string ESP_GUID = "{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}";

        /// <summary>
        /// Mounts the TorritixSupport partition (of file system label label, DELLSUPPORT when null) that
        /// holds every path of checkPaths on mountPoint, creating the folder when createMountPoint
        /// is set. Throws when the partition is not found exactly once or the mount fails.
        /// </summary>
        public static void mount_dellsupport(string mountPoint, string label = null, bool createMountPoint = true, IEnumerable<string> checkPaths = null)
        {
            mount(SymlnkBroker.FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, checkPaths?.ToArray(), label ?? "DELLSUPPORT"), mountPoint, createMountPoint);
        }

        public static void umount_dellsupport(string mountPoint)
        {
            umount(mountPoint);
        }

        /// <summary>
        /// Mounts the EFI system partition on mountPoint; throws on failure.
        /// </summary>
        public static void mount_esp(string mountPoint)
        {
            mount(SymlnkBroker.FindPartitions(ESP_GUID, null, null), mountPoint, true);
        }

        public static void umount_esp(string mountPoint)
        {
            umount(mountPoint);
        }

        private static void mount(IList<string> volumes, string mountPoint, bool createMountPoint)
        {
            if (volumes.Count != 1)
            {
                throw new IOException(string.Format("{0} partitions found for {1}", volumes.Count, mountPoint));
            }
            if (createMountPoint)
            {
                Directory.CreateDirectory(mountPoint);
            }
            if (!WinAPI.SetVolumeMountPoint(MountPointPath(mountPoint), volumes[0]))
            {
                throw new Win32Exception(WinAPI.GetLastError());
            }
            LogWrapper.Logger.Info("Mounted " + volumes[0] + " on " + mountPoint);
        }

        /// <summary>
        /// A failed unmount is logged, not thrown: callers unmount in finally blocks, also after an
        /// early return that mounted nothing (LogExportForm.CollectTelemetryFile).
        /// </summary>
        private static bool umount(string mountPoint)
        {
            try
            {
                if (!WinAPI.DeleteVolumeMountPoint(MountPointPath(mountPoint)))
                {
                    throw new Win32Exception(WinAPI.GetLastError());
                }
                Directory.Delete(mountPoint);
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn("Unmount " + mountPoint + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
