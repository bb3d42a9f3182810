using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace utilities
{
    public static class Utils
    {
        /// <summary>
        /// True when this library was built in the Release configuration.
        /// </summary>
        public static bool IsReleaseBuild()
        {
#if DEBUG
            return false;
#else
            return true;
#endif
        }

        /// <summary>
        /// True when the current process runs as a member of the built-in Administrators group.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("IsAdministrator failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads value name under HKLM\key in the given view. Returns true only when the value exists.
        /// </summary>
        public static bool GetLocalMachineRegistryString(string key, string name, out object value, RegistryView view)
        {
            value = null;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey rk = baseKey.OpenSubKey(key, false))
                {
                    if (rk != null)
                    {
                        value = rk.GetValue(name);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetLocalMachineRegistryString failed for " + key + "\\" + name + ": " + ex.Message);
                value = null;
            }
            return value != null;
        }
    }
}
