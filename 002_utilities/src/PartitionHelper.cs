using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NativeWrapper;

namespace utilities
{
    public class PartitionHelper
    {
        public enum CompID
        {
            /// <summary>The TorritixSupport partition: the SOS apps and sources\sos.wim.</summary>
            SOS
        }

        /// <summary>
        /// Mounts the partition of id on the folder mountPoint (created if absent). False when the
        /// partition is not found exactly once or the mount fails.
        /// </summary>
        public static bool TryMountPartition(CompID id, string mountPoint)
        {
            try
            {
                IList<string> volumes = null;
                switch (id)
                {
                    case CompID.SOS:
                        volumes = SymlnkBroker.FindPartitions(SOSProfile.TORRITIX_SUPPORT_RECOVERY_GUID, null, "DELLSUPPORT");
                        break;
                }
                if (volumes == null || volumes.Count != 1)
                {
                    LogWrapper.Logger.Error("TryMountPartition " + id + ": partitions found: " + (volumes == null ? 0 : volumes.Count));
                    return false;
                }
                Directory.CreateDirectory(mountPoint);
                if (!WinAPI.SetVolumeMountPoint(MountPointPath(mountPoint), volumes[0]))
                {
                    LogWrapper.Logger.Error("SetVolumeMountPoint " + mountPoint + " failed: " + WinAPI.GetLastError());
                    return false;
                }
                LogWrapper.Logger.Info("Mounted " + id + " (" + volumes[0] + ") on " + mountPoint);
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
            try
            {
                if (!WinAPI.DeleteVolumeMountPoint(MountPointPath(mountPoint)))
                {
                    LogWrapper.Logger.Warn("DeleteVolumeMountPoint " + mountPoint + " (" + id + ") failed: " + WinAPI.GetLastError());
                    return false;
                }
                Directory.Delete(mountPoint);
                return true;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Warn("TryUnmountPartition " + id + " on " + mountPoint + " failed: " + ex.Message);
                return false;
            }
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

        private static string MountPointPath(string mountPoint)
        {
            return mountPoint.TrimEnd('\\') + "\\";
        }
    }
}
