using System;
using Microsoft.Win32;

namespace utilities
{
    /// <summary>
    /// The updater plug-in's settings, kept in the product's registry key (HKLM).
    /// </summary>
    public static class UpdaterUtils
    {
        public const string UpdaterRegKey = @"SOFTWARE\TORRITIX\SARemediation\Plugin";
        private const string PostInstallerRegKey = UpdaterRegKey + @"\PostInstaller";
        private const string ValBackendURL = "BackendURL";
        private const string ValBackendReleasePath = "BackendReleasePath";
        private const string ValBackendType = "BackendType";
        private const string ValStage = "Stage";

        private static object ReadValue(string key, string name)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return (regKey == null) ? null : regKey.GetValue(name);
            }
        }

        private static void WriteValue(string key, string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey regKey = Registry.LocalMachine.CreateSubKey(key))
            {
                regKey.SetValue(name, value, kind);
            }
        }

        /// <summary>
        /// The backend base URL: the saved release path if one is set, else the configured
        /// BackendURL, else defaultUrl.
        /// </summary>
        public static string BackendURLInRegistry(string defaultUrl)
        {
            try
            {
                string url = ReadValue(UpdaterRegKey, ValBackendReleasePath) as string;
                if (string.IsNullOrWhiteSpace(url))
                {
                    url = ReadValue(UpdaterRegKey, ValBackendURL) as string;
                }
                return string.IsNullOrWhiteSpace(url) ? defaultUrl : url.Trim();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("BackendURLInRegistry failed: " + e.Message);
                return defaultUrl;
            }
        }

        /// <summary>
        /// Saves (enable) or removes the release URL the backend was switched to.
        /// </summary>
        public static void SetBackendReleasePath(bool enable, string releaseUrl)
        {
            try
            {
                if (enable)
                {
                    WriteValue(UpdaterRegKey, ValBackendReleasePath, releaseUrl, RegistryValueKind.String);
                }
                else
                {
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(UpdaterRegKey, true))
                    {
                        if (regKey != null)
                        {
                            regKey.DeleteValue(ValBackendReleasePath, false);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("SetBackendReleasePath failed: " + e.Message);
            }
        }

        /// <summary>
        /// True when the staging backend is selected (DWORD Stage != 0).
        /// </summary>
        public static bool IsStageEnabled()
        {
            try
            {
                object value = ReadValue(UpdaterRegKey, ValStage);
                return value is int && (int)value != 0;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("IsStageEnabled failed: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The configured backend type (for example "devlocal"); empty when none.
        /// </summary>
        public static string getBackendType()
        {
            try
            {
                return (ReadValue(UpdaterRegKey, ValBackendType) as string) ?? string.Empty;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("getBackendType failed: " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// How often the post-install tool with this signature (its MD5) has run.
        /// </summary>
        public static uint GetPostInstallerRunCount(string signature)
        {
            try
            {
                object value = ReadValue(PostInstallerRegKey, signature);
                return (value is int) ? (uint)(int)value : 0;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetPostInstallerRunCount failed: " + e.Message);
                return 0;
            }
        }

        public static void SetPostInstallerRunCount(string signature, uint count)
        {
            try
            {
                WriteValue(PostInstallerRegKey, signature, unchecked((int)count), RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("SetPostInstallerRunCount failed: " + e.Message);
            }
        }
    }
}
