namespace utilities
{
    /// <summary>
    /// The outcome of the last deployment, written for the agent service to report.
    /// </summary>
    public class UpdateResultStatus
    {
        public string CurrentSOSVersion { get; set; }
        public string CurrentWinAppVersion { get; set; }
        public string TargetVersion { get; set; }
        public string SosStatus { get; set; }
        public string WinreStatus { get; set; }
        public string WinAppStatus { get; set; }
    }
}
