namespace TelemetryWrapper
{
    /// <summary>
    /// The telemetry backend's view of who posts: each program posts as one agent.
    /// </summary>
    public static class TelemetryBackend
    {
        public enum AgentEnum
        {
            Support_Assist,
            FIVEENHANCED
        }
    }
}
