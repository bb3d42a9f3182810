using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using TelemetryWrapper;

namespace SOSDataContract
{
    /// <summary>
    /// Builds the telemetry service's configuration: who posts, where the queue and the last
    /// posted event are kept, and the backend URL from the product's registry settings.
    /// </summary>
    public static class ConfigurationData
    {
        public const string TelemetryRegKey = @"SOFTWARE\TORRITIX\SARemediation\Telemetry";
        public const string BackendUrlValueName = "BackendUrl";

        public static IDictionary<string, string> GetConfigData(CoreData.AppEnum app, string telemetryRoot, string lastPostedFile)
        {
            string url = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TelemetryRegKey))
            {
                url = key?.GetValue(BackendUrlValueName) as string;
            }
            return new Dictionary<string, string>
            {
                { TelemetryService.KeyApp, app.ToString() },
                { TelemetryService.KeyEventFile, Path.Combine(telemetryRoot, "events.xml") },
                { TelemetryService.KeyLastPostedFile, lastPostedFile },
                { TelemetryService.KeyBackendUrl, url }
            };
        }
    }
}
