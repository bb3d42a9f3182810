/*
 * Loads a flat name/value XML settings file into a case-insensitive dictionary held by one lazily
 * created instance, and answers typed lookups from it. GetInstace creates the instance under a
 * lock, and its constructor does the first Reload. Reload builds a fresh dictionary and swaps it
 * in whole. A missing file leaves an empty set, and every getter then returns its default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using LogWrapper;
using TorritixExcaliburShare;

namespace utilities
{
    /// <summary>
    /// The system settings file the backend ships to the main OS
    /// (ProgramData\Torritix\SARemediation\settings\sys_settings_win.xml):
    /// &lt;settings&gt;&lt;setting name="key"&gt;value&lt;/setting&gt;...&lt;/settings&gt;.
    /// Values are read from the last loaded copy; Reload reads the file again.
    /// </summary>
    public class SysWinSettingsParser
    {
        public static readonly string SettingsFile = Path.Combine(MainOSContents.ExcaliburDataFolder, @"settings\sys_settings_win.xml");

        private static readonly object _lock = new object();
        private static SysWinSettingsParser _instance;
        private Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private SysWinSettingsParser()
        {
            Reload();
        }

        public static SysWinSettingsParser GetInstace()
        {
            lock (_lock)
            {
                if (_instance == null)
                {
                    _instance = new SysWinSettingsParser();
                }
                return _instance;
            }
        }

        public void Reload()
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(SettingsFile))
                {
                    foreach (XElement setting in XDocument.Load(SettingsFile).Descendants("setting"))
                    {
                        XAttribute name = setting.Attribute("name");
                        if (name != null)
                        {
                            // Setting elements are found at any depth; a later name, in any case,
                            // overwrites an earlier one, values are trimmed, and elements without
                            // a name are skipped.
                            values[name.Value] = setting.Value.Trim();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("SysWinSettingsParser.Reload failed: " + e);
            }
            // Also reached after an exception, so a load that fails midway still replaces the old
            // values with what was parsed before the error.
            _values = values;
        }

        public string GetValue(string key, string defaultValue)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public bool GetBoolValue(string key, bool defaultValue)
        {
            bool value;
            // A missing key passes null to TryParse, which fails, so the default comes back;
            // "True" parses but "1" does not.
            return bool.TryParse(GetValue(key, null), out value) ? value : defaultValue;
        }

        public int GetIntValue(string key, int defaultValue)
        {
            int value;
            // Missing, empty or non-numeric text, or a number beyond int's range, gives the
            // default.
            return int.TryParse(GetValue(key, null), out value) ? value : defaultValue;
        }
    }
}
