using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace TorritixExcaliburShare
{
    /// <summary>
    /// The SOS system settings (apps\bin\sys_settings_sos.xml below the running system's root):
    /// &lt;setting name="..."&gt;value&lt;/setting&gt; elements, read once.
    /// </summary>
    public class CloudSystemSetting
    {
        public const string SettingsRelativePath = @"apps\bin\sys_settings_sos.xml";

        private static CloudSystemSetting instance;
        private static readonly object instanceLock = new object();
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static CloudSystemSetting GetInstace()
        {
            lock (instanceLock)
            {
                if (instance == null)
                {
                    instance = new CloudSystemSetting();
                }
                return instance;
            }
        }

        private CloudSystemSetting()
        {
            try
            {
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                string file = Path.Combine(root, SettingsRelativePath);
                if (!File.Exists(file))
                {
                    return;
                }
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement setting in doc.GetElementsByTagName("setting"))
                {
                    values[setting.GetAttribute("name")] = setting.InnerText.Trim();
                }
            }
            catch (Exception)
            {
                // Unreadable settings leave every value at its default.
            }
        }

        /// <summary>
        /// The value of the setting, or defaultValue when it is not set.
        /// </summary>
        public string GetValue(string key, string defaultValue)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : defaultValue;
        }
    }
}
