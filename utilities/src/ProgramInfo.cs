using System;
using System.Collections.Generic;
using System.Linq;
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
            foreach (KeyValuePair<string, string> program in FindInstalled(DisplayName, Publisher, RegistryView.Registry64, RegistryView.Registry32))
            {
                Version version;
                if (Version.TryParse(program.Value, out version) && (installed == null || version > installed))
                {
                    installed = version;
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
            KeyValuePair<string, string> program = FindInstalled(displayName, null, view).FirstOrDefault();
            version = program.Value;
            return program.Key != null;
        }

        /// <summary>
        /// The Uninstall entries of views with this DisplayName (and Publisher, when given): each
        /// entry's key name (an MSI's product code) and DisplayVersion. Read failures are logged.
        /// </summary>
        internal static List<KeyValuePair<string, string>> FindInstalled(string displayName, string publisher, params RegistryView[] views)
        {
            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            foreach (RegistryView view in views)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey uninstall = baseKey.OpenSubKey(UninstallKey))
                    {
                        foreach (string name in uninstall?.GetSubKeyNames() ?? new string[0])
                        {
                            using (RegistryKey program = uninstall.OpenSubKey(name))
                            {
                                if (string.Equals(program?.GetValue("DisplayName") as string, displayName, StringComparison.OrdinalIgnoreCase)
                                    && (string.IsNullOrEmpty(publisher) || string.Equals(program.GetValue("Publisher") as string, publisher, StringComparison.OrdinalIgnoreCase)))
                                {
                                    found.Add(new KeyValuePair<string, string>(name, program.GetValue("DisplayVersion") as string));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogWrapper.Logger.Error("Reading the Uninstall entries of " + displayName + " failed: " + e.Message);
                }
            }
            return found;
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
