using System;
using System.IO;
using Microsoft.Win32;
using LogWrapper;

namespace SOSCore
{
    public static class SOSUtils
    {
        /// <summary>The NT device of the RAM disk the SOS content is loaded into for a memory boot.</summary>
        public const string SOS_RAMDISK_DEVICE = @"\device\SOSRamDisk";
        private const string PE_CONTROL_KEY = @"SYSTEM\CurrentControlSet\Control";
        /// <summary>Set by Windows PE to the root of the drive its boot image was read from.</summary>
        private const string PE_BOOT_SOURCE_VALUE = "PEBootRamdiskSourceDrive";

        /// <summary>
        /// A present SOS RAM disk means a memory boot; otherwise a removable boot source drive
        /// means a USB boot, and anything else the support partition.
        /// </summary>
        public static SOSBootMode SOSBootMode
        {
            get
            {
                if (!String.IsNullOrEmpty(diskmgmt.PartitionUtils.GetDrivePath(SOS_RAMDISK_DEVICE)))
                {
                    return SOSBootMode.MemoryBoot;
                }
                try
                {
                    string bootSource = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + PE_CONTROL_KEY, PE_BOOT_SOURCE_VALUE, null) as string;
                    if (!String.IsNullOrEmpty(bootSource) && new DriveInfo(bootSource).DriveType == DriveType.Removable)
                    {
                        return SOSBootMode.USBBoot;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("Failed to read the SOS boot source drive", ex);
                }
                return SOSBootMode.DSBoot;
            }
        }
    }
}
