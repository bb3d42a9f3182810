using System;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Linq;
using System.Runtime.Serialization.Json;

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

        public const string PATH_SEPARATOR_WINDOWS_STRING = "\\";
        public const string HTTP_URL_PATH_SEPARATOR = "/";

        /// <summary>
        /// The first child element of parent with the given tag; null for a null parent or none.
        /// </summary>
        public static XmlNode SelectSingleNode(XmlNode parent, string tag)
        {
            return (parent == null) ? null : parent.SelectSingleNode(tag);
        }

        /// <summary>
        /// The child elements of parent with the given tag; null for a null parent.
        /// </summary>
        public static XmlNodeList SelectNodes(XmlNode parent, string tag)
        {
            return (parent == null) ? null : parent.SelectNodes(tag);
        }

        /// <summary>
        /// XPath for every descendant "tag" below the node, optionally only those whose attribute
        /// attrName equals attrValue (or has attrName at all when attrValue is null).
        /// </summary>
        public static string MakeupAllSubFilesXPathSearchCondition(XmlNode node, string tag, string attrName = null, string attrValue = null)
        {
            string xPath = ".//" + tag;
            if (!string.IsNullOrEmpty(attrName))
            {
                xPath += (attrValue == null) ? string.Format("[@{0}]", attrName) : string.Format("[@{0}='{1}']", attrName, attrValue);
            }
            return xPath;
        }

        /// <summary>
        /// Normalises a path joined with mixed or doubled separators ("a\\b/c" gives a\b\c on
        /// Windows); a leading UNC "\\" is kept.
        /// </summary>
        public static string UnifyFileFullName(string fileFullName)
        {
            if (string.IsNullOrEmpty(fileFullName))
            {
                return fileFullName;
            }
            char sep = Path.DirectorySeparatorChar;
            string path = fileFullName.Replace('/', sep).Replace('\\', sep);
            bool isUnc = sep == '\\' && path.StartsWith(@"\\");
            string doubled = new string(sep, 2);
            while (path.Contains(doubled))
            {
                path = path.Replace(doubled, sep.ToString());
            }
            return isUnc ? sep + path : path;
        }

        /// <summary>
        /// Creates the folder that will hold the file; false when it can't be created.
        /// </summary>
        public static bool CreateFileDirectory(string fileFullName)
        {
            try
            {
                string dir = Path.GetDirectoryName(UnifyFileFullName(fileFullName));
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return true;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("CreateFileDirectory failed: " + fileFullName, e);
                return false;
            }
        }

        /// <summary>
        /// Copies (overwrites) src to dest, creating dest's folder; false on any failure.
        /// </summary>
        public static bool CopyFile(string src, string dest)
        {
            try
            {
                if (CreateFileDirectory(dest))
                {
                    File.Copy(src, dest, true);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("CopyFile failed: " + src + " -> " + dest, e);
            }
            return false;
        }

        public static bool IsCompleteHttpURL(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The OS platform the Windows manifest is published for: "x64" or "x86".
        /// </summary>
        public static string GetPlatformName()
        {
            return Environment.Is64BitOperatingSystem ? "x64" : "x86";
        }

        /// <summary>
        /// Authenticode check: the file's signature is trusted by Windows (WinVerifyTrust) and its
        /// signer is the company. False on any failure.
        /// </summary>
        public static bool IsSignedByTorritix(string file)
        {
            try
            {
                if (!File.Exists(file) || !NativeWrapper.WinTrust.VerifyEmbeddedSignature(file))
                {
                    return false;
                }
                return UpdateChecker.IsCompanyCertificate(new X509Certificate2(X509Certificate.CreateFromSignedFile(file)));
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("IsSignedByTorritix failed: " + file + " " + e.Message);
                return false;
            }
        }

        public static bool isStringEqualIgoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the file's MD5 equals md5 (hex, any case).
        /// </summary>
        public static bool isFileMD5Matched(string file, string md5)
        {
            if (string.IsNullOrEmpty(md5) || !File.Exists(file))
            {
                return false;
            }
            return string.Equals(GenerateMD5FromFile(file), md5.Trim(), StringComparison.OrdinalIgnoreCase);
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
        /// Exports the system boot configuration store (the mounted ESP's BCD, which Windows keeps
        /// open, so it is not copied) with "bcdedit /export" into destDir\BCD and returns the number
        /// of files written there (the store and its logs).
        /// </summary>
        public static int ExportBCDFiles(string espMountPoint, string destDir)
        {
            string bcdDestDir = Path.Combine(destDir, "BCD");
            Directory.CreateDirectory(bcdDestDir);
            LogWrapper.Logger.Info(RunSystemTool("bcdedit.exe", "/export \"" + Path.Combine(bcdDestDir, "BCD") + "\""));
            return Directory.GetFiles(bcdDestDir, "BCD*").Length;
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
        public static string RunSystemTool(string toolName, string arguments)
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

        public static object AsJSONObject(byte[] bytes, Type type)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return new DataContractJsonSerializer(type).ReadObject(ms);
            }
        }

        public static byte[] AsJSONBytes(object obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new DataContractJsonSerializer(obj.GetType()).WriteObject(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Lower-case hex MD5 of the bytes.
        /// </summary>
        public static string GetMD5(byte[] bytes)
        {
            return GetMD5(new MemoryStream(bytes));
        }

        private static string GetMD5(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        public static bool IsByteArrayEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null)
            {
                return a == b;
            }
            return a.SequenceEqual(b);
        }

        /// <summary>
        /// The pages (numbered from 0, pageSize bytes each) of newData that differ from oldData, each
        /// padded to a full page with pad. A missing old page counts as changed.
        /// </summary>
        public static SortedDictionary<int, List<byte>> GetModifiedBytePages(byte[] newData, byte[] oldData, int pageSize, byte pad)
        {
            SortedDictionary<int, List<byte>> pages = new SortedDictionary<int, List<byte>>();
            for (int index = 0; index * pageSize < newData.Length; index++)
            {
                List<byte> page = newData.Skip(index * pageSize).Take(pageSize).ToList();
                page.AddRange(Enumerable.Repeat(pad, pageSize - page.Count));
                bool isOldPageFull = oldData != null && oldData.Length >= (index + 1) * pageSize;
                if (!isOldPageFull || !page.SequenceEqual(oldData.Skip(index * pageSize).Take(pageSize)))
                {
                    pages.Add(index, page);
                }
            }
            return pages;
        }

        /// <summary>
        /// Neither 0.0.0.0 nor 255.255.255.255.
        /// </summary>
        public static bool IsValidIPv4AddressUInt32(UInt32 address)
        {
            return address != 0 && address != UInt32.MaxValue;
        }

        /// <summary>
        /// A 48-bit address that is neither all zeros nor broadcast.
        /// </summary>
        public static bool IsValidMacAddressUInt64(UInt64 mac)
        {
            return mac != 0 && mac < 0xFFFFFFFFFFFFUL;
        }

        /// <summary>
        /// 0x0A000002 gives "10.0.0.2".
        /// </summary>
        public static string ConvertUInt32ToIPv4String(UInt32 address)
        {
            return string.Join(".", new[] { 24, 16, 8, 0 }.Select(shift => ((address >> shift) & 0xFF).ToString()));
        }

        /// <summary>
        /// "10.0.0.2" gives 0x0A000002; text that isn't a dotted IPv4 address gives 0.
        /// </summary>
        public static UInt32 ConvertIPv4StringToUInt32(string address)
        {
            string[] parts = (address ?? string.Empty).Trim().Split('.');
            UInt32 result = 0;
            byte part;
            if (parts.Length != 4 || parts.Any(p => !byte.TryParse(p, out part)))
            {
                return 0;
            }
            foreach (string p in parts)
            {
                result = (result << 8) | byte.Parse(p);
            }
            return result;
        }

        /// <summary>
        /// 0x001A2B3C4D5E gives "00:1A:2B:3C:4D:5E".
        /// </summary>
        public static string ConvertUInt64ToMacString(UInt64 mac)
        {
            return string.Join(":", new[] { 40, 32, 24, 16, 8, 0 }.Select(shift => ((mac >> shift) & 0xFF).ToString("X2")));
        }

        /// <summary>
        /// Reads six hex bytes separated by ':' or '-' (or none); anything else gives 0.
        /// </summary>
        public static UInt64 ConvertMacStringToUInt64(string mac)
        {
            string hex = (mac ?? string.Empty).Trim().Replace(":", "").Replace("-", "");
            UInt64 result;
            if (hex.Length != 12 || !UInt64.TryParse(hex, System.Globalization.NumberStyles.AllowHexSpecifier, null, out result))
            {
                return 0;
            }
            return result;
        }

        /// <summary>
        /// True once Windows setup and OOBE have finished (HKLM\SYSTEM\Setup).
        /// </summary>
        public static bool IsInUserMode()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SYSTEM\Setup"))
            {
                return Convert.ToInt32(key?.GetValue("SystemSetupInProgress") ?? 0) == 0
                    && Convert.ToInt32(key?.GetValue("OOBEInProgress") ?? 0) == 0;
            }
        }

        /// <summary>
        /// Masks user and access-point names for logs.
        /// </summary>
        public static class ObfuscateMsg
        {
            public static string ObfuscateUsername(string userName)
            {
                return Obfuscate(userName);
            }

            public static string ObfuscateAPname(string apName)
            {
                return Obfuscate(apName);
            }

            // Keeps the first and last character: "MyHomeWifi" gives "M********i".
            private static string Obfuscate(string text)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return string.Empty;
                }
                if (text.Length <= 2)
                {
                    return new string('*', text.Length);
                }
                return text[0] + new string('*', text.Length - 2) + text[text.Length - 1];
            }
        }

        #region Hex and MD5 strings, registry reads, installed programs, plug-in counters

        /// <summary>
        /// Bytes of a hex string ("0aFF..."), or null when it is empty, of odd length or not hex.
        /// </summary>
        public static byte[] HexStrToByte(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0)
            {
                return null;
            }
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                {
                    return null;
                }
            }
            return bytes;
        }

        /// <summary>
        /// Lower-case hex MD5 of a file, or null when it cannot be read.
        /// </summary>
        public static string GenerateMD5FromFile(string file)
        {
            try
            {
                using (FileStream stream = File.OpenRead(file))
                {
                    return GetMD5(stream);
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GenerateMD5FromFile failed: " + file + ", " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The folder the product's programs are installed in (where this library is), without a
        /// trailing separator.
        /// </summary>
        public static string GetInstallPath()
        {
            return Path.GetDirectoryName(typeof(Utils).Assembly.Location);
        }

        /// <summary>
        /// Reads a registry value and its kind. False when the key or the value is missing or
        /// cannot be read.
        /// </summary>
        public static bool GetRegistryInfo(RegistryHive root, string key, string valueName, out object data, out RegistryValueKind kind, RegistryView view)
        {
            data = null;
            kind = RegistryValueKind.Unknown;
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(key))
                {
                    data = subKey?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (data == null)
                    {
                        return false;
                    }
                    kind = subKey.GetValueKind(valueName);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("GetRegistryInfo failed: " + key + "\\" + valueName + ", " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// DisplayVersion of the installed program with this DisplayName and Publisher (Uninstall
        /// entries of both registry views), or null when it is not installed.
        /// </summary>
        public static string RetrieveProgVersion(string displayName, string publisher)
        {
            return ProgramInfo.FindInstalled(displayName, publisher, RegistryView.Registry64, RegistryView.Registry32).Select(p => p.Value).FirstOrDefault();
        }

        /// <summary>
        /// True on an Alienware machine (the computer system's manufacturer or model, WMI).
        /// </summary>
        public static bool IsAlienware()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementBaseObject system in searcher.Get())
                    {
                        if ((system["Manufacturer"] + " " + system["Model"]).IndexOf("Alienware", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("IsAlienware failed: " + e.Message);
            }
            return false;
        }

        // The plug-in's counters: manifest requests made before the local manifests exist, and
        // consecutive failed manifest downloads.
        public static int GetUpdateRequestCount() { return GetPluginCount("UpdateRequestCount"); }
        public static void SetUpdateRequestCount(int count) { SetPluginCount("UpdateRequestCount", count); }
        public static int GetDownloadFailCount() { return GetPluginCount("DownloadFailCount"); }
        public static void SetDownloadFailCount(int count) { SetPluginCount("DownloadFailCount", count); }

        /// <summary>
        /// The product setting that keeps the agent service stopped and disabled.
        /// </summary>
        public static bool ShouldDisableAgentService()
        {
            return GetPluginCount("DisableAgentService") == 1;
        }

        private static int GetPluginCount(string name)
        {
            object data;
            RegistryValueKind kind;
            return GetRegistryInfo(RegistryHive.LocalMachine, UpdaterUtils.UpdaterRegKey, name, out data, out kind, RegistryView.Default) && data is int ? (int)data : 0;
        }

        private static void SetPluginCount(string name, int count)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UpdaterUtils.UpdaterRegKey))
            {
                key.SetValue(name, count, RegistryValueKind.DWord);
            }
        }

        #endregion

        #region Setup state, registry writes, temp paths, installer versions

        private const string SetupStateKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State";

        /// <summary>
        /// True once Windows setup has finished on this PC (ImageState IMAGE_STATE_COMPLETE);
        /// false during imaging, OOBE or when the state can't be read.
        /// </summary>
        public static bool IsImageComplete()
        {
            object state;
            RegistryValueKind kind;
            bool complete = GetRegistryInfo(RegistryHive.LocalMachine, SetupStateKey, "ImageState", out state, out kind, RegistryView.Registry64)
                && "IMAGE_STATE_COMPLETE".Equals(state as string, StringComparison.OrdinalIgnoreCase);
            LogWrapper.Logger.Info("IsImageComplete: " + complete);
            return complete;
        }

        /// <summary>
        /// Deletes a registry value; false when it can't be deleted (a missing value is no error).
        /// </summary>
        public static bool DelRegistry(RegistryHive root, string key, string valueName, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root, view))
                using (RegistryKey subKey = baseKey.OpenSubKey(key, true))
                {
                    subKey?.DeleteValue(valueName, false);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("DelRegistry failed: " + key + "\\" + valueName + ", " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes a registry value of kind, creating the key. False when it can't be written.
        /// </summary>
        public static bool SetRegistryInfo(RegistryHive root, string key, string valueName, object data, RegistryValueKind kind, RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(root, view))
                using (RegistryKey subKey = baseKey.CreateSubKey(key))
                {
                    subKey.SetValue(valueName, data, kind);
                    return true;
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("SetRegistryInfo failed: " + key + "\\" + valueName + ", " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A new folder path under the temp folder, named prefix plus a random part; the folder
        /// itself is not created.
        /// </summary>
        public static string GenerateRandomTempPath(string prefix)
        {
            return Path.Combine(Path.GetTempPath(), prefix + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()));
        }

        public static bool IsWhiteSpaceIncluded(string text)
        {
            return text != null && text.IndexOfAny(new[] { ' ', '\t' }) >= 0;
        }

        /// <summary>
        /// True when the installer's product version is newer than the installed program named
        /// displayName, or the program isn't installed.
        /// </summary>
        public static bool IsUpdateNeeded(string displayName, string installerFile)
        {
            string version = null;
            try
            {
                version = FileVersionInfo.GetVersionInfo(installerFile).ProductVersion;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("IsUpdateNeeded can't read the version of " + installerFile + ": " + e.Message);
            }
            return new ProgramInfo(displayName, version, null).IsUpdateNeeded();
        }

        #endregion
    }
}
