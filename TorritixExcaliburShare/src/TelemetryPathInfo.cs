using System.IO;

namespace TorritixExcaliburShare
{
    /// <summary>
    /// Where telemetry is kept in the main OS. The local folder is laid out like the support
    /// partition: events under "telemetry", the last posted event under "logs".
    /// </summary>
    public static class TelemetryPathInfo
    {
        public static readonly string LocalTelemetryFolderInMainOS = Path.Combine(MainOSContents.ExcaliburDataFolder, "Telemetry");

        public static readonly string TelemetryFolderInMainOS = Path.Combine(LocalTelemetryFolderInMainOS, "telemetry");

        public static readonly string last_Event_fullpath_mainos = Path.Combine(LocalTelemetryFolderInMainOS, "logs", "Last_Posted.xml");
    }
}
