using System;
using Microsoft.Win32;

namespace utilities
{
    /// <summary>
    /// A program as Programs and Features lists it (the Uninstall keys).
    /// </summary>
    public class ProgramInfo
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public string DisplayName { get; private set; }
        public string DisplayVersion { get; private set; }
        public string Publisher { get; private set; }

        public ProgramInfo(string displayName, string displayVersion, string publisher)
        {
            DisplayName = displayName;
            DisplayVersion = displayVersion;
            Publisher = publisher;
        }

        /// <summary>
        /// True when no installed program has this DisplayName (and Publisher, when given) or the
        /// installed DisplayVersion is older than this one.
        /// </summary>
        public bool IsUpdateNeeded()
        {
            Version installed = null;
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKey))
                    {
                        if (uninstall == null)
                        {
                            continue;
                        }
                        foreach (string name in uninstall.GetSubKeyNames())
                        {
                            using (RegistryKey program = uninstall.OpenSubKey(name))
                            {
                                if (program == null || !string.Equals(program.GetValue("DisplayName") as string, DisplayName, StringComparison.OrdinalIgnoreCase)
                                    || (!string.IsNullOrEmpty(Publisher) && !string.Equals(program.GetValue("Publisher") as string, Publisher, StringComparison.OrdinalIgnoreCase)))
                                {
                                    continue;
                                }
                                Version version;
                                if (Version.TryParse(program.GetValue("DisplayVersion") as string, out version) && (installed == null || version > installed))
                                {
                                    installed = version;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("ProgramInfo.IsUpdateNeeded registry read failed: " + e.Message);
                }
            }
            Version wanted;
            bool needed = installed == null || !Version.TryParse(DisplayVersion, out wanted) || installed < wanted;
            LogWrapper.Logger.Info("IsUpdateNeeded " + DisplayName + " " + DisplayVersion + ", installed:" + installed + ", needed:" + needed);
            return needed;
        }

        public override string ToString()
        {
            return "DisplayName:" + DisplayName + ", DisplayVersion:" + DisplayVersion + ", Publisher:" + Publisher;
        }
        /// <summary>
        /// True when a program with this DisplayName is installed (Uninstall entries of view);
        /// version is its DisplayVersion.
        /// </summary>
        public static bool IsAppInstalled(string displayName, out string version, RegistryView view)
        {
            version = null;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKey))
                {
                    foreach (string name in uninstall?.GetSubKeyNames() ?? new string[0])
                    {
                        using (RegistryKey program = uninstall.OpenSubKey(name))
                        {
                            if (program != null && string.Equals(program.GetValue("DisplayName") as string, displayName, StringComparison.OrdinalIgnoreCase))
                            {
                                version = program.GetValue("DisplayVersion") as string;
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("ProgramInfo.IsAppInstalled registry read failed: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// True when the installed program (this DisplayName and Publisher) is newer than this
        /// DisplayVersion.
        /// </summary>
        public bool IsVersionDowngrade()
        {
            Version installed, wanted;
            string installedVersion = Utils.RetrieveProgVersion(DisplayName, Publisher);
            bool downgrade = Version.TryParse(installedVersion, out installed) && Version.TryParse(DisplayVersion, out wanted) && wanted < installed;
            LogWrapper.Logger.Info("IsVersionDowngrade " + DisplayName + " " + DisplayVersion + ", installed:" + installedVersion + ", downgrade:" + downgrade);
            return downgrade;
        }
    }
}
