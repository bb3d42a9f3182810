/*
 * Reads the Windows version of an offline installation from its registry through RegistryHelper
 * and returns the three values as raw strings, or null when nothing could be read.
 */
using System.Collections.Specialized;

namespace utilities
{
    public class HardwareInfo
    {
        /// <summary>
        /// The values are kept as the strings read from the registry, with no parsing.
        /// </summary>
        public class OSVersion
        {
            public string CurrentMajorVersionNumber { get; set; }
            public string CurrentMinorVersionNumber { get; set; }
            public string CurrentBuildNumber { get; set; }
        }

        private const string CurrentVersionKey = @"Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// Version of the Windows installed on driveLetter, read from its offline SOFTWARE hive;
        /// null when the hive cannot be read.
        /// </summary>
        public static OSVersion GetMainOSVersion(string driveLetter)
        {
            StringDictionary values = RegistryHelper.QueryItemsValuesFromOfflineRegistry(driveLetter, CurrentVersionKey,
                "CurrentMajorVersionNumber", "CurrentMinorVersionNumber", "CurrentBuildNumber");
            if (values == null)
            {
                return null;
            }
            // A StringDictionary indexer returns null for a missing name, so an absent value
            // leaves its property null instead of throwing.
            return new OSVersion
            {
                CurrentMajorVersionNumber = values["CurrentMajorVersionNumber"],
                CurrentMinorVersionNumber = values["CurrentMinorVersionNumber"],
                CurrentBuildNumber = values["CurrentBuildNumber"]
            };
        }
    }
}
