using System;
using System.ComponentModel;
using NativeWrapper;

namespace SystemHelper
{
    internal static class Win32Wrapper
    {
        private const string SE_SYSTEM_ENVIRONMENT_NAME = "SeSystemEnvironmentPrivilege";

        /// <summary>
        /// Enables SeSystemEnvironmentPrivilege on the process token, which UEFI variable access
        /// needs. False when the token does not hold the privilege.
        /// </summary>
        public static bool EnableNVRAMPrivilege()
        {
            try
            {
                WinAPI.EnablePrivilege(WinAPI.GetCurrentProcess(), SE_SYSTEM_ENVIRONMENT_NAME);
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }
    }
}
