using System;
using System.Collections.Generic;
using System.Linq;

namespace utilities
{
    /// <summary>
    /// Windows release names (build branches) and their OS versions, e.g. "22H2" = 10.0.19045.
    /// Starts with the Windows 10/11 releases; the backend's override file adds or replaces
    /// entries. Names are matched ignoring case.
    /// </summary>
    public class SystemBuildInfo
    {
        private static readonly SystemBuildInfo _instance = new SystemBuildInfo();
        private readonly Dictionary<string, Version> _builds = new Dictionary<string, Version>(StringComparer.OrdinalIgnoreCase)
        {
            { "1507", new Version(10, 0, 10240) }, { "1511", new Version(10, 0, 10586) }, { "1607", new Version(10, 0, 14393) },
            { "1703", new Version(10, 0, 15063) }, { "1709", new Version(10, 0, 16299) }, { "1803", new Version(10, 0, 17134) },
            { "1809", new Version(10, 0, 17763) }, { "1903", new Version(10, 0, 18362) }, { "1909", new Version(10, 0, 18363) },
            { "2004", new Version(10, 0, 19041) }, { "20H2", new Version(10, 0, 19042) }, { "21H1", new Version(10, 0, 19043) },
            { "21H2", new Version(10, 0, 19044) }, { "22H2", new Version(10, 0, 19045) },
            { "Win11_21H2", new Version(10, 0, 22000) }, { "Win11_22H2", new Version(10, 0, 22621) },
            { "Win11_23H2", new Version(10, 0, 22631) }, { "Win11_24H2", new Version(10, 0, 26100) }
        };

        public static SystemBuildInfo GetInstace()
        {
            return _instance;
        }

        public void AddBuildInfo(string buildName, Version buildVersion)
        {
            lock (_builds)
            {
                _builds[buildName] = buildVersion;
            }
        }

        /// <summary>
        /// The version of a build name, or null for an unknown name.
        /// </summary>
        public Version GetBuildVersion(string buildName)
        {
            Version version = null;
            lock (_builds)
            {
                if (buildName != null)
                {
                    _builds.TryGetValue(buildName, out version);
                }
            }
            return version;
        }

        /// <summary>
        /// The build name whose version has the OS version's major, minor and build number
        /// (the revision is ignored), or null when none matches.
        /// </summary>
        public string GetCurrenBuildName(Version osVersion)
        {
            lock (_builds)
            {
                return _builds.Where(b => b.Value.Major == osVersion.Major && b.Value.Minor == osVersion.Minor && b.Value.Build == osVersion.Build)
                              .Select(b => b.Key).FirstOrDefault();
            }
        }
    }
}
