/*
 * Updates a WIM image on the support or WinRE partition in nested steps. StartWimUpdate mounts the
 * partition at PartitionMP. UpdateImage then mounts the WIM at ImageMP through DISM, copies
 * entries in, adds .inf drivers, runs delete nodes and registry changes, and unmounts, committing
 * only when every step succeeded. Registry work goes through WithOfflineKey, which loads one hive
 * file from the mounted image under HKLM for the length of a callback. The order is fixed:
 * partition before image, and image before hive, with each layer released in reverse in finally
 * blocks. All calls share the same fixed mount folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using LogWrapper;
using Microsoft.Dism;
using Microsoft.Win32;
using NativeWrapper;
using TorritixExcaliburShare;
using utilities;
using xmlhelper;
using xmlhelper.Result;

namespace PrisaRix
{
    /// <summary>
    /// Updates the WIM images: sources\sos.wim on the support partition (SOSWIM) and
    /// Recovery\WindowsRE\winre.wim on the WinRE partition (WINREWIM). The partition is mounted,
    /// the image is mounted through DISM, files are copied in, delete nodes and registry changes
    /// are applied (the registry ones to the image's offline hives), and the image is committed.
    /// </summary>
    public static class wiminstaller
    {
        /// <summary>
        /// Where Deployer mounts the ESP to run its delete nodes.
        /// </summary>
        public static readonly string ESPMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "installer\\wim\\esp");

        /// <summary>
        /// The partition is mounted here, and the container path is appended to this folder to find
        /// the WIM inside it.
        /// </summary>
        static readonly string PartitionMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "installer\\wim\\partition");
        /// <summary>
        /// The mounted image's root folder; InjectDrivers and WithOfflineKey resolve paths against
        /// it, so they only work while UpdateImage has the image mounted.
        /// </summary>
        static readonly string ImageMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "installer\\wim\\image");

        /// <summary>
        /// The predefined HKEY_LOCAL_MACHINE handle value, passed straight to RegLoadKey and
        /// RegUnLoadKey.
        /// </summary>
        const uint HKEY_LOCAL_MACHINE = 0x80000002;
        /// <summary>
        /// An image's hive is loaded under HKLM with this prefix and its file name, e.g.
        /// HKLM\OfflineImage_SOFTWARE.
        /// </summary>
        const string OfflineHivePrefix = "OfflineImage_";

        /// <summary>
        /// Updates the image of type (SOSWIM or WINREWIM) held in container on its partition
        /// (the manifest's container, or the delete nodes' or registry changes' when entries are
        /// null). progress gets DISM's mount and unmount progress; userData belongs to the caller
        /// and is not read here. Writes install_result.xml beside resultXmlPath; true on success.
        /// </summary>
        public static bool StartWimUpdate(PartitionType type, sosinstaller.InstallEntry[] entries, string container, string resultXmlPath,
            DismProgressCallback progress, object userData, List<DeleteNodeInfo> delNodes, List<RegistryChangeInfo> registryChanges, List<BackendFileInfo> files)
        {
            // This one flag picks the partition, the failure codes, the default container and
            // which scanner runs afterwards.
            bool isWinRE = PartitionType.WINREWIM == type;
            PartitionHelper.CompID partition = isWinRE ? PartitionHelper.CompID.WINRE : PartitionHelper.CompID.SOS;
            // A null list counts as empty, and only items whose Partition equals type are kept, so
            // one list can carry work for both images.
            List<DeleteNodeInfo> nodes = (delNodes ?? new List<DeleteNodeInfo>()).FindAll(n => n.Partition == type);
            List<RegistryChangeInfo> changes = (registryChanges ?? new List<RegistryChangeInfo>()).FindAll(c => c.Partition == type);
            if (string.IsNullOrEmpty(container))
            {
                // The fallback order is the first delete node with a container, then the first
                // registry change with one, then the Backend default. For example, if no node has
                // one but a change names "X", "X" is used.
                container = nodes.Find(n => !string.IsNullOrEmpty(n.Container))?.Container
                    ?? changes.Find(c => !string.IsNullOrEmpty(c.Container))?.Container
                    ?? (isWinRE ? Backend.WREWIMCONTAINER : Backend.SOSWIMCONTAINER);
            }
            Logger.Info(string.Format("StartWimUpdate {0} container:{1} entries:{2} delNodes:{3} registryChanges:{4}",
                type, container, entries == null ? 0 : entries.Length, nodes.Count, changes.Count));

            // The code starts as SUCCESS, and each later stage only overwrites it with a failure.
            InstallResultCode code = InstallResultCode.SUCCESS;
            string failReason = null;
            try
            {
                // If the partition can't be mounted, neither the image work nor a partition
                // unmount is attempted.
                if (!PartitionHelper.TryMountPartition(partition, PartitionMP))
                {
                    code = isWinRE ? InstallResultCode.FAIL_WINRE_PARTITION_MOUNT : InstallResultCode.FAIL_SOS_PARTITION_MOUNT;
                    failReason = "Can't mount " + partition;
                }
                else
                {
                    try
                    {
                        // The WIM's path is its container relative to the mounted partition root.
                        code = UpdateImage(Utils.UnifyFileFullName(PartitionMP + "\\" + container), entries, nodes, changes, files, progress, out failReason);
                    }
                    finally
                    {
                        // The unmount runs even when UpdateImage throws. Its failure replaces the
                        // code only if everything before succeeded, so the first failure's reason
                        // is the one reported.
                        if (!PartitionHelper.TryUnmountPartition(partition, PartitionMP) && InstallResultCode.SUCCESS == code)
                        {
                            code = isWinRE ? InstallResultCode.FAIL_WINRE_PARTITION_UNMOUNT : InstallResultCode.FAIL_SOS_PARTITION_UNMOUNT;
                            failReason = "Can't unmount " + partition;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from UpdateImage, is reported as FAIL_UNKNOWN after
                // the finally above has unmounted the partition.
                code = InstallResultCode.FAIL_UNKNOWN;
                failReason = e.Message;
                Logger.Error("StartWimUpdate failed: " + e);
            }
            if (InstallResultCode.SUCCESS == code)
            {
                // The committed image no longer matches its local manifest, so it is scanned
                // again; the drivers injected into sos.wim are recorded so the next check skips them.
                if (isWinRE)
                {
                    // The rescan and the manifest update below run only when the whole update
                    // succeeded.
                    WimScanner.ScanWreWim();
                }
                else
                {
                    WimScanner.ScanSosWim();
                    // Null entries are treated as none. Only entries flagged DriverInject are
                    // recorded, by target path and MD5.
                    SOSDrvManifest.UpdateManifest((entries ?? new sosinstaller.InstallEntry[0]).Where(e => e.DriverInject).Select(e => new DriverFileInfo(e.TargetPath, e.MD5)).ToList());
                }
            }
            // A result is written for success and failure alike, and the method returns whatever
            // WriteInstallResult returns.
            return sosinstaller.WriteInstallResult(type, resultXmlPath, code, failReason);
        }

        /// <summary>
        /// Mounts the WIM, applies the work, and commits it only when all of it succeeded.
        /// </summary>
        static InstallResultCode UpdateImage(string wim, sosinstaller.InstallEntry[] entries, List<DeleteNodeInfo> nodes,
            List<RegistryChangeInfo> changes, List<BackendFileInfo> files, DismProgressCallback progress, out string failReason)
        {
            failReason = null;
            // A missing WIM returns before anything is mounted, so no image unmount is needed.
            if (!File.Exists(wim))
            {
                failReason = "Missing image " + wim;
                return InstallResultCode.FAIL_LACK_FILE;
            }
            // If the folder can't be created, the mount is never tried. If the mount fails, the
            // finally below is not reached and no unmount is attempted.
            if (!FileUtils.CreateDirQuietly(ImageMP, true) || !DismUtils.Instance.MountImage(wim, ImageMP, progress))
            {
                failReason = "Can't mount image " + wim;
                return InstallResultCode.FAIL_MOUNT_WIM;
            }
            InstallResultCode code = InstallResultCode.SUCCESS;
            try
            {
                // With null entries, copying and driver injection are skipped, but delete nodes
                // and registry changes still run.
                if (null != entries)
                {
                    code = sosinstaller.CopyEntries(ImageMP, entries, out failReason);
                }
                // Injection runs only after a successful copy, because it reads the copied .inf
                // files from ImageMP.
                if (InstallResultCode.SUCCESS == code && null != entries && !InjectDrivers(entries))
                {
                    code = InstallResultCode.FAIL_LACK_DEPENDENCY;
                    failReason = "Driver injection failed";
                }
                // After a failure the loop keeps iterating, but the SUCCESS check skips the
                // remaining nodes, so only the first failing node is reported. Registry nodes go
                // to the offline hive, and all others go through UninstallSimpleNode against the
                // image.
                foreach (DeleteNodeInfo node in nodes)
                {
                    if (InstallResultCode.SUCCESS == code &&
                        !(node.IsRegisterKey ? DeleteOfflineRegistry(node) : sosinstaller.UninstallSimpleNode(ImageMP, node, files)))
                    {
                        code = InstallResultCode.FAIL_UNINSTALL_FAILED;
                        failReason = "Delete node failed: " + node.TargetPath;
                    }
                }
                // As with the nodes, the first failing change stops later ones from being applied.
                foreach (RegistryChangeInfo change in changes)
                {
                    if (InstallResultCode.SUCCESS == code && !ApplyRegistryChange(change))
                    {
                        code = InstallResultCode.FAIL_UNKNOWN;
                        failReason = "Registry change failed";
                    }
                }
            }
            finally
            {
                // Changes are committed only if the code is still SUCCESS at this point; otherwise
                // the unmount discards them.
                bool commit = InstallResultCode.SUCCESS == code;
                // An unmount failure counts only when committing. A failed discard leaves the
                // earlier failure code and reason in place.
                if (!DismUtils.Instance.UnmountImage(ImageMP, commit, progress) && commit)
                {
                    code = InstallResultCode.FAIL_UNMOUNT_WIM;
                    failReason = "Can't commit image " + wim;
                }
            }
            return code;
        }

        /// <summary>
        /// Adds the driver (.inf) entries to the mounted image with the Windows DISM tool.
        /// </summary>
        static bool InjectDrivers(sosinstaller.InstallEntry[] entries)
        {
            foreach (sosinstaller.InstallEntry entry in entries)
            {
                // Only entries flagged DriverInject whose target ends in .inf (in any case) are
                // added. A flagged "x.sys" is skipped, since it is copied alongside its .inf.
                if (!entry.DriverInject || !entry.TargetPath.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string driver = Utils.UnifyFileFullName(ImageMP + "\\" + entry.TargetPath);
                string output;
                // This runs an offline Add-Driver against the mounted image, using the copy of the
                // .inf already inside ImageMP.
                int exitCode = ProcessHelper.ExecuteCMD("dism.exe", "/Image:\"" + ImageMP + "\" /Add-Driver /Driver:\"" + driver + "\"", out output);
                Logger.Info("Add-Driver " + driver + " exit code:" + exitCode + " " + output);
                // It stops at the first non-zero exit code, so later drivers are not added.
                if (0 != exitCode)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A registry delete node on the image: empty NewData deletes the value, otherwise the
        /// value is rewritten to NewData (String and DWord values), as Deployer does on the main OS.
        /// </summary>
        static bool DeleteOfflineRegistry(DeleteNodeInfo node)
        {
            RegistryHive hive = RegistryHive.LocalMachine;
            string key = string.Empty;
            string valueName = string.Empty;
            // The path is split into hive, key and value name, and only HKLM paths are accepted,
            // because image hives can only be loaded under HKLM here.
            if (!Common.DeleteNodeConfig.ParseRegPath(node.TargetPath, ref hive, ref key, ref valueName) || RegistryHive.LocalMachine != hive)
            {
                Logger.Error("Unsupported image registry path: " + node.TargetPath);
                return false;
            }
            // The key's first part names the hive file in the image, and the rest is opened
            // relative to the loaded root.
            return WithOfflineKey(key, (k, sub) =>
            {
                using (RegistryKey target = k.OpenSubKey(sub, true))
                {
                    if (null == target)
                    {
                        // A missing key counts as success, since there is nothing to delete.
                        return true;
                    }
                    if (string.IsNullOrEmpty(node.NewData))
                    {
                        // Passing false means a value that is already gone raises no error.
                        target.DeleteValue(valueName, false);
                    }
                    else if (RegistryValueKind.DWord == target.GetValueKind(valueName))
                    {
                        // The existing value's kind decides the format. For example, NewData "1"
                        // is written as the integer 1 to a DWord value, and as the string "1"
                        // otherwise.
                        target.SetValue(valueName, int.Parse(node.NewData), RegistryValueKind.DWord);
                    }
                    else
                    {
                        target.SetValue(valueName, node.NewData, RegistryValueKind.String);
                    }
                    return true;
                }
            });
        }

        /// <summary>
        /// Applies a registry change to the image: per target (HKLM path) each action, "add",
        /// "delete" or "rename", on its objects, a "key" or a "value".
        /// </summary>
        static bool ApplyRegistryChange(RegistryChangeInfo change)
        {
            bool ok = true;
            // Null TargetInfos means nothing to do, and the method returns true.
            foreach (TargetInfo target in change.TargetInfos ?? new List<TargetInfo>())
            {
                // The hive must be written as the enum name "LocalMachine" in any case, so a value
                // like "HKLM" is rejected.
                if (!string.Equals(target.Hive, RegistryHive.LocalMachine.ToString(), StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(target.Path))
                {
                    Logger.Error("Unsupported image registry target: " + target.Hive + "\\" + target.Path);
                    ok = false;
                    // The other targets still run, but the overall result becomes false.
                    continue;
                }
                // Each target loads and unloads its hive separately. The non-short-circuit &=
                // makes sure every target is attempted.
                ok &= WithOfflineKey(target.Path, (k, sub) =>
                {
                    foreach (ActionInfo action in target.ActionInfos)
                    {
                        foreach (RegObjectInfo obj in action.ObjInfos)
                        {
                            if (!ApplyRegistryAction(k, sub, action.Name, obj))
                            {
                                Logger.Error("Registry action failed: " + action.Name + " " + obj.Type + " " + obj.Name);
                                // Within a target, the first failing action ends that target's
                                // remaining actions.
                                return false;
                            }
                        }
                    }
                    return true;
                });
            }
            return ok;
        }

        static bool ApplyRegistryAction(RegistryKey root, string sub, string action, RegObjectInfo obj)
        {
            // Any Type other than "key" is treated as a value.
            bool isKey = "key".Equals(obj.Type, StringComparison.OrdinalIgnoreCase);
            // A key object's path is sub plus its Name, or just its Name at the hive root: sub
            // "Foo" with key "Bar" gives "Foo\Bar". A value object's Name is the value name, and
            // it lives in sub itself.
            string keyPath = isKey ? (string.IsNullOrEmpty(sub) ? obj.Name : sub + "\\" + obj.Name) : sub;
            // Actions match case-insensitively, and a null or unknown action falls to the default
            // case and fails.
            switch ((action ?? string.Empty).ToLowerInvariant())
            {
                case "add":
                    // CreateSubKey opens the key or creates it, so adding a value also creates its
                    // missing parent key.
                    using (RegistryKey key = root.CreateSubKey(keyPath))
                    {
                        if (!isKey)
                        {
                            // Kind is parsed case-insensitively as a RegistryValueKind name, with
                            // an empty Kind meaning String. An unknown name throws, and
                            // WithOfflineKey turns that into false.
                            RegistryValueKind kind = string.IsNullOrEmpty(obj.Kind) ? RegistryValueKind.String : (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), obj.Kind, true);
                            key.SetValue(obj.Name, ToRegistryData(kind, obj.Value), kind);
                        }
                    }
                    return true;
                case "delete":
                    if (isKey)
                    {
                        // Passing false makes deleting a missing key a success. The whole subtree
                        // is removed.
                        root.DeleteSubKeyTree(keyPath, false);
                        return true;
                    }
                    using (RegistryKey key = root.OpenSubKey(keyPath, true))
                    {
                        // A missing key or value is not an error.
                        key?.DeleteValue(obj.Name, false);
                    }
                    return true;
                case "rename":
                    if (isKey)
                    {
                        // Renaming keys is not handled, so the action fails.
                        return false;
                    }
                    using (RegistryKey key = root.OpenSubKey(keyPath, true))
                    {
                        // DoNotExpandEnvironmentNames keeps ExpandString data unexpanded, so it is
                        // rewritten exactly as stored.
                        object data = key?.GetValue(obj.OldName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        if (null != data)
                        {
                            // The new value is written before the old one is deleted, so the data
                            // is not lost if the write throws. A missing old value counts as
                            // success.
                            key.SetValue(obj.Name, data, key.GetValueKind(obj.OldName));
                            key.DeleteValue(obj.OldName);
                        }
                    }
                    return true;
                default:
                    return false;
            }
        }

        static object ToRegistryData(RegistryValueKind kind, string value)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    // For example, "10" becomes 10. Non-numeric text throws, and WithOfflineKey
                    // turns that into false.
                    return int.Parse(value);
                case RegistryValueKind.QWord:
                    return long.Parse(value);
                case RegistryValueKind.Binary:
                    return Utils.HexStrToByte(value);
                case RegistryValueKind.MultiString:
                    // "a\nb" becomes two strings, "a" and "b".
                    return (value ?? string.Empty).Split('\n');
                default:
                    // Every other kind is stored as text, with null becoming an empty string.
                    return value ?? string.Empty;
            }
        }

        /// <summary>
        /// Loads the image's hive named by the path's first part (e.g. SOFTWARE for
        /// "SOFTWARE\Foo\") under HKLM, hands work the loaded root and the rest of the path, and
        /// unloads the hive again.
        /// </summary>
        static bool WithOfflineKey(string path, Func<RegistryKey, string, bool> work)
        {
            // The path is split into at most two parts: "\SOFTWARE\Foo\" becomes "SOFTWARE" and
            // "Foo".
            string[] parts = path.Trim('\\').Split(new[] { '\\' }, 2);
            string hiveFile = Utils.UnifyFileFullName(ImageMP + "\\Windows\\System32\\config\\" + parts[0]);
            // The hive is loaded under this name, e.g. OfflineImage_SOFTWARE.
            string loadName = OfflineHivePrefix + parts[0];
            try
            {
                // Windows requires the restore and backup privileges for RegLoadKey and
                // RegUnLoadKey.
                ProcessHelper.AdjustProcessTokenPrivileges(WinAPI.GetCurrentProcess(), "SeRestorePrivilege");
                ProcessHelper.AdjustProcessTokenPrivileges(WinAPI.GetCurrentProcess(), "SeBackupPrivilege");
                // A non-zero Win32 error means nothing was loaded, so no unload is needed.
                int error = WinAPI.RegLoadKey(HKEY_LOCAL_MACHINE, loadName, hiveFile);
                if (0 != error)
                {
                    Logger.Error("RegLoadKey " + hiveFile + " failed: " + error);
                    return false;
                }
                try
                {
                    using (RegistryKey root = Registry.LocalMachine.OpenSubKey(loadName, true))
                    {
                        // The callback gets the loaded root and the rest of the path without a
                        // trailing backslash, or an empty string when the path named only the
                        // hive.
                        return work(root, parts.Length > 1 ? parts[1].TrimEnd('\\') : string.Empty);
                    }
                }
                finally
                {
                    // The hive is unloaded in finally so its file is released before UpdateImage
                    // unmounts and commits the image.
                    WinAPI.RegUnLoadKey(HKEY_LOCAL_MACHINE, loadName);
                }
            }
            catch (Exception e)
            {
                // Exceptions from loading or from the callback, such as parse errors, are logged
                // and turned into a false result.
                Logger.Error("Image registry " + path + " failed: " + e);
                return false;
            }
        }
    }
}
