/*
 * Reads and edits the Windows registry, both the live registry and hive files that belong to
 * another Windows installation. For offline reads, a hive file under Windows\System32\config on
 * the given drive is mounted with RegLoadKey at HKEY_USERS\OfflineTempHiveRoot and read through
 * Registry.Users. All the offline readers share that one mount point, so they work in a fixed
 * order: unload, load, read, then unload again in a finally block. Mounting and unmounting first
 * enable SeBackupPrivilege and SeRestorePrivilege on the current process. The live-registry
 * helpers take an open RegistryKey or a full key path, match names case-insensitively, and mostly
 * report failure as false or null instead of throwing.
 */
using Microsoft.Win32;
using NativeWrapper;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;

namespace utilities
{
    public class RegistryHelper
    {
        /// <summary>
        /// RunOnce key under HKEY_LOCAL_MACHINE. The startup methods write name-to-command entries
        /// here, and Windows runs them at the next logon and then removes them.
        /// </summary>
        private const string APP_RUNONCE_SUBKEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        /// <summary>
        /// Predefined HKEY_USERS root handle value passed to the native RegLoadKey and RegUnLoadKey
        /// calls. Offline hives are mounted beneath it.
        /// </summary>
        const uint HKU = 0x80000003;
        /// <summary>
        /// Single mount point under HKEY_USERS used by every offline method. Loads there do not
        /// nest, so each method unloads whatever is mounted before loading its own hive.
        /// </summary>
        public const string TempOfflineHiveRootName = "OfflineTempHiveRoot";
        /// <summary>
        /// Predefined HKEY_LOCAL_MACHINE root handle value. Only the UnLoadOfflineHive overload
        /// that takes a list of subkey names uses it.
        /// </summary>
        const uint HKEY_LOCAL_MACHINE = 0x80000002;

        #region QueryData from offline hive
        /// <summary>
        /// Relative path joined to the drive letter to reach the folder that holds the system hive
        /// files.
        /// </summary>
        private const string SystemConfigPath = @"Windows\System32\config";
        private const string SoftwareRegistryFile = "Software";
        /// <summary>
        /// Path inside the Software hive. Because the hive file itself becomes the mounted root,
        /// the path omits the leading SOFTWARE segment seen in the live registry:
        /// HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList becomes
        /// HKU\OfflineTempHiveRoot\Microsoft\Windows NT\CurrentVersion\ProfileList.
        /// </summary>
        private const string RegProfileListPath = @"Microsoft\Windows NT\CurrentVersion\ProfileList";
        private const string ProfilesDirectoryItemName = "ProfilesDirectory";

        /// <summary>
        /// Query ProfilesDirectory value of specified drive letter
        /// </summary>
        /// <param name="offlineOSDriveLetter">OS drive letter of offline OS</param>
        /// <returns></returns>
        public static string QueryProfilesDirectoryFromOfflineRegistry(string offlineOSDriveLetter)
        {
            // Reads the ProfilesDirectory value under ProfileList of the offline Software hive,
            // and returns null on any failure.
            return QueryItemValueFromOfflineRegistry(offlineOSDriveLetter, ProfilesDirectoryItemName);
        }

        /// <summary>
        /// Query item value of specified OS
        /// </summary>
        /// <param name="oSDriveLetter">OS drive letter</param>
        /// <param name="itemName">Item name</param>
        public static string QueryItemValueFromOfflineRegistry(string oSDriveLetter, string itemName)
        {
            // Stays null unless the value is found. Every failure path below also yields null, so
            // callers cannot tell a missing value from a load error by the result alone.
            string itemValus = null;
            try
            {
                // Find software file
                string softwareFile = Path.Combine(oSDriveLetter, SystemConfigPath, SoftwareRegistryFile); // @"I:\Windows\System32\config\SOFTWARE";

                // Clears a hive left at the shared mount point by an earlier load, so the load
                // below starts from an empty slot. The result is ignored because nothing may be
                // mounted at all.
                UnLoadOfflineHive();
                // Load the thus acquired Software hive under the name “OfflineTempHiveRoot”
                if (!LoadOfflineHive(softwareFile))
                {
                    LogWrapper.Logger.Error(@"[RegistryHelper][LoadOfflineHive] try to load offline hive """ + (softwareFile ?? string.Empty) + @""" failed!");
                    return null;
                }

                // Opens read-only below the mounted root. Whatever itemName is, it is always
                // looked up in the fixed ProfileList key.
                using (RegistryKey rk = Registry.Users.OpenSubKey(Path.Combine(TempOfflineHiveRootName, RegProfileListPath), false))
                {
                    if (rk == null)
                    {
                        LogWrapper.Logger.Error($@"Unable to locate the following registry key: {RegProfileListPath}");
                        return null;
                    }
                    // Query the corresponding key, which among other things will contain an entry called ProfilesDirectory
                    itemValus = rk.GetValue(itemName)?.ToString();
                    // GetValue returns null when the value is absent. ToString turns any found
                    // kind into text, and a REG_EXPAND_SZ comes back with its %variables% expanded
                    // using the running system's environment.
                    if (itemValus == null)
                    {
                        LogWrapper.Logger.Error($@"There is no item with name ""{itemName ?? string.Empty}"" under the registry key: ""{RegProfileListPath}""!");
                    }
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error($@"Failed to get the value of item ""{itemName ?? string.Empty}"" under the registry key: ""{RegProfileListPath}"" due to error: {e}");
                itemValus = null;
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the hive file is
                // released. When the load failed, this call finds nothing to unload.
                UnLoadOfflineHive();
            }
            return itemValus;
        }

        /// <summary>
        /// Query items values of specified OS
        /// </summary>
        /// <param name="oSDriveLetter">OS drive letter</param>
        /// <param name="keyName">Name of registy key</param>
        /// <param name="itemNames">Registry item names</param>
        public static StringDictionary QueryItemsValuesFromOfflineRegistry(string oSDriveLetter, string keyName, params string[] itemNames)
        {
            // StringDictionary compares keys case-insensitively, which affects the duplicate
            // handling below.
            StringDictionary itemDicts = new StringDictionary();

            try
            {
                // Validation failures return null rather than an empty dictionary. A successful
                // call always returns at least one entry, because at least one name survives the
                // filter and every surviving name is added.
                if (string.IsNullOrWhiteSpace(oSDriveLetter))
                {
                    LogWrapper.Logger.Error("[QueryItemsValuesFromOfflineRegistry]main OS drive letter cannot be null or pure whitespaces!");
                    return null;
                }
                if (string.IsNullOrWhiteSpace(keyName))
                {
                    LogWrapper.Logger.Error("[QueryItemsValuesFromOfflineRegistry]name of registry key to search cannot be null or pure whitespaces!");
                    return null;
                }
                if (itemNames == null || itemNames.Length == 0)
                {
                    LogWrapper.Logger.Error("[QueryItemsValuesFromOfflineRegistry]No items under registry key are specified to search!");
                    return null;
                }
                // Drops null, empty and whitespace-only names. For example, {"A", " ", null}
                // leaves just {"A"}.
                var itemNameList = itemNames.Where(n => !string.IsNullOrWhiteSpace(n))?.ToList();
                if (itemNameList == null || itemNameList.Count <= 0)
                {
                    LogWrapper.Logger.Error("[QueryItemsValuesFromOfflineRegistry]No non-null items under registry key are specified to search!");
                    return null;
                }

                // Find software file
                string softwareFile = Path.Combine(oSDriveLetter, SystemConfigPath, SoftwareRegistryFile); // @"I:\Windows\System32\config\SOFTWARE"; 

                // Follows the same unload, load, read, unload order as the single-item query, but
                // here the key path comes from the caller.
                UnLoadOfflineHive();
                // Load the thus acquired Software hive under the name “OfflineTempHiveRoot”
                if (!LoadOfflineHive(softwareFile))
                {
                    LogWrapper.Logger.Error(@"[QueryItemsValuesFromOfflineRegistry] try to load offline hive """ + (softwareFile ?? string.Empty) + @""" failed!");
                    return null;
                }

                // keyName is relative to the hive root, so it must not start with SOFTWARE. For
                // example, "Microsoft\Windows NT\CurrentVersion" is a valid keyName.
                using (RegistryKey rk = Registry.Users.OpenSubKey(Path.Combine(TempOfflineHiveRootName, keyName), false))
                {
                    if (rk == null)
                    {
                        LogWrapper.Logger.Error(@"[QueryItemsValuesFromOfflineRegistry]Unable to locate the specified registry key: '" + keyName + @"'!");
                        return null;
                    }

                    foreach (var iName in itemNameList)
                    {
                        // Names are trimmed before lookup and stored trimmed as dictionary keys,
                        // so " ProductName " is read and recorded as "ProductName". The empty
                        // check cannot fire after the filter above, since a name containing
                        // non-whitespace never trims to empty.
                        string iKey = iName?.Trim();
                        if (string.IsNullOrEmpty(iKey))
                        {
                            LogWrapper.Logger.Debug("[QueryItemsValuesFromOfflineRegistry]Skipped due to item name is null!");
                            continue;
                        }

                        // Query the corresponding key, which among other things will contain an entry called itemName
                        object itemValue = rk.GetValue(iKey);
                        if (itemValue == null)
                        {
                            // A missing value is recorded as an empty string. The map therefore
                            // does not distinguish a missing value from an empty REG_SZ; only the
                            // log does.
                            itemDicts.Add(iKey, string.Empty);
                            LogWrapper.Logger.Error(@"[QueryItemsValuesFromOfflineRegistry]There is no item with name """ + iKey + @""" under the registry key: """ + keyName + @"""!");
                        }
                        else
                        {
                            // Add throws when the key is already present. Keys are trimmed and
                            // case-insensitive, so names such as "Path" and " path" collide, the
                            // catch below runs, and the whole result becomes null.
                            itemDicts.Add(iKey, itemValue.ToString());
                        }
                    }
                }
                // The finally block still unloads the hive after this return.
                return itemDicts;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error($@"[QueryItemsValuesFromOfflineRegistry]Failed to get the value of items under the registry key: ""{keyName ?? string.Empty}"" due to error: {e}");
                itemDicts = null;
            }
            finally
            {
                UnLoadOfflineHive();
            }
            return itemDicts;
        } 

        #endregion

        
        /// <summary>
        /// valid example:
        /// System.Tuple[] tuples = new System.Tuple[3];
        /// tuples[0] = new System.Tuple&lt;string, RegistryHive, RegistryView&gt;("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options", RegistryHive.LocalMachine, RegistryView.Registry64);
        /// tuples[1] = new System.Tuple&lt;string, RegistryHive, RegistryView&gt;("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options\\efi64shell.exe", RegistryHive.LocalMachine, RegistryView.Registry64);
        /// tuples[2] = new System.Tuple&lt;string, RegistryHive, RegistryView&gt;("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Image File Execution Options\\efi32shell.exe\\Debugger", RegistryHive.LocalMachine, RegistryView.Registry64);
        /// RegistryHelper.DeleteRegistry(tuples);
        /// </summary>
        /// <param name="tuples"></param>
        public static void DeleteRegistry(System.Tuple<string, RegistryHive, RegistryView>[] tuples)
        {
            // Each tuple holds a full key path, its hive and its view. The last path segment is
            // tried first as a subkey of its parent, then as a value. In the summary example,
            // tuples[1] splits into the Image File Execution Options parent and "efi64shell.exe",
            // whose whole tree is deleted if that subkey exists. tuples[2] ends in "Debugger",
            // which is deleted as a value if present. Paths matching neither are skipped without
            // notice.
            if (tuples == null || tuples.Length == 0)
            {
                return;
            }

            RegistryKey registryKey = null;
            string value = "";
            foreach (System.Tuple<string, RegistryHive, RegistryView> tuple in tuples)
            {
                // ExistRegistry hands back the writable parent key it opened, which is closed
                // after the switch whatever the outcome. Failures of the delete calls are ignored
                // here.
                switch (ExistRegistry(out registryKey, out value, tuple.Item1, tuple.Item2, tuple.Item3))
                {
                    case RegistryType.SubKey:
                        DeleteSubKey(registryKey, value);
                        break;
                    case RegistryType.Value:
                        DeleteValue(registryKey, value);
                        break;
                    case RegistryType.None:
                        break;
                }

                if (registryKey != null)
                {
                    registryKey.Close();
                }
                value = "";
            }
        }

        /// <summary>
        /// Outcome of looking up a path's last segment under its parent. SubKey wins when a name is
        /// both a subkey and a value, because GetType checks subkeys first.
        /// </summary>
        enum RegistryType
        {
            SubKey = 0,
            Value = 1,
            None = 2,
        }

        /// <summary>
        /// Splits at the last backslash, so "A\B\C" gives parent "A\B" and value "C". A path
        /// without a backslash makes LastIndexOf return -1; Substring(0, -1) then throws and both
        /// outputs become empty. A trailing backslash yields an empty value.
        /// </summary>
        private static void ParseRegistryKey(string registryKey, out string parentKey, out string value)
        {
            if (string.IsNullOrWhiteSpace(registryKey))
            {
                parentKey = value = "";
                return;
            }

            int index = 0;
            try
            {
                index = registryKey.LastIndexOf("\\");
                parentKey = registryKey.Substring(0, index);
                value = registryKey.Substring(index + 1);
            }
            catch (Exception)
            {
                parentKey = value = "";
            }
        }

        /// <summary>
        /// Returns None when the path is blank, the parent cannot be opened, or the last segment
        /// matches nothing. In that last case existRegistryKey is still open and must be closed by
        /// the caller, as DeleteRegistry does.
        /// </summary>
        private static RegistryType ExistRegistry(out RegistryKey existRegistryKey, out string value, string registryKey, RegistryHive registryHive = RegistryHive.LocalMachine, RegistryView registryView = RegistryView.Registry64)
        {
            existRegistryKey = null;
            value = "";
            if (string.IsNullOrWhiteSpace(registryKey))
            {
                return RegistryType.None;
            }

            string parentKey = "";
            ParseRegistryKey(registryKey, out parentKey, out value);

            existRegistryKey = OpenRegistry(parentKey, registryHive, registryView);
            if (existRegistryKey == null)
            {
                return RegistryType.None;
            }

            return GetType(existRegistryKey, value);
        }

        /// <summary>
        /// Opens the subkey writable because the key is handed on for deletion. It returns null
        /// when the path does not exist.
        /// </summary>
        private static RegistryKey OpenRegistry(string name, RegistryHive registryHive = RegistryHive.LocalMachine, RegistryView registryView = RegistryView.Registry64)
        {
            return RegistryKey.OpenBaseKey(registryHive, registryView).OpenSubKey(name, true);
        }

        /// <summary>
        /// Lists the top-level subkey names of the given hive and view, such as SOFTWARE and SYSTEM
        /// under HKLM. Returns null if opening or listing throws.
        /// </summary>
        public static string[] GetRegistryBaseKeyNames(RegistryHive registryHive = RegistryHive.LocalMachine, RegistryView registryView = RegistryView.Registry64)
        {
            string[] topSubKeyNames = null;
            try
            {
                using (RegistryKey existRegistryKey = RegistryKey.OpenBaseKey(registryHive, registryView))
                {
                    topSubKeyNames = existRegistryKey.GetSubKeyNames();
                    LogWrapper.Logger.WarnIf(topSubKeyNames == null, $@"Cannot obtain valid base registry values from Registry Hive is:{registryHive} and RegistryView is:{registryView}");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(@"Failed to obtained base registry with exception: " + ex);
            }
            return topSubKeyNames;
        }

        /// <summary>
        /// Both checks are case-insensitive linear scans, with subkeys scanned before values. That
        /// order decides the result when a name exists as both.
        /// </summary>
        private static RegistryType GetType(RegistryKey registry, string value)
        {
            if (registry == null)
            {
                return RegistryType.None;
            }

            foreach(string keyString in registry.GetSubKeyNames())
            {
                if (string.Compare(keyString, value, true) == 0)
                {
                    return RegistryType.SubKey;
                }
            }

            foreach (string keyString in registry.GetValueNames())
            {
                if (string.Compare(keyString, value, true) == 0)
                {
                    return RegistryType.Value;
                }
            }

            return RegistryType.None;
        }

        /// <summary>
        /// DeleteSubKeyTree is called with throwOnMissingSubKey false, so a missing subkey still
        /// returns true. False comes only from blank input or an exception such as access denied.
        /// </summary>
        public static bool DeleteSubKey(RegistryKey registryKey, string value)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            bool ret = false;
            try
            {
                registryKey.DeleteSubKeyTree(value, false);
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// DeleteValue is called with throwOnMissingValue false, so deleting an absent value
        /// reports success.
        /// </summary>
        public static bool DeleteValue(RegistryKey registryKey, string value)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            bool ret = false;
            try
            {
                registryKey.DeleteValue(value, false);
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// There is no null check: a null key throws inside the try and yields false. The value is
        /// always written as REG_SZ, replacing any existing value of that name.
        /// </summary>
        public static bool AddKeyStringValue(RegistryKey registryKey, string name, string value)
        {
            try
            {
                registryKey.SetValue(name, value, RegistryValueKind.String);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Passes throwOnMissingValue true, so unlike DeleteValue a missing name counts as failure
        /// and returns false.
        /// </summary>
        private static bool DeleteKeyStringValue(RegistryKey registryKey, string name)
        {
            try
            {
                registryKey.DeleteValue(name, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Writes to RunOnce, so the entry applies to the next logon only. When the key cannot be
        /// found, OpenSubKey returns null and AddKeyStringValue turns that into false.
        /// </summary>
        public static bool AddAppToStartup(string appName, string appExePath)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(APP_RUNONCE_SUBKEY, true))
                {
                    return AddKeyStringValue(rk, appName, appExePath);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Performs the same write as AddAppToStartup: the name is mapped to the path as REG_SZ
        /// under HKLM RunOnce.
        /// </summary>
        public static bool AddLocalMachineRunOnce(string appName, string appExePath)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(APP_RUNONCE_SUBKEY, true))
                {
                    return AddKeyStringValue(rk, appName, appExePath);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the entry by name. Returns false when the entry is absent or the key cannot be
        /// opened writable.
        /// </summary>
        public static bool RemoveAppFromStartup(string appName)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(APP_RUNONCE_SUBKEY, true))
                {
                    return DeleteKeyStringValue(rk, appName);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Both privileges are needed to load and unload hives, and they are requested again on
        /// every load or unload. The &amp;&amp; short-circuits, so SeRestorePrivilege is not
        /// requested if SeBackupPrivilege fails, and a false result blocks the native call.
        /// </summary>
        private static bool enableOfflineRegistryPrivilege()
        {
            IntPtr processHandle = WinAPI.GetCurrentProcess();

            return ProcessHelper.AdjustProcessTokenPrivileges(processHandle, "SeBackupPrivilege")
                && ProcessHelper.AdjustProcessTokenPrivileges(processHandle, "SeRestorePrivilege");
        }

        /// <summary>
        /// Load an offline hive to the subkey "OfflineTempHiveRoot" of HKEY_USERS
        /// </summary>
        /// <param name="offlineHiveFilePath">The full path of the offline registry hive file, e.g. C:\Windows\System32\Config\SOFTWARE</param>
        /// <returns>True if succeed, false if failed</returns>
        public static bool LoadOfflineHive(string offlineHiveFilePath)
        {
            try
            {
                bool result = false;
                // No load is attempted when the privileges cannot be enabled or the file does not
                // exist; both cases return false.
                if (enableOfflineRegistryPrivilege() && File.Exists(offlineHiveFilePath))
                {
                    // Mounts the file at HKEY_USERS\OfflineTempHiveRoot. A nonzero return code is
                    // a Win32 error and means nothing was mounted.
                    int returnCode = WinAPI.RegLoadKey(HKU, TempOfflineHiveRootName, offlineHiveFilePath);
                    LogWrapper.Logger.ErrorIf(returnCode == 0, "RegLoadKey return failed with code: " + returnCode);
                    result = returnCode == 0;
                }
                LogWrapper.Logger.ErrorIf(result, "Cannot load offline registry hive!");
                return result;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to load offline registry hive with exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Unload offline hives from the specified subkeys of HKEY_LOCAL_MACHINE
        /// </summary>
        /// <param name="subKeyNames">The names of the subkeys under HKEY_LOCAL_MACHINE where the offline hives were loaded to</param>
        /// <returns>True if succeed, false if failed</returns>
        public static bool UnLoadOfflineHive(string[] subKeyNames)
        {
            // A null or empty list is treated as nothing to do and reports success.
            if (subKeyNames == null || subKeyNames.Length == 0)
            {
                return true;
            }

            try
            {
                bool result = false;
                if (enableOfflineRegistryPrivilege())
                {
                    // Unloads the names in order from HKEY_LOCAL_MACHINE, not from the HKEY_USERS
                    // mount point used elsewhere. The loop stops at the first nonzero return code,
                    // so any keys after a failure stay loaded, and result reflects the last
                    // attempt. If the privileges cannot be enabled, result stays false.
                    foreach (string subKeyName in subKeyNames)
                    {
                        int returnCode = WinAPI.RegUnLoadKey(HKEY_LOCAL_MACHINE, subKeyName);
                        LogWrapper.Logger.ErrorIf(returnCode == 0, $@"RegistryHelper.UnLoadOfflineHive:RegUnLoadKey return failed with code:{returnCode}");
                        result = returnCode == 0;
                        if (returnCode != 0)
                        {
                            break;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error($@"RegistryHelper.UnLoadOfflineHive:Failed to unload offline registry hive with exception:{ex}");
                return false;
            }
        }

        /// <summary>
        /// Unload the offline hive from the subkey "OfflineTempHiveRoot" of HKEY_USERS
        /// </summary>
        /// <returns>True if succeed, false if failed</returns>
        public static bool UnLoadOfflineHive()
        {
            // Unloads whatever hive sits at the shared mount point. Any nonzero return code yields
            // false, which is why callers ignore the result of the unload they run before loading.
            try
            {
                bool result = false;
                if (enableOfflineRegistryPrivilege())
                {
                    int returnCode = WinAPI.RegUnLoadKey(HKU, TempOfflineHiveRootName);
                    LogWrapper.Logger.ErrorIf(returnCode == 0, "RegUnLoadKey return failed with code: " + returnCode);
                    result = returnCode == 0;
                }
                LogWrapper.Logger.ErrorIf(result, "Cannot unload offline registry hive!");
                return result;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("Failed to unload offline registry hive with exception: " + ex);
                return false;
            }
        }

        /// <summary>
        /// CreateSubKey opens the subkey if it already exists, so an existing key also returns
        /// true. The returned handle is closed at once because only the key's existence matters.
        /// </summary>
        public static bool CreateSubKey(RegistryKey registryKey, string name)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            try
            {
                registryKey.CreateSubKey(name).Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// kind is matched case-insensitively against six names. An unrecognised kind writes
        /// nothing and still returns true. A blank value is rejected even for String, so an empty
        /// string cannot be written this way.
        /// </summary>
        public static bool SetKeyValue(RegistryKey registryKey, string name, string value, string kind)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(name) || 
                string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            try
            {
                if (string.Compare(kind, "String", true) == 0)
                {
                    registryKey.SetValue(name, value, RegistryValueKind.String);
                }
                else if (string.Compare(kind, "ExpandString", true) == 0)
                {
                    registryKey.SetValue(name, value, RegistryValueKind.ExpandString);
                }
                else if (string.Compare(kind, "Binary", true) == 0)
                {
                    // Converts the text to bytes with Encoding.Default, the same encoding
                    // IsKeyValueEqual uses to read it back.
                    registryKey.SetValue(name, Encoding.Default.GetBytes(value), RegistryValueKind.Binary);
                }
                else if (string.Compare(kind, "DWord", true) == 0)
                {
                    // Parses the text as unsigned, so values up to 4294967295 are accepted, then
                    // reinterprets the result as int. For example, "4294967295" is stored as -1,
                    // which is 0xFFFFFFFF. Negative text, or text above that range, throws and
                    // returns false.
                    registryKey.SetValue(name, unchecked((int)UInt32.Parse(value)), RegistryValueKind.DWord);
                }
                else if (string.Compare(kind, "MultiString", true) == 0)
                {
                    // Comma-separated text becomes the string array, so "a,b,c" gives three
                    // entries. No element can itself contain a comma.
                    registryKey.SetValue(name, value.Split(','), RegistryValueKind.MultiString);
                }
                else if (string.Compare(kind, "QWord", true) == 0)
                {
                    // Parses the text as signed 64-bit, so the accepted range is Int64's, unlike
                    // the unsigned DWord parse.
                    registryKey.SetValue(name, Int64.Parse(value), RegistryValueKind.QWord);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the raw value without expanding %variables%, so an ExpandString keeps its
        /// placeholders. It writes the value under the new name with the same kind, overwriting any
        /// existing value of that name, then deletes the old one. A missing source name makes
        /// GetValueKind throw, which returns false.
        /// </summary>
        public static bool RenameValue(RegistryKey registryKey, string valueName, string newValueName)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(valueName) ||
                string.IsNullOrWhiteSpace(newValueName))
            {
                return false;
            }

            try
            {
                object value = registryKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                RegistryValueKind kind = registryKey.GetValueKind(valueName);
                registryKey.SetValue(newValueName, value, kind);
                registryKey.DeleteValue(valueName, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies first and deletes only after a successful copy, so a failed copy leaves the
        /// original in place. A partly filled new key may remain.
        /// </summary>
        public static bool RenameSubKey(RegistryKey registryKey, string subKeyName, string newSubKeyName)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(subKeyName) ||
                string.IsNullOrWhiteSpace(newSubKeyName))
            {
                return false;
            }

            try
            {
                if (CopyKey(registryKey, subKeyName, newSubKeyName))
                {
                    // This overload throws if the subkey has vanished in the meantime. The catch
                    // turns that into false even though the copy already exists.
                    registryKey.DeleteSubKeyTree(subKeyName);
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the new key under the same parent, or opens it if it already exists, and opens
        /// the source read-only. RecurseCopyKey closes both handles.
        /// </summary>
        public static bool CopyKey(RegistryKey registryKey, string keyNameToCopy, string newKeyName)
        {
            try
            {
                RegistryKey newKey = registryKey.CreateSubKey(newKeyName);
                return RecurseCopyKey(registryKey.OpenSubKey(keyNameToCopy), newKey);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies values with their kinds first, then each subkey depth-first. Each call closes the
        /// two keys it receives, so the child handles opened in the loop are closed by the
        /// recursive call.
        /// </summary>
        private static bool RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            try
            {
                foreach (var valueName in sourceKey.GetValueNames())
                {
                    object objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    RegistryValueKind valKind = sourceKey.GetValueKind(valueName);
                    destinationKey.SetValue(valueName, objValue, valKind);
                }

                bool copied = true;
                foreach (var sourceSubKeyName in sourceKey.GetSubKeyNames())
                {
                    var sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName);
                    var destSubKey = destinationKey.CreateSubKey(sourceSubKeyName);
                    // The recursive call comes before the &&, so every subkey is still copied
                    // after an earlier failure. copied ends false if any branch failed.
                    copied = RecurseCopyKey(sourceSubKey, destSubKey) && copied;
                }
                sourceKey.Close();
                destinationKey.Close();
                return copied;
            }
            catch (Exception)
            {
                sourceKey.Close();
                destinationKey.Close();
                return false;
            }
        }

        /// <summary>
        /// Scans only the direct child names, case-insensitively. A path such as "a\b" never
        /// matches, because child names contain no backslash.
        /// </summary>
        public static bool IsSubKeyExist(RegistryKey registryKey, string subkey)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(subkey))
            {
                return false;
            }

            try
            {
                foreach (string keyString in registryKey.GetSubKeyNames())
                {
                    if (string.Compare(keyString, subkey, true) == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Matches value names case-insensitively by a linear scan. The default unnamed value is
        /// never matched, because a blank key is rejected above.
        /// </summary>
        public static bool IsKeyValueExist(RegistryKey registryKey, string key)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            try
            {
                foreach (string keyString in registryKey.GetValueNames())
                {
                    if (string.Compare(keyString, key, true) == 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Returns true only if the value exists, its kind equals kind (compared
        /// case-insensitively), and its data matches value in the same text form SetKeyValue
        /// accepts. Kinds outside the six handled below fall through to false.
        /// </summary>
        public static bool IsKeyValueEqual(RegistryKey registryKey, string keyname, string value, string kind)
        {
            if (registryKey == null || string.IsNullOrWhiteSpace(keyname) ||
                string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(kind))
            {
                return false;
            }

            try
            {
                if (RegistryHelper.IsKeyValueExist(registryKey, keyname))
                {
                    string realKind = null;
                    // The raw read keeps %variables% unexpanded, so an ExpandString is compared
                    // exactly as stored.
                    object realValueObj = registryKey.GetValue(keyname, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

                    if (registryKey.GetValueKind(keyname) == RegistryValueKind.String)
                    {
                        realKind = "String";
                        // String and ExpandString data compare case-insensitively. The Binary and
                        // MultiString branches below use ordinal == and are case-sensitive.
                        if ((string.Compare(kind, realKind, true) == 0)
                            && (string.Compare(value, (string)realValueObj, true) == 0))
                        {
                            return true;
                        }
                    }
                    else if (registryKey.GetValueKind(keyname) == RegistryValueKind.ExpandString)
                    {
                        realKind = "ExpandString";
                        if ((string.Compare(kind, realKind, true) == 0)
                            && (string.Compare(value, (string)realValueObj, true) == 0))
                        {
                            return true;
                        }
                    }
                    else if (registryKey.GetValueKind(keyname) == RegistryValueKind.Binary)
                    {
                        realKind = "Binary";
                        if ((string.Compare(kind, realKind, true) == 0)
                            && (value == Encoding.Default.GetString((byte[])realValueObj)))
                        {
                            return true;
                        }
                    }
                    else if (registryKey.GetValueKind(keyname) == RegistryValueKind.DWord)
                    {
                        // The stored int is reinterpreted as uint, matching SetKeyValue. A stored
                        // 0xFFFFFFFF reads as -1, becomes 4294967295, and so equals "4294967295".
                        // Unparsable text throws and returns false.
                        realKind = "DWord";
                        if ((string.Compare(kind, realKind, true) == 0)
                            && (UInt32.Parse(value) == (UInt32)(Int32)realValueObj))
                        {
                            return true;
                        }
                    }
                    else if (registryKey.GetValueKind(keyname) == RegistryValueKind.MultiString)
                    {
                        // The stored array is joined with commas and no spaces, so {"a","b"}
                        // matches only "a,b".
                        realKind = "MultiString";
                        if ((string.Compare(kind, realKind, true) == 0)
                            && (value == string.Join(",", (string[])realValueObj)))
                        {
                            return true;
                        }
                    }
                    else if (registryKey.GetValueKind(keyname) == RegistryValueKind.QWord)
                    {
                        realKind = "QWord";
                        if ((string.Compare(kind, realKind, true) == 0)
                            && (Int64.Parse(value) == (Int64)realValueObj))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns null immediately when Utils.IsReleaseBuild() is true. In that case the hive is
        /// never loaded.
        /// </summary>
        public static Object GetOfflineHiveValue(string hivePath, string keyName, string name)
        {
            object result = null;

            if (Utils.IsReleaseBuild())
            {
                return result;
            }

            LogWrapper.Logger.Info("RegistryHelper GetOfflineHiveValue, path is " + hivePath + ", keyname is " + keyName + ", name is " + name);
            // A blank hivePath skips loading and reads whatever is currently mounted at the shared
            // mount point. The finally block still unloads it.
            if(!string.IsNullOrWhiteSpace(hivePath) && !LoadOfflineHive(hivePath))
            {
                LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey, Try to load hive failed: " + hivePath);
                return result;
            }

            RegistryKey registryKey = null;
            try
            {
                // keyName is relative to the mounted hive root. The key is opened writable even
                // though it is only read.
                registryKey = Registry.Users.OpenSubKey(Path.Combine(TempOfflineHiveRootName, keyName), true);
                if (registryKey != null)
                {
                    // GetValue returns the .NET type that matches the value's kind, such as
                    // string, int or byte[], or null when the value is absent.
                    result = registryKey.GetValue(name);
                    LogWrapper.Logger.Info($@"RegistryHelper GetOfflineHiveValue, result is {result}");
                }
                else
                {
                    LogWrapper.Logger.Warn($@"RegistryHelper GetOfflineHiveValue, registryKey is null!");
                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error("RegistryHelper GetOfflineHiveKey exception, message is " + ex);
                result = null;
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
                // Unloads even when this call loaded nothing, as with a blank hivePath.
                UnLoadOfflineHive();
            }
            return result;
        }
    }
}
