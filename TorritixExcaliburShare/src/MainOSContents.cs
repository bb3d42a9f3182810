using System;
using System.IO;

namespace TorritixExcaliburShare
{
    /// <summary>
    /// Paths and names of the product in the main OS.
    /// </summary>
    public static class MainOSContents
    {
        public static readonly string ExcaliburDataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "SARemediation");

        /// <summary>The product's log folder in the main OS.</summary>
        public static readonly string MainOSLogDir = Path.Combine(ExcaliburDataFolder, "log");

        /// <summary>The agent service: its service name, also the installed program's name.</summary>
        public const string WinServiceAppName = "Torritix SupportAssist Remediation";

        /// <summary>The service of the older encryption client (CmgShieldSvc).</summary>
        public const string CmgShieldServiceName = "CmgShieldSvc";

        /// <summary>The update tool's log folder (below CommonApplicationData), its log files, and
        /// the folders of the log collection that receive them and the cloud OS-recovery log.</summary>
        public static readonly string dcu_log_dir = Path.Combine("Torritix", "CommandUpdate", "Log");
        public static readonly string[] dcu_log_filenames = { "Service.log", "Activity.log" };
        public const string dcu_destination_dir = "DCULog";
        public const string CloudOSRI_destination_dir = "CloudOSRILog";

        /// <summary>The local manifest of a partition ("DELLSUPPORT", "ESP", "SOSWIM", "WREWIM", "sos_drivers"):
        /// the files found there at the last scan.</summary>
        public static string GetPartLocalManPath(string label)
        {
            return Path.Combine(ExcaliburDataFolder, "LocalManifests", "manifest_" + label + "_local.xml");
        }

        /// <summary>The publisher name of the product's Windows programs.</summary>
        public const string Publisher = "Torritix Inc.";

        /// <summary>The update plug-in as an installed program (its DisplayName).</summary>
        public const string SAUpdatePluginName = "Torritix SupportAssist Remediation Plugin";

        /// <summary>The backend's override file (platform exclusion, version bounds), signed.</summary>
        public const string PropertyOverrides = "property_overrides.xml";

        // Reports the plug-in leaves for the agent service to post.
        public static readonly string LocalMultiUpdateTxt = Path.Combine(ExcaliburDataFolder, @"plugin\multi_update.txt");
        public static readonly string LocalUpdateFailedTxt = Path.Combine(ExcaliburDataFolder, @"plugin\update_failed.txt");
        public static readonly string LocalDeployerStatusXml = Path.Combine(ExcaliburDataFolder, @"plugin\deployer_status.xml");
    }

    /// <summary>
    /// Registry keys and values the product reads.
    /// </summary>
    public static class RegistryContents
    {
        // Current encryption client: its enabled flag.
        public const string DDPENewRegkey = @"SOFTWARE\Torritix\DataProtection\Encryption";
        public const string DDPENewRegValueName = "Enabled";

        // Older encryption client (Windows version): the decrypt policy value and its expected length.
        public const string DDPEPreWinKey = @"SYSTEM\CurrentControlSet\Services\CmgShield\Parameters";
        public const string DDPEWinValueName = "CmgDecryptPolicy";
        public const int DDPEWinValueLen = 32;

        // Older encryption client: its shield state.
        public const string CmgPreShieldRegKey = @"SYSTEM\CurrentControlSet\Services\CmgShield\Parameters";
        public const string CmgPreShieldRegKeyValueName = "CmgState";

        // The installed SOS version, in the 32-bit registry view.
        public const string SOS_HKLM_Regsitry_Entry = @"SOFTWARE\Torritix\SARemediation\SOS";
        public const string SOSVersion = "Version";
    }
}
