/*
 * Turns the signed backend manifest and the on-disk local manifests into per-partition download,
 * delete and registry-change lists, then hands them to Deployment.Build. The expected sequence is
 * ParseBackendFullFiles and ParseLocalFullFiles into the same PartitionFileListManage list, then
 * ResolveUpdatedAndObsoleteFiles, then BuildManifestForDeployer. The resolve step drops backend
 * files that are already present and prunes delete nodes, and the build step gathers the results.
 * The order matters because resolution compares FullBackendFiles against FullLocalFiles, and
 * building reads the UpdatedFiles, DelNodesList and RegChangesList that the earlier steps set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using LogWrapper;
using utilities;
using xmlhelper;

namespace PrisaRix
{
    internal static class ResolveFileList
    {
        /// <summary>
        /// Path of an ESP boot file. ResolveUpdatedAndObsoleteFiles drops a backend ESP file whose
        /// unified target path contains it when the file already exists on the ESP and was not
        /// otherwise matched.
        /// </summary>
        private const string m_bootfile = "\\EFI\\Torritix\\SOS\\bootx64.efi";
        /// <summary>
        /// Local manifests above these byte sizes are treated as corrupt and deleted, for example
        /// 500000 for TorritixSupport and ESP and 10000000 for SOSWIM. A type missing from this table makes
        /// LoadLocalManifestFile throw.
        /// </summary>
        private static readonly Dictionary<PartitionType, long> _localMFSizeLimits =
            new Dictionary<PartitionType, long>() { { PartitionType.TorritixSupport, 500000 }, { PartitionType.ESP, 500000 }, { PartitionType.SOSWIM, 10000000 }, { PartitionType.WINREWIM, 10000000 } };

        /// <summary>
        /// Loads the signed manifest's content node and fills each partition's FullBackendFiles,
        /// DelNodesList and RegChangesList through the private overload. Returns false on an empty
        /// path, a missing file, a null content node or any exception, with minDUPVersion left null
        /// in the early failures. On success it rebuilds each FullBackendFiles, keeping only
        /// entries whose PlatformSupport is set, so MainOS files marked unsupported during parsing
        /// disappear here.
        /// </summary>
        public static bool ParseBackendFullFiles(string backendManifestFilePath, List<PartitionFileListManage> partitionFileListMngs, out System.Version minDUPVersion)
        {
            minDUPVersion = null;
            bool isSuccessful = false;
            if (!string.IsNullOrEmpty(backendManifestFilePath))
            {
                try
                {
                    FileInfo manifestFi = new FileInfo(backendManifestFilePath);
                    if (manifestFi.Exists)
                    {
                        XmlNode contentNode = utilities.UpdateChecker.GetSignedManifestContentNode(backendManifestFilePath);
                        if (contentNode != null)
                        {
                            isSuccessful = ParseBackendFullFiles(contentNode, partitionFileListMngs, out minDUPVersion);
                            Logger.FatalIf(isSuccessful, "ParseBackendFullFiles failed!");
                        }
                        else
                        {
                            Logger.Fatal("backendManifestFilePath load failed! " + backendManifestFilePath);
                            isSuccessful = false;
                        }
                    }
                    else
                    {
                        Logger.Fatal("backendManifestFilePath not exist! " + backendManifestFilePath);
                        isSuccessful = false;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Fatal("ParseFiles exception:" + e);
                    isSuccessful = false;
                }
            }
            else
            {
                Logger.Fatal("backendManifestFilePath in empty!");
                isSuccessful = false;
            }

            // Filtering runs only after a successful parse; a null FullBackendFiles is replaced by
            // an empty list rather than kept null.
            if (isSuccessful && partitionFileListMngs != null)
            {
                foreach (PartitionFileListManage pflm in partitionFileListMngs)
                {
                    List<BackendFileInfo> remainFiles = new List<BackendFileInfo>();
                    if (pflm.FullBackendFiles != null)
                    {
                        foreach (BackendFileInfo bi in pflm.FullBackendFiles)
                        {
                            if (bi.FileInfo.PlatformSupport)
                            {
                                remainFiles.Add(bi);
                            }
                            else
                            {
                                Logger.Info(bi.FileInfo.TargetPath + " is not platform support");
                            }
                        }
                    }
                    pflm.FullBackendFiles = remainFiles;
                }
            }
            Logger.Info("ParseBackendFullFiles1 isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        /// <summary>
        /// Uses only the first backend manifest whose root tag selects exactly one node. After
        /// reading the required DUP version from it, each partition bound to that manifest type
        /// gets its files, delete nodes and registry changes, and the outer loop then breaks
        /// whatever the outcome. Returns false when the OS version is empty, no manifest root
        /// matches, the DUP version fails to parse, or a partition's ParseAllSubFiles fails, which
        /// also stops the remaining partitions.
        /// </summary>
        private static bool ParseBackendFullFiles(XmlNode contentNode, List<PartitionFileListManage> partitionFileListMngs, out System.Version minDUPVersion)
        {
            Logger.FatalIf((contentNode != null) && (partitionFileListMngs != null), "Coding miss! doc or partitionFileListMngs is null in ParseBackendFullFiles()!");
            minDUPVersion = null;

            XmlNodeList xmlNodeList;
            XmlNode rootNode;

            bool isSuccessful = false;

            // A malformed version string makes the System.Version constructor below throw; the
            // public overload's catch turns that into a false result.
            string osVersion = SystemInfo.GetOsVer();

            if (string.IsNullOrEmpty(osVersion))
            {
                Logger.Error("ParseBackendFullFiles() get system's version failed");

                return isSuccessful;
            }

            string newBuildName = SystemBuildInfo.GetInstace().GetCurrenBuildName(new System.Version(osVersion));

            foreach (Backend.ManifestConfig mc in Backend.Manifests)
            {
                xmlNodeList = Utils.SelectNodes(contentNode, mc.XmlRootNodeTag);
                if (xmlNodeList != null && 1 == xmlNodeList.Count)
                {
                    rootNode = xmlNodeList[0];
                    // A failed DUP version parse stops the search before any partition list is
                    // touched.
                    isSuccessful = Backend.ReqiredDUPVerConfig.Parse(rootNode, out minDUPVersion);
                    if (!isSuccessful)
                    {
                        break; // foreach
                    }
                    //build manifest by the type sequence
                    foreach (PartitionFileListManage pflm in partitionFileListMngs)
                    {
                        Backend.PartitionConfig pc = xmlhelper.Backend.PartitionConfig.GetPartitionConfig(pflm.Type);
                        if (pc.GetManifestConfig().Type == mc.Type)
                        {
                            List<BackendFileInfo> aBackendFileInfoArray;
                            List<DeleteNodeInfo> aDeleteNodeInfoArray;
                            List<RegistryChangeInfo> aRegChangessList;
                            isSuccessful = pc.ParseAllSubFiles(rootNode, out aBackendFileInfoArray, out aDeleteNodeInfoArray, out aRegChangessList);
                            if (isSuccessful)
                            {
                                // Decided per partition from the first parsed entry only, before
                                // the OS-version filter, and used below to give mirror delete
                                // targets the same leading separator as the file paths.
                                bool hasRootedPaths = false;
                                if (aBackendFileInfoArray != null && 0 < aBackendFileInfoArray.Count)
                                {
                                    foreach (BackendFileInfo bfi in aBackendFileInfoArray)
                                    {
                                        // For MainOS, files rejected by IsVaildMainOSFile are
                                        // marked unsupported here and removed later by the public
                                        // overload. The path is tested without its leading
                                        // separator.
                                        if (PartitionType.MainOS == pflm.Type)
                                        {
                                            string targetPath = bfi.FileInfo.TargetPath;
                                            if (targetPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                                            {
                                                targetPath = targetPath.Substring(1);
                                            }
                                            bfi.FileInfo.PlatformSupport = MainOSPartition.IsVaildMainOSFile(targetPath);
                                            Logger.WarnIf(bfi.FileInfo.PlatformSupport, targetPath + " is filtered due to mainos partition restriction");
                                        }

                                        // Files are kept only when their OsVersion is any or
                                        // equals the current build name, both compared without
                                        // regard to case. For example an OsVersion of ANY is
                                        // lowercased to any and kept, while files for other builds
                                        // are dropped without logging.
                                        string os_version = bfi.FileInfo.OsVersion.ToLower();
                                        if (os_version.Equals("any", System.StringComparison.OrdinalIgnoreCase)
                                            || os_version.Equals(newBuildName, System.StringComparison.OrdinalIgnoreCase))
                                        {
                                            pflm.FullBackendFiles.Add(bfi);
                                        }
                                    }

                                    if (aBackendFileInfoArray[0].FileInfo.TargetPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
                                    {
                                        hasRootedPaths = true;
                                    }
                                }

                                // DelNodesList is created on first need and appended to, so
                                // repeated parses without Reset accumulate entries; only nodes for
                                // this partition's type are kept.
                                if (aDeleteNodeInfoArray != null && aDeleteNodeInfoArray.Count > 0)
                                {
                                    if (pflm.DelNodesList == null)
                                    {
                                        pflm.DelNodesList = new List<DeleteNodeInfo>();
                                    }
                                    foreach (DeleteNodeInfo di in aDeleteNodeInfoArray)
                                    {
                                        if (di.Partition == pflm.Type)
                                        {
                                            Logger.Debug("delete target: " + di.TargetPath + " ismirror:" + di.IsMirror);
                                            // A mirror delete node whose target names a file still
                                            // shipped in FullBackendFiles is skipped. For example,
                                            // with rooted paths the target Foo\bar.dll becomes
                                            // \Foo\bar.dll, matches a backend entry \foo\BAR.dll
                                            // case-insensitively, and is not added.
                                            if (di.IsMirror)
                                            {
                                                string target = di.TargetPath;
                                                if (hasRootedPaths && target[0] != Path.DirectorySeparatorChar)
                                                {
                                                    target = Path.DirectorySeparatorChar + target;
                                                }
                                                if (pflm.FullBackendFiles.Exists(e => System.String.Equals(e.FileInfo.TargetPath, target, System.StringComparison.OrdinalIgnoreCase)))
                                                {
                                                    Logger.Debug(target + " mirror file doesn't add in the delete node list");
                                                    continue;
                                                }
                                            }
                                            pflm.DelNodesList.Add(di);
                                        }
                                    }
                                }

                                // Registry changes follow the same create-on-first-need,
                                // filter-by-partition pattern as delete nodes.
                                if (aRegChangessList != null && aRegChangessList.Count > 0)
                                {
                                    if (pflm.RegChangesList == null)
                                    {
                                        pflm.RegChangesList = new List<RegistryChangeInfo>();
                                    }
                                    foreach (RegistryChangeInfo rci in aRegChangessList)
                                    {
                                        if (rci.Partition == pflm.Type)
                                        {
                                            Logger.Debug("regChangeNode Partition: " + rci.Partition + " Container:" + rci.Container);
                                            pflm.RegChangesList.Add(rci);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                break; // foreach
                            }
                        }
                    }

                    break; // foreach
                }
            }
            Logger.Info("ParseBackendFullFiles2 isSuccessful:" + isSuccessful);
            return isSuccessful;
        }


        /// <summary>
        /// Same loading and error handling as the public ParseBackendFullFiles, but only reads the
        /// SOS version; ver stays null on any failure.
        /// </summary>
        public static bool ParseSOSVersionInfo(string backendManifestFilePath, out System.Version ver)
        {
            bool isSuccessful = false;
            ver = null;
            if (!string.IsNullOrEmpty(backendManifestFilePath))
            {
                try
                {
                    FileInfo manifestFi = new FileInfo(backendManifestFilePath);
                    if (manifestFi.Exists)
                    {
                        XmlNode contentNode = utilities.UpdateChecker.GetSignedManifestContentNode(backendManifestFilePath);
                        if (contentNode != null)
                        {
                            isSuccessful = ParseBackendVersion(contentNode, out ver);
                            Logger.FatalIf(isSuccessful, "ParseBackendFullFiles failed!");
                        }
                        else
                        {
                            Logger.Fatal("backendManifestFilePath load failed! " + backendManifestFilePath);
                            isSuccessful = false;
                        }
                    }
                    else
                    {
                        Logger.Fatal("backendManifestFilePath not exist! " + backendManifestFilePath);
                        isSuccessful = false;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Fatal("ParseFiles exception:" + e);
                    isSuccessful = false;
                }
            }
            else
            {
                Logger.Fatal("backendManifestFilePath in empty!");
                isSuccessful = false;
            }

            return isSuccessful;
        }

        /// <summary>
        /// Reads the SOS version from the first manifest whose root tag selects exactly one node
        /// and stops there whether or not the parse succeeds. With no matching root it returns
        /// false and version stays null.
        /// </summary>
        private static bool ParseBackendVersion(XmlNode contentNode, out System.Version version)
        {
            version = null;

            XmlNodeList xmlNodeList;
            XmlNode rootNode;
            bool isSuccessful = false;


            foreach (Backend.ManifestConfig mc in Backend.Manifests)
            {
                xmlNodeList = Utils.SelectNodes(contentNode, mc.XmlRootNodeTag);
                if (xmlNodeList != null && 1 == xmlNodeList.Count)
                {
                    rootNode = xmlNodeList[0];
                    isSuccessful = Backend.SOSVerConfig.Parse(rootNode, out version);
                    if (isSuccessful)
                    {
                        break; // foreach
                    }
                    else
                    {
                        break;
                    }
                }
            }
            Logger.Info("ParseBackendVersion isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        /// <summary>
        /// Loads each local manifest and appends its parsed entries to FullLocalFiles of the
        /// partition with the same type. Manifests that are missing, oversized or unloadable, or
        /// that lack exactly one root element, are skipped, and the method returns true regardless.
        /// An exception thrown by LoadLocalManifestFile for a type absent from the size table is
        /// not caught here. Entries add to whatever FullLocalFiles already holds.
        /// </summary>
        public static bool ParseLocalFullFiles(List<PartitionFileListManage> partitionFileListMngs)
        {
            Logger.Debug("ParseLocalFullFiles enter");
            Logger.FatalIf(partitionFileListMngs != null && partitionFileListMngs.Count == Backend.Partitions.Count, "Coding miss");

            XmlDocument doc;
            XmlNodeList xmlNodeList;
            List<LocalFileInfo> aLocalFileInfoArray = null;

            foreach (Local.ManifestConfig mc in Local.Manifests)
            {
                doc = LoadLocalManifestFile(mc.GetManifestPath(), mc.Type);
                if (doc != null)
                {
                    xmlNodeList = doc.GetElementsByTagName(mc.XmlRootNodeTag);
                    if (xmlNodeList != null && 1 == xmlNodeList.Count)
                    {
                        foreach (PartitionFileListManage pflm in partitionFileListMngs)
                        {
                            // The type test comes first and short-circuits, so ParseAllSubFiles
                            // runs only for the matching partition.
                            if (mc.Type == pflm.Type && mc.ParseAllSubFiles(xmlNodeList[0], out aLocalFileInfoArray))
                            {
                                if (aLocalFileInfoArray != null && 0 < aLocalFileInfoArray.Count)
                                {
                                    pflm.FullLocalFiles.AddRange(aLocalFileInfoArray);
                                }
                            }
                        }
                    }
                }
            }

            Logger.Info("ParseLocalFullFiles Exists");
            return true;
        }

        /// <summary>
        /// Prunes delete nodes in place, keeping only those that still have something to delete
        /// locally. With no delete nodes or no local files the list is left as is; with no backend
        /// files every node is cleared. Always returns true.
        /// </summary>
        private static bool ResolveDeleteFiles(ref List<DeleteNodeInfo> delNodes, List<BackendFileInfo> backendList, List<LocalFileInfo> localeList)
        {
            if (delNodes == null || delNodes.Count == 0)
            {
                return true;
            }
            if (localeList == null || localeList.Count == 0)
            {
                return true;
            }
            if (backendList == null || backendList.Count == 0)
            {
                delNodes.Clear();
                return true;
            }

            // The prefix choice looks only at the first local entry and the first delete node. If
            // local paths are rooted and delete targets are not, every target gets a leading
            // separator before comparison.
            bool needRootPrefix = false;

            if (localeList[0].TargetPath.StartsWith(Path.DirectorySeparatorChar.ToString())
            && !delNodes[0].TargetPath.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                needRootPrefix = true;
            }

            Logger.Debug("Local manifest count: " + localeList.Count);

            DeleteNodeInfo tmpDi;
            // Walking backwards lets RemoveAt drop the current node without shifting the nodes
            // still to be visited.
            for (int index = delNodes.Count - 1; index >= 0; index--)
            {
                tmpDi = delNodes[index];
                string target = (!needRootPrefix) ? tmpDi.TargetPath : (Path.DirectorySeparatorChar.ToString() + tmpDi.TargetPath);

                // A mirror node survives only if some local file lies under its target and is
                // absent from the backend list, compared without regard to case, meaning a local
                // file the backend no longer ships. For example, target \Drivers\ with a local
                // \Drivers\old.sys missing from the backend keeps the node; if every such local
                // file is still in the backend, the node is removed.
                if (tmpDi.IsMirror)
                {
                    bool findLocal = false;
                    foreach (var info in localeList)
                    {
                        if (xmlhelper.PartitionType.SOSWIM == tmpDi.Partition)
                        {
                            Logger.Debug("localemanidest target: " + info.TargetPath);
                        }

                        if (info.TargetPath.StartsWith(target)
                            && !backendList.Exists(e => e.FileInfo.TargetPath.Equals(info.TargetPath, System.StringComparison.OrdinalIgnoreCase)))
                        {
                            findLocal = true;
                            break;
                        }
                    }

                    if (!findLocal)
                    {
                        Logger.Debug("Remove node need to delete mirror path: " + target);
                        delNodes.RemoveAt(index);
                    }

                }
                else
                {
                    Logger.Debug("NoMirror target: " + target);
                    // A non-mirror node survives when any local path starts with its target; this
                    // StartsWith uses the default, case-sensitive culture comparison.
                    if (!localeList.Exists(e => e.TargetPath.StartsWith(target)))
                    {
                        Logger.Debug("Remove target:" + target);
                        delNodes.RemoveAt(index);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// For each partition with backend files, works on a copy of FullBackendFiles, removes
        /// every file that needs no download, and stores the rest through SetUpdatedFiles. Delete
        /// nodes are pruned first, except for WINREWIM, whose nodes are cleared. Partitions with an
        /// empty backend list are skipped, leaving UpdatedFiles as it was. Always returns true.
        /// </summary>
        public static bool ResolveUpdatedAndObsoleteFiles(List<PartitionFileListManage> partitionFileListMngs, bool isPrevious = false)
        {
            Logger.FatalIf(partitionFileListMngs != null, "Coding miss");

            foreach (PartitionFileListManage pflm in partitionFileListMngs)
            {
                List<BackendFileInfo> backendList = new List<BackendFileInfo>(pflm.FullBackendFiles);
                if (backendList != null && 0 < backendList.Count)
                {
                    Local.ManifestConfig mc = Local.ManifestConfig.GetManifestConfig(pflm.Type);
                    // A partition with no local manifest, other than MainOS, downloads every
                    // backend file.
                    if (mc == null && pflm.Type != PartitionType.MainOS)
                    {
                        pflm.SetUpdatedFiles(backendList, isPrevious);
                        pflm.ObsoleteLocalFiles = null;
                        continue;
                    }

                    // WINREWIM never deletes files.
                    if (pflm.Type == PartitionType.WINREWIM)
                    {

                        if (pflm.DelNodesList != null)
                        {
                            pflm.DelNodesList.Clear();
                        }
                    }
                    else
                    {
                        ResolveDeleteFiles(ref pflm.DelNodesList, pflm.FullBackendFiles, pflm.FullLocalFiles);
                    }


                    // Matched local entries are removed from this copy so each local entry pairs
                    // with at most one backend file, while FullLocalFiles itself stays intact.
                    List<LocalFileInfo> localList = new List<LocalFileInfo>(pflm.FullLocalFiles);

                    bool find = false;
                    List<DriverFileInfo> driverInfo = null;
                    // Iterating from the end lets the current backend entry be removed without
                    // disturbing the indices still to visit. find records whether the entry was
                    // already dropped as present locally, and is reset at the end of each pass.
                    for (int i = backendList.Count - 1; i >= 0; i--)
                    {
                        BackendFileInfo backendfileInfo = backendList[i];
                        LocalFileInfo localfileInfo = localList.Find(o => o.hasSameFileName(backendfileInfo));
                        // A MainOS file whose on-disk MD5 already matches, or that is not a valid
                        // MainOS file, is not downloaded.
                        if (pflm.Type == PartitionType.MainOS && hasSameMainOSLocalFile(backendfileInfo))
                        {
                            backendList.Remove(backendfileInfo);
                            find = true;
                        }

                        if (localfileInfo != null)
                        {
                            // A local entry with the same name but a different file leaves the
                            // backend file in the list, so it is downloaded again.
                            if (localfileInfo.isSameFile(backendfileInfo))
                            {
                                backendList.Remove(backendfileInfo);
                                find = true;
                            }

                            localList.Remove(localfileInfo);
                        }

                        // Driver-inject SOSWIM files whose path and MD5 match an entry of the
                        // driver list are dropped; this removal does not set find.
                        if (PartitionType.SOSWIM == pflm.Type && backendfileInfo.FileInfo.DriverInject)
                        {
                            if (null == driverInfo)
                            {
                                // The driver list is loaded lazily, at most once per partition,
                                // and only when an SOSWIM file needs driver injection.
                                SOSDrvManifest.GetDrvInfoList(out driverInfo);
                            }

                            if (driverInfo != null && driverInfo.Count > 0)
                            {
                                if (driverInfo.Exists(item => item.IsMatched(backendfileInfo.FileInfo.TargetPath, backendfileInfo.FileInfo.MD5)))
                                {
                                    backendList.Remove(backendfileInfo);
                                    Logger.Info("driverInfo removed now:" + driverInfo.Count);
                                }
                            }
                        }

                        // An ESP file whose path contains the boot file path is dropped when it
                        // was not already matched and the boot file exists on the ESP, so the boot
                        // loader already there is not replaced by this update.
                        if ((PartitionType.ESP == pflm.Type) 
                            && !find 
                            && Utils.UnifyFileFullName(backendfileInfo.FileInfo.TargetPath).Contains(ResolveFileList.m_bootfile) 
                            && sosinstaller.IsEspFileExist(ResolveFileList.m_bootfile))
                        {
                            Logger.Info("Excalibur is enbaled. Remove bootlaoder from update file list.");
                            backendList.Remove(backendfileInfo);
                        }
                        find = false;
                    }
                    // If every file was removed, the empty list reaches SetUpdatedFiles, which
                    // leaves UpdatedFiles null.
                    pflm.SetUpdatedFiles(backendList, isPrevious);
                    pflm.ObsoleteLocalFiles = null;
                }
            }

            Logger.Info("ResolveUpdatedAndObsoleteFiles Exists");
            return true;
        }

        /// <summary>
        /// Returns true, meaning no download is needed, both for invalid MainOS paths and for files
        /// whose MD5 matches, compared without regard to case. A missing local file returns false.
        /// </summary>
        private static bool hasSameMainOSLocalFile(BackendFileInfo backendFile)
        {
            string target = backendFile.FileInfo.TargetPath;
            if (target.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                target = target.Substring(1);
            }
            if (!MainOSPartition.IsVaildMainOSFile(target))
            {
                return true;
            }

            target = MainOSPartition.GetLocalFullPath(target);
            if (!File.Exists(target))
            {
                return false;
            }

            string md5 = Utils.GenerateMD5FromFile(target);
            return Utils.isStringEqualIgoreCase(md5, backendFile.FileInfo.MD5);
        }

        /// <summary>
        /// Collects every partition's results into four lists and passes them to Deployment.Build
        /// with the SOS, SOSWIM and WINREWIM base folders and default copy time estimates,
        /// returning its result. Windows files become firmware installers, and other partitions'
        /// updated files become copy items. Delete nodes come only from TorritixSupport, SOSWIM and
        /// ESP, and registry changes only from TorritixSupport, SOSWIM and WINREWIM.
        /// </summary>
        public static bool BuildManifestForDeployer(string downloadBaseFolder, List<PartitionFileListManage> partitionFileListMngs, bool isPrevious = false)
        {
            bool isSuccessful;

            List<xmlhelper.Win.InstallerInfo> firmwareList = new List<xmlhelper.Win.InstallerInfo>();
            List<SOSCopyItem> backendList = new List<SOSCopyItem>();
            List<DeleteNodeInfo> delNodes = new List<DeleteNodeInfo>();
            List<RegistryChangeInfo> regChangeNodes = new List<RegistryChangeInfo>();

            foreach (PartitionFileListManage listMng in partitionFileListMngs)
            {
                //files need to be downloaded
                //you don't know local path here, so you need add copy pairs into the instructions
                if (listMng.UpdatedFiles != null)
                {
                    Local.LocalFolderConfig localFolderConfig = Local.LocalFolderConfig.FindLocalFolderConfig(listMng.Type);
                    // Windows files become firmware installers, each with the local folder added as
                    // its previous path, and they never enter the copy, delete or registry lists.
                    if (listMng.Type == PartitionType.Windows)
                    {
                        string previousPath = localFolderConfig.GetFullPath();
                        foreach (xmlhelper.BackendFileInfo bi in listMng.UpdatedFiles)
                        {
                            // Only InstallerInfo entries are kept, each passed through the
                            // InstallerInfo copy constructor before AddPrevPath; other entry types
                            // are dropped.
                            xmlhelper.Win.InstallerInfo fi = bi.FileInfo is xmlhelper.Win.InstallerInfo ? new xmlhelper.Win.InstallerInfo(bi.FileInfo as xmlhelper.Win.InstallerInfo) : null;
                            if (null != fi)
                            {
                                fi.AddPrevPath(previousPath);
                                firmwareList.Add(fi);
                            }
                        }

                        continue;
                    }
                    else
                    {
                        string localFolder = localFolderConfig.GetSubPath();
                        string partition = Backend.PartitionConfig.GetPartitionConfig(listMng.Type).XmlAttributeValue;
                        foreach (BackendFileInfo fileInfo in listMng.UpdatedFiles)
                        {
                            // The local path is the sub path concatenated with TargetPath, then
                            // normalized by UnifyFileFullName. The partition is identified by its
                            // backend XML attribute value.
                            SOSCopyItem item = new SOSCopyItem(
                                Utils.UnifyFileFullName(localFolder + fileInfo.FileInfo.TargetPath),
                                partition,
                                fileInfo.FileInfo.TargetPath,
                                fileInfo.FileInfo.Container,
                                fileInfo.FileInfo.DriverInject,
                                true);
                            backendList.Add(item);
                        }
                    }
                }

                //files need to be deleted
                if (listMng.Type == PartitionType.TorritixSupport || listMng.Type == PartitionType.SOSWIM || listMng.Type == PartitionType.ESP)
                {
                    if (listMng.DelNodesList != null && listMng.DelNodesList.Count() > 0)
                    {
                        Logger.Debug("delNodes Add " + listMng.Type + " count " + listMng.DelNodesList.Count);
                        delNodes.AddRange(listMng.DelNodesList);
                    }
                }

                //registry changes
                if (listMng.Type == PartitionType.TorritixSupport || listMng.Type == PartitionType.SOSWIM || listMng.Type == PartitionType.WINREWIM)
                {
                    if (listMng.RegChangesList != null && listMng.RegChangesList.Count() > 0)
                    {
                        Logger.Debug("regChangeNodes Add " + listMng.Type + " count " + listMng.RegChangesList.Count);
                        regChangeNodes.AddRange(listMng.RegChangesList);
                    }
                }
            }

            Logger.Debug("delNodes " + delNodes.Count);
            Logger.Debug("regChangeNodes " + regChangeNodes.Count);

            isSuccessful = Deployment.Build(
                downloadBaseFolder,
                Local.LocalFolderConfig.GetSOSBaseFolder(),
                Local.LocalFolderConfig.GetSosWimBaseFolder(),
                Local.LocalFolderConfig.GetWinReWimBaseFolder(),
                firmwareList,
                backendList,
                delNodes,
                regChangeNodes,
                Backend.DEFAULT_SOS_Copy_EstimatedSeconds,
                Backend.DEFAULT_SOSWIM_Copy_EstimatedSeconds,
                Backend.DEFAULT_WINREWIM_Copy_EstimatedSeconds,
                isPrevious);

            Logger.Info("BuildManifestForDeployer isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        /// <summary>
        /// Returns the parsed local manifest, or null when the file is missing, exceeds the type's
        /// limit or fails to load. An oversized file is deleted, and a failed delete is only
        /// logged. For example, a 600000-byte ESP manifest exceeds 500000 and is removed, while one
        /// of exactly 500000 bytes still loads. A type absent from the size table throws before the
        /// try block, so the exception reaches the caller.
        /// </summary>
        private static XmlDocument LoadLocalManifestFile(string manifestFileFullName, PartitionType type)
        {
            Logger.Debug("LoadLocalManifestFile enter. Type:" + type + ", fullName:" + manifestFileFullName);

            XmlDocument doc = null;
            long fileSize = 0;
            FileInfo file = null;

            if (!_localMFSizeLimits.ContainsKey(type))
            {
                Logger.Fatal("LoadLocalManifestFile wrong type! Not exists in _localMFSizeLimits! Type:" + type);
                throw new System.SystemException("LoadLocalManifestFile wrong type! Not exists in _localMFSizeLimits! Type:" + type);
            }

            long maxSize = _localMFSizeLimits[type];

            Logger.Debug("LoadLocalManifestFile enter. Type:" + type + ", maxSize:" + maxSize);

            try
            {
                file = new FileInfo(manifestFileFullName);
                if (file.Exists)
                {
                    fileSize = file.Length;
                    if (maxSize < fileSize)
                    {
                        Logger.Fatal("LoadLocalManifestFile Local manifest is too big, might be corrupted! File:" + manifestFileFullName + ", length:" + fileSize + ", maxSize:" + maxSize);
                        try
                        {
                            file.Delete();
                            Logger.Info("LoadLocalManifestFile Corrupted local manifest was removed. File:" + manifestFileFullName + ", length:" + fileSize);
                        }
                        catch (System.Exception e)
                        {
                            Logger.Error("LoadLocalManifestFile Failed to remove corrupted local manifest! File:" + manifestFileFullName + ", length:" + fileSize + ", Exception:" + e);
                        }
                    }
                    else
                    {
                        doc = new XmlDocument();
                        doc.Load(manifestFileFullName);
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Fatal("LoadLocalManifestFile failed. file:" + manifestFileFullName + ", Exception:" + e);
                doc = null;
            }
            Logger.Debug("LoadLocalManifestFile doc:" + doc);
            return doc;
        }
    }
}
