using System;
using System.Security.Principal;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace utilities
{
    public static class Utils
    {
        /// <summary>
        /// True when this library was built in the Release configuration.
        /// </summary>
        public static bool IsReleaseBuild()
        {
#if DEBUG
            return false;
#else
            return true;
#endif
        }

        /// <summary>
        /// True when the current process runs as a member of the built-in Administrators group.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("IsAdministrator failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads value name under HKLM\key in the given view. Returns true only when the value exists.
        /// </summary>
        public static bool GetLocalMachineRegistryString(string key, string name, out object value, RegistryView view)
        {
            value = null;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey rk = baseKey.OpenSubKey(key, false))
                {
                    if (rk != null)
                    {
                        value = rk.GetValue(name);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("GetLocalMachineRegistryString failed for " + key + "\\" + name + ": " + ex.Message);
                value = null;
            }
            return value != null;
        }

        /// <summary>
        /// True on Cyberel-branded platforms (the platform name carries the brand). False when the
        /// platform name cannot be read.
        /// </summary>
        public static bool IsCyberel()
        {
            try
            {
                string platformName = SystemInfo.GetPlatformName();
                return platformName != null && platformName.IndexOf("Cyberel", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("IsCyberel failed to read the platform name: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes a directory whose files may be read-only. A missing directory is left as it is;
        /// any other failure throws.
        /// </summary>
        public static void DeleteReadOnlyDirectory(string path, bool recursive)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            DirectoryInfo dir = new DirectoryInfo(path);
            foreach (FileInfo file in dir.GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                file.Attributes = FileAttributes.Normal;
            }
            dir.Delete(recursive);
        }

        /// <summary>
        /// Copies the boot configuration stores (BCD, BCD.LOG*) of the mounted ESP into destDir\BCD
        /// and returns the number of files copied.
        /// </summary>
        public static int ExportBCDFiles(string espMountPoint, string destDir)
        {
            string bootDir = Path.Combine(espMountPoint, @"EFI\Microsoft\Boot");
            string bcdDestDir = Path.Combine(destDir, "BCD");
            int count = 0;
            Directory.CreateDirectory(bcdDestDir);
            foreach (string file in Directory.GetFiles(bootDir, "BCD*"))
            {
                File.Copy(file, Path.Combine(bcdDestDir, Path.GetFileName(file)), true);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Writes the output of "reagentc /info" to outFile. Failures are logged; no file is then
        /// written.
        /// </summary>
        public static void ExportReagentcInfoOutput(string outFile)
        {
            try
            {
                File.WriteAllText(outFile, RunSystemTool("reagentc.exe", "/info"), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("ExportReagentcInfoOutput failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Mounts the image partition on mountPoint and writes the WIM files it holds (path, size,
        /// time) to outFile, then unmounts it. Throws when the partition cannot be mounted.
        /// </summary>
        public static void ExportWimsInImagePartition(string outFile, string mountPoint)
        {
            if (!PartitionHelper.TryMountPartition(PartitionHelper.CompID.Image, mountPoint))
            {
                throw new IOException("Failed to mount the image partition on " + mountPoint);
            }
            try
            {
                List<string> lines = new List<string>();
                foreach (string file in Directory.GetFiles(mountPoint, "*", SearchOption.AllDirectories))
                {
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    if (extension == ".wim" || extension == ".swm" || extension == ".esd")
                    {
                        FileInfo info = new FileInfo(file);
                        lines.Add(file.Substring(mountPoint.Length).TrimStart('\\', '/') + "\t" + info.Length + "\t" + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                File.WriteAllLines(outFile, lines, Encoding.UTF8);
            }
            finally
            {
                PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.Image, mountPoint);
            }
        }

        /// <summary>
        /// Runs a tool from the system directory and returns its exit code and standard output.
        /// </summary>
        private static string RunSystemTool(string toolName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, toolName), arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return toolName + " " + arguments + "\r\nExitCode:" + p.ExitCode + "\r\n" + output;
            }
        }

        private const string TelemetrySettingsKey = @"SOFTWARE\TORRITIX\SARemediation\Telemetry";

        /// <summary>
        /// True when the product's settings turn telemetry posting off: DWORD
        /// DisableTelemetryPosting = 1 under HKLM\SOFTWARE\TORRITIX\SARemediation\Telemetry.
        /// </summary>
        public static bool ShouldDisableTelemetryPosting()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(TelemetrySettingsKey))
            {
                return key != null && 1 == Convert.ToInt32(key.GetValue("DisableTelemetryPosting", 0));
            }
        }

        public static bool isStringEqualIgoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
