using System;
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
    }
}
