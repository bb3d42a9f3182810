using System;
using SystemHelper;

namespace utilities
{
    /// <summary>
    /// The machine's identity from SMBIOS, read through SystemHelper.
    /// </summary>
    public static class SMbios_utils
    {
        /// <summary>
        /// The BIOS platform ID (OEM string "1"); null when the firmware table can't be read.
        /// </summary>
        public static string getPlatformID()
        {
            try
            {
                return TorritixSystemInfo.Instance.GetBiosPlatformID();
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("getPlatformID failed: " + e.Message);
                return null;
            }
        }
    }
}
