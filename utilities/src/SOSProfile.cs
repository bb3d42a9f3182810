using System.Collections.Generic;

namespace utilities
{
    public static class SOSProfile
    {
        public enum SOSBASE
        {
            WINPE
        }

        /// <summary>GPT type of the TorritixSupport partition (a recovery partition).</summary>
        public const string TORRITIX_SUPPORT_RECOVERY_GUID = "{de94bba4-06d1-4d40-a16a-bfd50179d6ac}";

        /// <summary>Files the TorritixSupport partition holds, per SOS base, to be bootable.</summary>
        public static readonly Dictionary<SOSBASE, string[]> dellsupport_crit_paths = new Dictionary<SOSBASE, string[]>
        {
            { SOSBASE.WINPE, new[] { @"sources\boot.sdi", @"sources\sos.wim" } }
        };

        /// <summary>The folders that hold the SOS image and the WinRE image on their partitions.</summary>
        public static readonly string[] dsp_wim_check_paths = { @"sources" };
        public static readonly string[] wre_wim_check_paths = { @"Recovery\WindowsRE" };
    }
}
