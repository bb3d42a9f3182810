using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using LogWrapper;
using TorritixExcaliburShare;
using utilities;
using xmlhelper;
using xmlhelper.Result;

namespace PrisaRix
{
    /// <summary>
    /// Installs into and scans the support partition and the ESP. A scan writes the partition's
    /// local manifest (the files and their MD5 as they are on the partition), which the update
    /// check compares with the backend manifests.
    /// </summary>
    public static class sosinstaller
    {
        const string LocalManifestRootTag = "localfiles";

        static readonly string SosMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "installer\\sos\\dellsupport");
        static readonly string ESPMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "installer\\sos\\esp");

        /// <summary>
        /// Rescans the whole support partition into its local manifest.
        /// </summary>
        public static bool force_scan_dellsupport()
        {
            return ScanPartition(PartitionHelper.CompID.SOS, SosMP, MainOSContents.GetPartLocalManPath("DELLSUPPORT"));
        }

        /// <summary>
        /// Rescans the whole ESP into its local manifest.
        /// </summary>
        public static bool force_scan_esp()
        {
            return ScanPartition(PartitionHelper.CompID.ESP, ESPMP, MainOSContents.GetPartLocalManPath("ESP"));
        }

        /// <summary>
        /// True when the file, relative to the ESP root (e.g. "\EFI\Torritix\SOS\bootx64.efi"),
        /// is on the ESP. False when the ESP cannot be mounted.
        /// </summary>
        public static bool IsEspFileExist(string rel)
        {
            bool exists = false;
            if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.ESP, ESPMP))
            {
                try
                {
                    exists = File.Exists(Utils.UnifyFileFullName(ESPMP + "\\" + rel));
                }
                finally
                {
                    PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.ESP, ESPMP);
                }
            }
            Logger.Info("IsEspFileExist " + rel + ": " + exists);
            return exists;
        }

        static bool ScanPartition(PartitionHelper.CompID partition, string mountPoint, string manifestFile)
        {
            Logger.Info("Scan partition " + partition + " into " + manifestFile);
            if (!PartitionHelper.TryMountPartition(partition, mountPoint))
            {
                Logger.Error("Scan partition: mount failed, " + partition);
                return false;
            }
            try
            {
                return WriteLocalManifest(mountPoint, manifestFile);
            }
            finally
            {
                PartitionHelper.TryUnmountPartition(partition, mountPoint);
            }
        }

        /// <summary>
        /// Writes every file under root as a filenode (target path from the root with a leading
        /// separator, and its MD5) into manifestFile, the layout Local.ManifestConfig reads.
        /// </summary>
        internal static bool WriteLocalManifest(string root, string manifestFile)
        {
            try
            {
                string rootPath = root.TrimEnd('\\', '/');
                XElement rootNode = new XElement(LocalManifestRootTag);
                foreach (string file in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
                {
                    string targetPath = file.Substring(rootPath.Length);
                    if (targetPath.StartsWith("\\System Volume Information", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    XElement fileNode;
                    Common.LeafFileNodeConfig.Build(new FullFileInfo(targetPath, Utils.GenerateMD5FromFile(file), string.Empty, null), out fileNode);
                    rootNode.Add(fileNode);
                }
                Utils.CreateFileDirectory(manifestFile);
                new XDocument(rootNode).Save(manifestFile);
                Logger.Info("Local manifest written: " + manifestFile + ", files: " + rootNode.Elements().Count());
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("WriteLocalManifest failed for " + root + ": " + e);
                return false;
            }
        }

        /// <summary>
        /// One file to install: SourceFullPath (in the download folder) goes to TargetPath under
        /// TargetPartition ("TorritixSupport", "ESP", "MainOS", or the partition of a WIM) and must
        /// have MD5 there. DriverInject marks a driver to add to a WIM image.
        /// </summary>
        public class InstallEntry
        {
            public string TargetPartition { get; private set; }
            public string SourceFullPath { get; private set; }
            public string TargetPath { get; private set; }
            public string MD5 { get; private set; }
            public bool DriverInject { get; private set; }

            public InstallEntry(string targetPartition, string sourceFullPath, string targetPath, string md5, bool driverInject)
            {
                TargetPartition = targetPartition;
                SourceFullPath = sourceFullPath;
                TargetPath = targetPath;
                MD5 = md5;
                DriverInject = driverInject;
            }

            public override string ToString()
            {
                return TargetPartition + ":" + TargetPath + " <- " + SourceFullPath + " (" + MD5 + ")";
            }
        }

        /// <summary>
        /// True when there is something to install and every source file is downloaded with the
        /// MD5 the manifest gives.
        /// </summary>
        public static bool needStartInstall(InstallEntry[] entries)
        {
            if (null == entries || 0 == entries.Length)
            {
                return false;
            }
            foreach (InstallEntry entry in entries)
            {
                if (!File.Exists(entry.SourceFullPath) || !Utils.isFileMD5Matched(entry.SourceFullPath, entry.MD5))
                {
                    Logger.Error("needStartInstall: source missing or MD5 mismatch, " + entry);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the entries into the support partition, the ESP and the main OS, checks the MD5
        /// of each copied file, rescans the partitions that changed (or that refreshSupport /
        /// refreshEsp ask for) and writes install_result.xml beside resultXmlPath. True on success.
        /// </summary>
        public static bool start(InstallEntry[] entries, string resultXmlPath, bool refreshSupport, bool refreshEsp)
        {
            Logger.Info("sosinstaller.start entries:" + (entries == null ? 0 : entries.Length));
            InstallResultCode code = InstallResultCode.SUCCESS;
            string failReason = null;
            try
            {
                foreach (var group in (entries ?? new InstallEntry[0]).GroupBy(e => e.TargetPartition))
                {
                    string mountPoint;
                    PartitionHelper.CompID partition;
                    if (Backend.TorritixSupportPart.Equals(group.Key))
                    {
                        mountPoint = SosMP;
                        partition = PartitionHelper.CompID.SOS;
                        refreshSupport = true;
                    }
                    else if (Backend.ESPPart.Equals(group.Key))
                    {
                        mountPoint = ESPMP;
                        partition = PartitionHelper.CompID.ESP;
                        refreshEsp = true;
                    }
                    else if (Backend.Windows.Equals(group.Key))
                    {
                        code = CopyEntries(GetMainOSRoot(), group, out failReason);
                        if (InstallResultCode.SUCCESS != code)
                        {
                            break;
                        }
                        continue;
                    }
                    else
                    {
                        code = InstallResultCode.FAIL_WRONG_PARAMETER;
                        failReason = "Unknown target partition: " + group.Key;
                        break;
                    }

                    if (!PartitionHelper.TryMountPartition(partition, mountPoint))
                    {
                        code = InstallResultCode.FAIL_SOS_PARTITION_MOUNT;
                        failReason = "Can't mount " + partition;
                        break;
                    }
                    try
                    {
                        code = CopyEntries(mountPoint, group, out failReason);
                    }
                    finally
                    {
                        if (!PartitionHelper.TryUnmountPartition(partition, mountPoint) && InstallResultCode.SUCCESS == code)
                        {
                            code = InstallResultCode.FAIL_SOS_PARTITION_UNMOUNT;
                            failReason = "Can't unmount " + partition;
                        }
                    }
                    if (InstallResultCode.SUCCESS != code)
                    {
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                code = InstallResultCode.FAIL_UNKNOWN;
                failReason = e.Message;
                Logger.Error("sosinstaller.start failed: " + e);
            }

            if (refreshSupport)
            {
                force_scan_dellsupport();
            }
            if (refreshEsp)
            {
                force_scan_esp();
            }
            return WriteInstallResult(PartitionType.TorritixSupport, resultXmlPath, code, failReason);
        }

        /// <summary>
        /// Deletes a node's TargetPath (a file or a folder) under mountPoint. A mirror node keeps
        /// the folder and deletes only the files in it that files (the partition's backend files)
        /// don't list. True when nothing is left to delete.
        /// </summary>
        public static bool UninstallSimpleNode(string mountPoint, DeleteNodeInfo node, List<BackendFileInfo> files)
        {
            string target = Utils.UnifyFileFullName(mountPoint + "\\" + node.TargetPath);
            Logger.Info("UninstallSimpleNode " + target + ", mirror:" + node.IsMirror);
            try
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                else if (Directory.Exists(target))
                {
                    if (!node.IsMirror)
                    {
                        Directory.Delete(target, true);
                        return true;
                    }
                    string root = mountPoint.TrimEnd('\\', '/');
                    foreach (string file in Directory.GetFiles(target, "*", SearchOption.AllDirectories))
                    {
                        string rel = Utils.UnifyFileFullName(file.Substring(root.Length).TrimStart('\\', '/'));
                        if (null == files || !files.Exists(f => string.Equals(Utils.UnifyFileFullName(f.FileInfo.TargetPath.TrimStart('\\', '/')), rel, StringComparison.OrdinalIgnoreCase)))
                        {
                            File.Delete(file);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("UninstallSimpleNode failed for " + target + ": " + e);
                return false;
            }
        }

        /// <summary>
        /// Runs the delete nodes that belong to the support partition and to the main OS files
        /// (registry nodes, ESP nodes and the WIM images' nodes are handled elsewhere).
        /// refreshSupport tells whether the support partition changed and needs a rescan.
        /// </summary>
        public static bool uninstall(List<DeleteNodeInfo> delNodes, Dictionary<PartitionType, List<BackendFileInfo>> files, out bool refreshSupport)
        {
            refreshSupport = false;
            bool ok = true;
            List<DeleteNodeInfo> sosNodes = (delNodes ?? new List<DeleteNodeInfo>()).FindAll(n => !n.IsRegisterKey && PartitionType.TorritixSupport == n.Partition);
            List<DeleteNodeInfo> mainOSNodes = (delNodes ?? new List<DeleteNodeInfo>()).FindAll(n => !n.IsRegisterKey && PartitionType.Windows == n.Partition);
            if (0 < sosNodes.Count)
            {
                if (!PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, SosMP))
                {
                    Logger.Error("uninstall: can't mount the support partition");
                    return false;
                }
                try
                {
                    foreach (DeleteNodeInfo node in sosNodes)
                    {
                        ok &= UninstallSimpleNode(SosMP, node, GetFiles(files, PartitionType.TorritixSupport));
                    }
                    refreshSupport = true;
                }
                finally
                {
                    PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, SosMP);
                }
            }
            try
            {
                foreach (DeleteNodeInfo node in mainOSNodes)
                {
                    ok &= UninstallSimpleNode(GetMainOSRoot(), node, GetFiles(files, PartitionType.MainOS));
                }
            }
            catch (Exception e)
            {
                ok = false;
                Logger.Error("uninstall: main OS nodes failed: " + e);
            }
            Logger.Info("sosinstaller.uninstall ok:" + ok + ", refreshSupport:" + refreshSupport);
            return ok;
        }

        static List<BackendFileInfo> GetFiles(Dictionary<PartitionType, List<BackendFileInfo>> files, PartitionType type)
        {
            List<BackendFileInfo> list = null;
            files?.TryGetValue(type, out list);
            return list;
        }

        /// <summary>
        /// The folder the main OS files' target paths are relative to, where the plug-in looks for them.
        /// </summary>
        static string GetMainOSRoot()
        {
            return MainOSPartition.GetLocalFullPath(string.Empty);
        }

        /// <summary>
        /// Copies each entry's source to root + TargetPath and checks the copy's MD5.
        /// </summary>
        internal static InstallResultCode CopyEntries(string root, IEnumerable<InstallEntry> entries, out string failReason)
        {
            failReason = null;
            foreach (InstallEntry entry in entries)
            {
                string target = Utils.UnifyFileFullName(root + "\\" + entry.TargetPath);
                if (!File.Exists(entry.SourceFullPath))
                {
                    failReason = "Missing source " + entry.SourceFullPath;
                    return InstallResultCode.FAIL_LACK_FILE;
                }
                if (!Utils.CreateFileDirectory(target) || !Utils.CopyFile(entry.SourceFullPath, target))
                {
                    failReason = "Can't copy to " + target;
                    return InstallResultCode.FAIL_FILE_ACCESS_DENY;
                }
                if (!Utils.isFileMD5Matched(target, entry.MD5))
                {
                    failReason = "MD5 mismatch " + target;
                    return InstallResultCode.FAIL_CHECKSUM_ERROR;
                }
                Logger.Info("Installed " + entry);
            }
            return InstallResultCode.SUCCESS;
        }

        /// <summary>
        /// Writes install_result.xml in the folder of resultXmlPath, the result of the installer
        /// named after type. True when code is SUCCESS and the file is written.
        /// </summary>
        internal static bool WriteInstallResult(PartitionType type, string resultXmlPath, InstallResultCode code, string failReason)
        {
            Logger.Info("Install result of " + type + ": " + code + " " + failReason);
            InstallResultInfo result = new InstallResultInfo(code, false, new ProgramInfo(type.ToString(), null, MainOSContents.Publisher), null, failReason);
            bool written = new InstallResultWrapper().Build(Path.GetDirectoryName(resultXmlPath), result);
            return written && InstallResultCode.SUCCESS == code;
        }
    }
}
