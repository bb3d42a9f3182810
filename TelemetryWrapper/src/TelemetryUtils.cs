using LogWrapper;
using TorritixExcaliburShare;

namespace TelemetryWrapper
{
    /// <summary>
    /// What TelemetryUtility does with the service: post the events the agent or PostOnce left
    /// queued in the main OS.
    /// </summary>
    public class TelemetryUtils
    {
        public string GetEventPath()
        {
            return TelemetryPathInfo.TelemetryFolderInMainOS;
        }

        public void RunCommonEvent()
        {
            Logger.Info(string.Format("TelemetryUtils: posting {0} queued events", TelemetryService.Instance.QueuedCount()));
            TelemetryService.Instance.StartSending();
        }

        public void StopFromUtility()
        {
            TelemetryService.Instance.Stop();
            Logger.Info(string.Format("TelemetryUtils: stopped, {0} events left queued", TelemetryService.Instance.QueuedCount()));
        }
    }
}
