using System;
using System.Management;
using SystemHelper;
using Microsoft.Win32;
using LogWrapper;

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

        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// The running Windows version "major.minor.build" from the registry (e.g. "10.0.19045"),
        /// the form SystemBuildInfo gives build names, or null when it cannot be read.
        /// </summary>
        public static string GetOsVer()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(CurrentVersionKey))
                {
                    if (key != null && key.GetValue("CurrentMajorVersionNumber") != null && key.GetValue("CurrentBuildNumber") != null)
                    {
                        return string.Format("{0}.{1}.{2}", key.GetValue("CurrentMajorVersionNumber"), key.GetValue("CurrentMinorVersionNumber", 0),
                            key.GetValue("CurrentBuildNumber"));
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("SystemInfo.GetOsVer failed: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// The version Windows Installer records for the product (WMI Win32_Product), or null.
        /// </summary>
        public static string GetAppVersion(string appName)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Version FROM Win32_Product WHERE Name = '" + appName.Replace("'", "\\'") + "'"))
                {
                    foreach (ManagementBaseObject product in searcher.Get())
                    {
                        return product["Version"] as string;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("SystemInfo.GetAppVersion failed: " + e.Message);
            }
            return null;
        }
    }
}
