namespace SOSDataContract
{
    /// <summary>
    /// The product's applications, as the telemetry data names them.
    /// </summary>
    public static class CoreData
    {
        public enum AppEnum
        {
            SupportAssist,
            FIVEENHANCED
        }
    }
}
