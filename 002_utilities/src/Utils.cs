using System;
using System.Security.Principal;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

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
            using (MD5 hasher = MD5.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                string fileMd5 = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", string.Empty);
                return string.Equals(fileMd5, md5.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
