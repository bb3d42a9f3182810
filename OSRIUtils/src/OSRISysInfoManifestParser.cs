using System;
using System.IO;
using LogWrapper;

namespace OSRIUtils
{
    /// <summary>
    /// Finds the system-info manifest that the cloud OS recovery leaves on its recovery disk.
    /// </summary>
    public class OSRISysInfoManifestParser
    {
        public const string SYSINFO_FOLDER = "osri";
        public const string SYSINFO_FILE_NAME = "osri_sysinfo.xml";

        /// <summary>
        /// The manifest's path on the first ready disk other than the Windows drive that holds
        /// osri\osri_sysinfo.xml, or null when none does.
        /// </summary>
        public static string GetOSRISysInfoPathFromPluggedInDisk()
        {
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string systemRoot = String.IsNullOrEmpty(windowsDir) ? null : Path.GetPathRoot(windowsDir);
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if ((drive.DriveType != DriveType.Removable && drive.DriveType != DriveType.Fixed) || !drive.IsReady
                    || String.Equals(drive.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string manifest = Path.Combine(drive.RootDirectory.FullName, SYSINFO_FOLDER, SYSINFO_FILE_NAME);
                if (File.Exists(manifest))
                {
                    Logger.Info("Found OSRI system info manifest " + manifest);
                    return manifest;
                }
            }
            Logger.Warn("No plugged-in disk holds an OSRI system info manifest.");
            return null;
        }
    }
}
