namespace utilities
{
    public class PowerChecker
    {
        /// <summary>
        /// Below this charge a PC on battery is asked to be plugged in before updating.
        /// </summary>
        private const ushort MinBatteryPercentForUpdate = 30;

        /// <summary>
        /// True when the PC can take the update in root without running out of power: it is on
        /// AC (or has no battery), or its battery holds at least MinBatteryPercentForUpdate.
        /// </summary>
        public static bool isPowerSupportUpdate(string root)
        {
            bool supported = OSUtilities.IsPowerAcConnected() || OSUtilities.getBatteryRemaining() >= MinBatteryPercentForUpdate;
            LogWrapper.Logger.Info("isPowerSupportUpdate(" + root + "): " + supported);
            return supported;
        }
    }
}
