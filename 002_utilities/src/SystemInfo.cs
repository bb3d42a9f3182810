using System;
using System.Management;
using SystemHelper;

namespace utilities
{
    public static class SystemInfo
    {
        /// <summary>
        /// The BIOS version string of the SMBIOS BIOS information structure; null when absent.
        /// </summary>
        public static string GetBiosVersion()
        {
            return TorritixSystemInfo.Instance.GetBiosVersion();
        }

        /// <summary>
        /// The platform's product name (Win32_ComputerSystem.Model, SMBIOS system product name).
        /// </summary>
        public static string GetPlatformName()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem"))
            {
                foreach (ManagementBaseObject system in searcher.Get())
                {
                    return system["Model"] as string;
                }
            }
            return null;
        }

        /// <summary>
        /// The platform ID from the SMBIOS OEM strings; null when absent.
        /// </summary>
        public static string GetPlatformID()
        {
            return TorritixSystemInfo.Instance.GetBiosPlatformID();
        }
    }
}
