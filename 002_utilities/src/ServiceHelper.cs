using System;
using System.Linq;
using System.ServiceProcess;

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
