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
        // The plug-in's own settings and records (same key); debug switches under its Debug subkey.
        private const string DebugRegKey = UpdaterRegKey + @"\Debug";
        private const string ValPlatformID = "PlatformID";
        private const string ValAllowDowngradeSOS = "AllowDowngradeSOS";
        private const string ValAllowUnlimitedUpdates = "AllowUnlimitedUpdates";
        private const string ValInstallSilently = "InstallSilently";
        private const string ValRunDeployerInUIMode = "RunDeployerInUIMode";
        private const string ValPreserveDownloadFolder = "PreserveDownloadFolder";
        private const string ValSourceReadOnly = "SourceReadOnly";
        private const string ValBackendUser = "BackendUser";
        private const string ValBackendPassword = "BackendPassword";
        private const string ValUpdateAttempts = "UpdateAttempts";
        private const string ValLastUpdateSignature = "LastUpdateSignature";
        private const string ValLastUpdateVersion = "LastUpdateVersion";
        private const string ValLastUpdateResult = "LastUpdateResult";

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

        private static bool ReadSwitch(string key, string name, bool defaultValue)
        {
            try
            {
                object value = ReadValue(key, name);
                return (value is int) ? (int)value != 0 : defaultValue;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("UpdaterUtils read " + name + " failed: " + e.Message);
                return defaultValue;
            }
        }

        /// <summary>
        /// Debug switch: the plug-in asks for a debugger when it starts.
        /// </summary>
        public static bool ShouldPluginAttachToDebugger()
        {
            return ReadSwitch(DebugRegKey, "PluginAttachToDebugger", false);
        }

        /// <summary>
        /// The platform ID the backend manifests are matched with: the configured PlatformID when
        /// set, else the machine's (model).
        /// </summary>
        public static string getPlatformID(string model)
        {
            string configured = null;
            try
            {
                configured = ReadValue(UpdaterRegKey, ValPlatformID) as string;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("getPlatformID failed: " + e.Message);
            }
            return string.IsNullOrWhiteSpace(configured) ? model : configured.Trim();
        }

        public static bool AllowDowngradeSOS()
        {
            return ReadSwitch(UpdaterRegKey, ValAllowDowngradeSOS, false);
        }

        public static bool ShouldAllowUnlimitedUpdates()
        {
            return ReadSwitch(UpdaterRegKey, ValAllowUnlimitedUpdates, false);
        }

        /// <summary>
        /// Set by the host agent when updates must run without UI.
        /// </summary>
        public static bool ShouldInstallSilently()
        {
            return ReadSwitch(UpdaterRegKey, ValInstallSilently, false);
        }

        public static bool DoRunDeployerInUIMode(bool defaultValue)
        {
            return ReadSwitch(UpdaterRegKey, ValRunDeployerInUIMode, defaultValue);
        }

        public static bool ShouldPreserveDownloadFolder(bool defaultValue)
        {
            return ReadSwitch(UpdaterRegKey, ValPreserveDownloadFolder, defaultValue);
        }

        /// <summary>
        /// Records whether the download source is read-only (not while an update installs from it).
        /// </summary>
        public static void SetSourceToReadOnly(bool readOnly)
        {
            try
            {
                WriteValue(UpdaterRegKey, ValSourceReadOnly, readOnly ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("SetSourceToReadOnly failed: " + e.Message);
            }
        }

        /// <summary>
        /// The backend's user name and stored (encrypted, Base64) password. False when either is
        /// missing.
        /// </summary>
        public static bool getBackendCredentials(out string username, out string encryptedPassword)
        {
            username = null;
            encryptedPassword = null;
            try
            {
                username = ReadValue(UpdaterRegKey, ValBackendUser) as string;
                encryptedPassword = ReadValue(UpdaterRegKey, ValBackendPassword) as string;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("getBackendCredentials failed: " + e.Message);
            }
            return !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(encryptedPassword);
        }

        /// <summary>
        /// How many updates were attempted with the last manifest signature.
        /// </summary>
        public static int GetCountOfUpdateAttempts()
        {
            try
            {
                object value = ReadValue(UpdaterRegKey, ValUpdateAttempts);
                return (value is int) ? (int)value : 0;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetCountOfUpdateAttempts failed: " + e.Message);
                return 0;
            }
        }

        public static string GetLastUpdateSignature()
        {
            try
            {
                return ReadValue(UpdaterRegKey, ValLastUpdateSignature) as string;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetLastUpdateSignature failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Records an update attempt: its result, the manifests' signature and build name. The
        /// attempt count goes up when the same manifests were tried before (isRetry), else it
        /// starts again at 1.
        /// </summary>
        public static void SaveUpdateInfo(string resultCode, bool isRetry, string signature, string versionBuildName)
        {
            try
            {
                WriteValue(UpdaterRegKey, ValUpdateAttempts, isRetry ? GetCountOfUpdateAttempts() + 1 : 1, RegistryValueKind.DWord);
                WriteValue(UpdaterRegKey, ValLastUpdateResult, resultCode ?? string.Empty, RegistryValueKind.String);
                WriteValue(UpdaterRegKey, ValLastUpdateSignature, signature ?? string.Empty, RegistryValueKind.String);
                WriteValue(UpdaterRegKey, ValLastUpdateVersion, versionBuildName ?? string.Empty, RegistryValueKind.String);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("SaveUpdateInfo failed: " + e.Message);
            }
        }

        /// <summary>
        /// The build name and manifest signature of the updates attempted again and again.
        /// </summary>
        public static void GetManyUpdateInfo(out string version, out string digest)
        {
            version = null;
            digest = null;
            try
            {
                version = ReadValue(UpdaterRegKey, ValLastUpdateVersion) as string;
                digest = ReadValue(UpdaterRegKey, ValLastUpdateSignature) as string;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetManyUpdateInfo failed: " + e.Message);
            }
        }

        /// <summary>
        /// Debug switch: Deployer asks for a debugger when it starts.
        /// </summary>
        public static bool ShouldDeployerAttachToDebugger()
        {
            return ReadSwitch(DebugRegKey, "DeployerAttachToDebugger", false);
        }
    }
}
