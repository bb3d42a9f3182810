using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using TorritixExcaliburShare;

namespace utilities
{
    public class ServiceHelper
    {
        /// <summary>
        /// False when the service is absent, not running or cannot be queried.
        /// </summary>
        public static bool IsServiceRunning(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    return sc.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Info("IsServiceRunning " + serviceName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the service and waits up to 30 seconds. True when it is stopped (or was already).
        /// </summary>
        public static bool StopServcie(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                    }
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("StopServcie " + serviceName + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sets the start type ("Disabled", "Manual" or "Automatic") with sc.exe. True when sc.exe
        /// succeeds.
        /// </summary>
        public static bool ChangeStartType(string serviceName, string startType)
        {
            string start = string.Equals(startType, "Disabled", StringComparison.OrdinalIgnoreCase) ? "disabled"
                : string.Equals(startType, "Manual", StringComparison.OrdinalIgnoreCase) ? "demand" : "auto";
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "config \"" + serviceName + "\" start= " + start)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    LogWrapper.Logger.Info("ChangeStartType " + serviceName + " to " + start + ", exit code " + p.ExitCode);
                    return p.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("ChangeStartType " + serviceName + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts the silent uninstall (msiexec /x) of the agent, the installed program named like
        /// the agent service from the product's publisher. Returns the uninstall process, or null
        /// when the agent is not installed or the uninstall cannot start.
        /// </summary>
        public static Process UninstallAgentFunc()
        {
            try
            {
                string productCode = ProgramInfo.FindInstalled(MainOSContents.WinServiceAppName, MainOSContents.Publisher, RegistryView.Registry64, RegistryView.Registry32)
                    .Select(p => p.Key).FirstOrDefault();
                if (productCode != null)
                {
                    LogWrapper.Logger.Info("UninstallAgentFunc: uninstalling " + productCode);
                    return Process.Start(new ProcessStartInfo("msiexec.exe", "/x " + productCode + " /qn /norestart")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                }
                LogWrapper.Logger.Info("UninstallAgentFunc: the agent is not installed");
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("UninstallAgentFunc failed: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Finds the installed service serviceName. False when it is not installed or the service
        /// list cannot be read.
        /// </summary>
        public static bool GetService(string serviceName, out ServiceController sc)
        {
            sc = null;
            try
            {
                sc = ServiceController.GetServices().FirstOrDefault(s => string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Info("GetService " + serviceName + ": " + ex.Message);
            }
            return sc != null;
        }
    }
}
