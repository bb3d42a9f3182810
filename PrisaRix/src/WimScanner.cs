using System;
using System.IO;

using LogWrapper;
using TorritixExcaliburShare;
using utilities;

namespace PrisaRix
{
    /// <summary>
    /// Checks the partitions that hold the SOS and WinRE images and scans the files inside each
    /// image into its local manifest. The ready copies are the last good images kept in the main
    /// OS; WimHealthHelper restores an image from its ready copy when the image is missing.
    /// </summary>
    public static class WimScanner
    {
        public enum CompID
        {
            SysWim,
            WinRe
        }

        public const string SosWimRelPath = @"sources\sos.wim";
        public const string WreWimRelPath = @"Recovery\WindowsRE\winre.wim";

        public static readonly string SosWimReadyFullPath = Path.Combine(MainOSContents.ExcaliburDataFolder, "wim\\sos.wim");
        public static readonly string WreWimReadyFullPath = Path.Combine(MainOSContents.ExcaliburDataFolder, "wim\\winre.wim");

        static readonly string ScanMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "plugin\\wim\\partition");
        static readonly string ImageMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "plugin\\wim\\image");

        /// <summary>
        /// True when the partition exists and holds its image.
        /// </summary>
        public static bool IsValidPartition(CompID id)
        {
            bool isValid = id == CompID.SysWim
                ? PartitionHelper.IsTorritixSupportPartitionExist(SOSProfile.dsp_wim_check_paths)
                : PartitionHelper.IsWinREPartitionExist(SOSProfile.wre_wim_check_paths);
            Logger.Info("WimScanner.IsValidPartition " + id + ": " + isValid);
            return isValid;
        }

        public static bool ScanSosWim()
        {
            return ScanWim(PartitionHelper.CompID.SOS, SosWimRelPath, MainOSContents.GetPartLocalManPath("SOSWIM"));
        }

        public static bool ScanWreWim()
        {
            return ScanWim(PartitionHelper.CompID.WINRE, WreWimRelPath, MainOSContents.GetPartLocalManPath("WREWIM"));
        }

        /// <summary>
        /// Mounts the partition, mounts its image (read-write, as DismUtils mounts), writes the
        /// image's files into the local manifest, and unmounts both, discarding the image's changes.
        /// </summary>
        static bool ScanWim(PartitionHelper.CompID partition, string wimRelPath, string manifestFile)
        {
            bool isOK = false;
            if (!PartitionHelper.TryMountPartition(partition, ScanMP))
            {
                Logger.Error("ScanWim: mount failed, " + partition);
                return false;
            }
            try
            {
                string wimPath = Path.Combine(ScanMP, wimRelPath);
                if (!File.Exists(wimPath))
                {
                    Logger.Error("ScanWim: no image " + wimPath);
                    return false;
                }
                Directory.CreateDirectory(ImageMP);
                if (DismUtils.Instance.MountImage(wimPath, ImageMP))
                {
                    try
                    {
                        isOK = sosinstaller.WriteLocalManifest(ImageMP, manifestFile);
                    }
                    finally
                    {
                        DismUtils.Instance.UnmountImage(ImageMP, false);
                    }
                }
                else
                {
                    Logger.Error("ScanWim: mount image failed, " + wimPath);
                }
            }
            catch (Exception e)
            {
                Logger.Error("ScanWim " + partition + " failed: " + e);
            }
            finally
            {
                PartitionHelper.TryUnmountPartition(partition, ScanMP);
            }
            return isOK;
        }
    }
}
