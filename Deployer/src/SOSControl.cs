using System;
using Microsoft.Win32;
using TorritixExcaliburShare;

namespace Deployer
{
    /// <summary>
    /// The SOS's own settings in the main OS registry.
    /// </summary>
    internal static class SOSControl
    {
        /// <summary>
        /// How many times the SOS has been enabled since its last update, beside the SOS version
        /// (32-bit view).
        /// </summary>
        private const string SosEnableTimes = "EnableTimes";

        /// <summary>
        /// A deployment brings a new SOS, so its enable count starts again at 0. A failure is
        /// only logged.
        /// </summary>
        public static void ResetSosEnableTimes()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey sosKey = baseKey.CreateSubKey(RegistryContents.SOS_HKLM_Regsitry_Entry))
                {
                    sosKey.SetValue(SosEnableTimes, 0, RegistryValueKind.DWord);
                }
                LogWrapper.Logger.Info("SOSControl.ResetSosEnableTimes() done");
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("SOSControl.ResetSosEnableTimes() failed: " + ex);
            }
        }
    }
}
