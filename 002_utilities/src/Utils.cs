using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace utilities
{
    public static class Utils
    {
        /// <summary>
        /// True when this library was built in the Release configuration.
        /// </summary>
        public static bool IsReleaseBuild()
        {
#if DEBUG
            return false;
#else
            return true;
#endif
        }

        /// <summary>
        /// True when the current process runs as a member of the built-in Administrators group.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("IsAdministrator failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads value name under HKLM\key in the given view. Returns true only when the value exists.
        /// </summary>
        public static bool GetLocalMachineRegistryString(string key, string name, out object value, RegistryView view)
        {
            value = null;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey rk = baseKey.OpenSubKey(key, false))
                {
                    if (rk != null)
                    {
                        value = rk.GetValue(name);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetLocalMachineRegistryString failed for " + key + "\\" + name + ": " + ex.Message);
                value = null;
            }
            return value != null;
        }

        #region update plug-in (PrisaRix)

        /// <summary>
        /// Bytes of a hex string ("0aFF..."), or null when it is empty, of odd length or not hex.
        /// </summary>
        public static byte[] HexStrToByte(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
            {
                return null;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Lower-case hex MD5 of a file, or null when it cannot be read.
        /// </summary>
        public static string GenerateMD5FromFile(string file)
        {
            try
            {
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                using (System.IO.FileStream stream = System.IO.File.OpenRead(file))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GenerateMD5FromFile failed: " + file + ", " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The folder the product's programs are installed in (where this library is), without a
        /// trailing separator.
        /// </summary>
        public static string GetInstallPath()
        {
            return System.IO.Path.GetDirectoryName(typeof(Utils).Assembly.Location);
        }

        /// <summary>
        /// Reads a registry value and its kind. False when the key or the value is missing or
        /// cannot be read.
        /// </summary>
        public static bool GetRegistryInfo(RegistryHive root, string key, string valueName, out object data, out RegistryValueKind kind, RegistryView view)
        {
            data = null;
            kind = RegistryValueKind.Unknown;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(key))
                {
                    data = subKey?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (data == null)
                    {
                        return false;
                    }
                    kind = subKey.GetValueKind(valueName);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetRegistryInfo failed: " + key + "\\" + valueName + ", " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// DisplayVersion of the installed program with this DisplayName and Publisher (Uninstall
        /// entries of both registry views), or null when it is not installed.
        /// </summary>
        public static string RetrieveProgVersion(string displayName, string publisher)
        {
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKeyPath))
                    {
                        foreach (string name in uninstall?.GetSubKeyNames() ?? new string[0])
                        {
                            using (RegistryKey app = uninstall.OpenSubKey(name))
                            {
                                if (string.Equals(app?.GetValue("DisplayName") as string, displayName, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(app.GetValue("Publisher") as string, publisher, StringComparison.OrdinalIgnoreCase))
                                {
                                    return app.GetValue("DisplayVersion") as string;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("RetrieveProgVersion failed: " + e.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// True on an Alienware machine (the computer system's manufacturer or model, WMI).
        /// </summary>
        public static bool IsAlienware()
        {
            try
            {
                using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    foreach (System.Management.ManagementBaseObject system in searcher.Get())
                    {
                        if ((system["Manufacturer"] + " " + system["Model"]).IndexOf("Alienware", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("IsAlienware failed: " + e.Message);
            }
            return false;
        }

        // The plug-in's counters: manifest requests made before the local manifests exist, and
        // consecutive failed manifest downloads.
        public static int GetUpdateRequestCount() { return GetPluginCount("UpdateRequestCount"); }
        public static void SetUpdateRequestCount(int count) { SetPluginCount("UpdateRequestCount", count); }
        public static int GetDownloadFailCount() { return GetPluginCount("DownloadFailCount"); }
        public static void SetDownloadFailCount(int count) { SetPluginCount("DownloadFailCount", count); }

        /// <summary>
        /// The product setting that keeps the agent service stopped and disabled.
        /// </summary>
        public static bool ShouldDisableAgentService()
        {
            return GetPluginCount("DisableAgentService") == 1;
        }

        private const string PLUGIN_SETTINGS_KEY = @"SOFTWARE\Torritix\SARemediation\Plugin";
        private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        private static int GetPluginCount(string name)
        {
            object data;
            RegistryValueKind kind;
            return GetRegistryInfo(RegistryHive.LocalMachine, PLUGIN_SETTINGS_KEY, name, out data, out kind, RegistryView.Registry32) && data is int ? (int)data : 0;
        }

        private static void SetPluginCount(string name, int count)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey key = baseKey.CreateSubKey(PLUGIN_SETTINGS_KEY))
            {
                key.SetValue(name, count, RegistryValueKind.DWord);
            }
        }

        #endregion

        private const string TelemetrySettingsKey = @"SOFTWARE\TORRITIX\SARemediation\Telemetry";

        /// <summary>
        /// True when the product's settings turn telemetry posting off: DWORD
        /// DisableTelemetryPosting = 1 under HKLM\SOFTWARE\TORRITIX\SARemediation\Telemetry.
        /// </summary>
        public static bool ShouldDisableTelemetryPosting()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TelemetrySettingsKey))
            {
                return key != null && 1 == Convert.ToInt32(key.GetValue("DisableTelemetryPosting", 0));
            }
        }

        public static bool isStringEqualIgoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
