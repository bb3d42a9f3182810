/*
 * Turns the deployment manifest under a download root into the file lists and install entries the
 * deployer needs, and wraps reading and writing of per-installer and overall result files.
 * GetDeployInfo parses the manifest through Deployment.Parse and groups backend files by
 * partition. It then walks each copy item, picks the partition file list that fits its kind, finds
 * the file by target path and sorts the resulting InstallEntry into one of three arrays. The
 * result helpers create a fresh wrapper per call and share only the download root given to the
 * constructor. AreWindowsFilesSignatureMatched compares the MD5 of each downloaded Windows file
 * with the manifest value.
 */
using TorritixExcaliburShare;
using static PrisaRix.sosinstaller;
using NativeWrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using utilities;
using xmlhelper;
using static xmlhelper.Local;
using xmlhelper.Result;
using xmlhelper.Win;

namespace Deployer
{
    class XMLWrapper
    {
        /// <summary>
        /// Root folder of the downloaded content. GetDeployInfo, BuildDeployResult and
        /// AreWindowsFilesSignatureMatched treat null as nothing to deploy; CleanDeployerResult
        /// passes it on as it is.
        /// </summary>
        private String _downloadRootPath;

        public XMLWrapper(String downloadRootPath)
        {
            this._downloadRootPath = downloadRootPath;
            LogWrapper.Logger.Info("downloadRootPath: " + downloadRootPath);
        }

        /// <summary>
        /// Every out value is assigned before any return, and the three entry arrays are never
        /// null. The method returns true for a null root, false when the manifest has no partition
        /// files or a copy item's file is missing, and otherwise the parse result.
        /// </summary>
        public bool GetDeployInfo(
            out List<InstallerInfo> windowsInstallers,
            out List<BackendFileInfo> windowsFiles,
            out InstallEntry[] install_entries,
            out InstallEntry[] soswim_entries,
            out InstallEntry[] winrewim_entries,
            out Dictionary<PartitionType, List<BackendFileInfo>> partitionFiles,
            out List<DeleteNodeInfo> delNodes,
            out List<RegistryChangeInfo> registryChanges,
            out String strSosWimContainer,
            out String strWinreWimContainer,
            out int SOSCopyEstimatedSeconds,
            out int SOSWIMcopyEstimatedSeconds,
            out int WINREWIMcopyEstimatedSeconds)
        {
            LogWrapper.Logger.Info("XMLWrapper.GetDeployInfo Enter");

            windowsInstallers = null;
            windowsFiles = null;
            strSosWimContainer = null;
            strWinreWimContainer = null;
            install_entries = new InstallEntry[0];
            soswim_entries = new InstallEntry[0];
            winrewim_entries = new InstallEntry[0];
            delNodes = null;
            registryChanges = null;
            partitionFiles = null;

            // These estimates are what callers get when the root is null: 8 seconds for the SOS
            // copy and the Backend defaults for the two WIM copies.
            SOSCopyEstimatedSeconds = 8;
            SOSWIMcopyEstimatedSeconds = Backend.DEFAULT_SOSWIM_Copy_EstimatedSeconds;
            WINREWIMcopyEstimatedSeconds = Backend.DEFAULT_WINREWIM_Copy_EstimatedSeconds;

            if (null == _downloadRootPath)
            {
                LogWrapper.Logger.Warn("XMLWrapper.GetDeployInfo _downloadRootPath is null!");
                // The lists stay null on this path, so callers must check them before use.
                return true;
            }

            DUPluginParameters duPluginParams = new DUPluginParameters(_downloadRootPath);
            // Parse fills duPluginParams in place through ref. A false result is kept in bRet, but
            // the method goes on so the parsed lists are still handed out.
            bool bRet = Deployment.Parse(ref duPluginParams);

            windowsInstallers = duPluginParams.WindowsInstallers;
            delNodes = duPluginParams.DelNodes;
            registryChanges = duPluginParams.RegistryChanges;
            partitionFiles = duPluginParams.PartitionFiles;

            SOSCopyEstimatedSeconds = duPluginParams.SOSCopyEstimatedSeconds;
            SOSWIMcopyEstimatedSeconds = duPluginParams.SoswimCopyEstimatedSeconds;
            WINREWIMcopyEstimatedSeconds = duPluginParams.WinrewimCopyEstimatedSeconds;

            LogWrapper.Logger.ErrorIf(bRet, "XMLWrapper.GetDeployInfo Fail to Deployment.Parse");
            LogWrapper.Logger.ErrorIf(bRet, "DUPluginParameters instance:" + duPluginParams.ToString());

            // The lists above are already assigned when this returns false, so callers can still
            // see what was parsed.
            if (null == partitionFiles || 0 >= partitionFiles.Count)
            {
                LogWrapper.Logger.Error("XMLWrapper.GetDeployInfo List of partitionFiles is empty");
                return false;
            }
            if (true == partitionFiles.ContainsKey(PartitionType.Windows))
            {
                // Windows files come straight from the manifest; a manifest without a Windows
                // partition gives an empty list, not null.
                windowsFiles = partitionFiles[PartitionType.Windows];
                LogWrapper.Logger.FatalIf(null != windowsFiles, "XMLWrapper.GetDeployInfo null != windowsFiles");
            }
            else
            {
                LogWrapper.Logger.Warn("No files for Windows in backend manifest");
                windowsFiles = new List<BackendFileInfo>();
            }
            // With no copy items, the entry arrays stay empty and the parse result is returned.
            if (null == duPluginParams.Copies || 0 >= duPluginParams.Copies.Count)
            {
                LogWrapper.Logger.Warn("No SOSCopyItems");
                return bRet;
            }

            // The three arrays are sized from these predicate counts, so the sorting loop below
            // must put exactly that many entries into each. For example, 3 non-WIM items, 2 SOS
            // WIM items and 1 WinRE item give arrays of length 3, 2 and 1.
            int sosFilesCount = duPluginParams.Copies.FindAll(item => item.IsNonWimUpdate()).Count;
            int soswimFilesCount = duPluginParams.Copies.FindAll(item => item.IsSosWimUpdate()).Count;
            int winreFilesCount = duPluginParams.Copies.FindAll(item => item.IsWreWimUpdate()).Count;
            LogWrapper.Logger.Info("sos count:" + sosFilesCount);
            LogWrapper.Logger.Info("soswin count:" + soswimFilesCount);
            LogWrapper.Logger.Info("rewin count:" + winreFilesCount);
            install_entries = new InstallEntry[sosFilesCount];
            soswim_entries = new InstallEntry[soswimFilesCount];
            winrewim_entries = new InstallEntry[winreFilesCount];

            // Next free slot in install_entries (i), soswim_entries (j) and winrewim_entries (k).
            int i = 0;
            int j = 0;
            int k = 0;
            List<BackendFileInfo> fileInfos;
            BackendFileInfo backendFileInfo;
            List<BackendFileInfo> dspPartitionFiles;
            List<BackendFileInfo> espPartitionFiles;
            List<BackendFileInfo> soswimPartitionFiles;
            List<BackendFileInfo> winrewimPartitionFiles;
            List<BackendFileInfo> mainosPartitionFiles;
            // Plain SOS items are read from the SOS base folder under the root; container and
            // WINREWIM items are read from the SOS WIM base folder.
            string sosBaseFolderPath = Utils.UnifyFileFullName(_downloadRootPath +
                Utils.PATH_SEPARATOR_WINDOWS_STRING + duPluginParams.Sos_base_folder);
            string sosWimBaseFolderPath = Utils.UnifyFileFullName(_downloadRootPath +
                Utils.PATH_SEPARATOR_WINDOWS_STRING + duPluginParams.Soswim_base_folder);

            // Each missing partition gets an empty list, so the later Find runs on an empty list
            // instead of null.
            if (partitionFiles.ContainsKey(PartitionType.TorritixSupport))
            {
                dspPartitionFiles = partitionFiles[PartitionType.TorritixSupport];
            }
            else
            {
                LogWrapper.Logger.Warn("No files for TorritixSupport in backend manifest");
                dspPartitionFiles = new List<BackendFileInfo>();
            }
            if (partitionFiles.ContainsKey(PartitionType.ESP))
            {
                espPartitionFiles = partitionFiles[PartitionType.ESP];
            }
            else
            {
                LogWrapper.Logger.Warn("No files for ESP in backend manifest");
                espPartitionFiles = new List<BackendFileInfo>();
            }
            if (partitionFiles.ContainsKey(PartitionType.SOSWIM))
            {
                soswimPartitionFiles = partitionFiles[PartitionType.SOSWIM];
            }
            else
            {
                LogWrapper.Logger.Warn("No files for SOSWIM in backend manifest");
                soswimPartitionFiles = new List<BackendFileInfo>();
            }
            if (partitionFiles.ContainsKey(PartitionType.WINREWIM))
            {
                winrewimPartitionFiles = partitionFiles[PartitionType.WINREWIM];
            }
            else
            {
                LogWrapper.Logger.Warn("No files for WINREWIM in backend manifest");
                winrewimPartitionFiles = new List<BackendFileInfo>();
            }
            if (partitionFiles.ContainsKey(PartitionType.MainOS))
            {
                mainosPartitionFiles = partitionFiles[PartitionType.MainOS];
            }
            else
            {
                LogWrapper.Logger.Warn("No files for MainOSFiles in backend manifest");
                mainosPartitionFiles = new List<BackendFileInfo>();
            }

            foreach (SOSCopyItem copyItem in duPluginParams.Copies)
            {
                string targetPath = copyItem.TargetPath;
                if (copyItem.IsDSPUpdate())
                {
                    // A copy is made so that AddRange does not change the list stored in
                    // partitionFiles.
                    fileInfos = new List<BackendFileInfo>(dspPartitionFiles);
                    fileInfos.AddRange(soswimPartitionFiles);  // Add soswim partition's files also
                }
                else if (copyItem.IsMainOSUpdate())
                {
                    fileInfos = mainosPartitionFiles;
                }
                else if (copyItem.IsWreWimUpdate())
                {
                    fileInfos = winrewimPartitionFiles;
                }
                else
                {
                    // Items that are not DSP, MainOS or WinRE WIM are looked up among the ESP
                    // files.
                    LogWrapper.Logger.FatalIf("ESP".Equals(copyItem.TargetPartition),
                        "XMLWrapper.GetDeployInfo ESPName(ESP) should be same as TargetPartition:" + copyItem.TargetPartition);
                    fileInfos = espPartitionFiles;
                }

                // Exact, case-sensitive match on the target path; the first matching file is used.
                backendFileInfo = fileInfos.Find(f => f.FileInfo.TargetPath.Equals(targetPath));
                LogWrapper.Logger.FatalIf(null != backendFileInfo, "XMLWrapper.GetDeployInfo File not found :" + targetPath);
                if (null != backendFileInfo)
                {
                    // Sorting order: a WINREWIM target partition wins first, then a non-empty
                    // Container makes an SOS WIM entry, and everything else is a plain SOS entry.
                    if ("WINREWIM".Equals(copyItem.TargetPartition))
                    {
                        // Only the first container seen is kept; containers on later items are
                        // ignored.
                        if (String.IsNullOrEmpty(strWinreWimContainer))
                        {
                            strWinreWimContainer = copyItem.Container;
                        }
                        winrewim_entries[k] = new InstallEntry(copyItem.TargetPartition,
                            Utils.UnifyFileFullName(sosWimBaseFolderPath + Utils.PATH_SEPARATOR_WINDOWS_STRING + copyItem.SourcePath),
                            copyItem.TargetPath,
                            backendFileInfo.FileInfo.MD5,
                            backendFileInfo.FileInfo.DriverInject);
                        k++;
                    }
                    else if(!String.IsNullOrEmpty(copyItem.Container))
                    {
                        if (String.IsNullOrEmpty(strSosWimContainer))
                        {
                            strSosWimContainer = copyItem.Container;
                        }
                        soswim_entries[j] = new InstallEntry(copyItem.TargetPartition,
                            Utils.UnifyFileFullName(sosWimBaseFolderPath + Utils.PATH_SEPARATOR_WINDOWS_STRING + copyItem.SourcePath),
                            copyItem.TargetPath,
                            backendFileInfo.FileInfo.MD5,
                            backendFileInfo.FileInfo.DriverInject);
                        j++;
                    }
                    else
                    {
                        install_entries[i] = new InstallEntry(copyItem.TargetPartition,
                            Utils.UnifyFileFullName(sosBaseFolderPath + Utils.PATH_SEPARATOR_WINDOWS_STRING + copyItem.SourcePath),
                            copyItem.TargetPath,
                            backendFileInfo.FileInfo.MD5,
                            backendFileInfo.FileInfo.DriverInject);
                        i++;
                    }
                }
                else
                {
                    // A missing file empties all three arrays and stops the walk, so callers never
                    // get a partial set of entries. Containers found earlier keep their values.
                    install_entries = new InstallEntry[0];
                    soswim_entries = new InstallEntry[0];
                    winrewim_entries = new InstallEntry[0];
                    bRet = false;
                    break;
                }
            }

            return bRet;
        }

        /// <summary>
        /// Removes the result file kept for one installer, using a fresh InstallResultWrapper.
        /// </summary>
        public void CleanInstallResult(String installerPath)
        {
            InstallResultWrapper wrapper = new InstallResultWrapper();
            wrapper.Clean(installerPath);
        }

        /// <summary>
        /// Reads the result recorded for one installer; the wrapper's return value is passed
        /// through unchanged.
        /// </summary>
        public bool ParseInstallResult(String installerPath, out InstallResultInfo resultInfo)
        {
            InstallResultWrapper result = new InstallResultWrapper();
            return (result.Parse(installerPath, out resultInfo));
        }

        /// <summary>
        /// Writes resultInfo as the result of one installer and reports whether writing succeeded.
        /// </summary>
        public bool BuildInstallResult(String installerPath, InstallResultInfo resultInfo)
        {
            InstallResultWrapper wrapper = new InstallResultWrapper();
            return wrapper.Build(installerPath, resultInfo);
        }

        /// <summary>
        /// Removes the overall deploy result under the download root before a new run records one.
        /// </summary>
        public void CleanDeployerResult()
        {
            DeployResultWrapper wrapper = new DeployResultWrapper();
            wrapper.Clean(_downloadRootPath);
        }

        /// <summary>
        /// Writes the combined results of all installers together with the retry text under the
        /// download root. A null root writes nothing and returns false.
        /// </summary>
        public bool BuildDeployResult(List<InstallResultInfo> resultInfoList, String strRetryUpdate)
        {
            bool bRet = false;

            if (null != _downloadRootPath)
            {
                DeployResultWrapper wrapper = new DeployResultWrapper();
                bRet = wrapper.Build(_downloadRootPath, strRetryUpdate, resultInfoList);
            }
            else
            {
                bRet = false;
                LogWrapper.Logger.Warn("Can't build deploy result since downloadRootPath is null!");
            }
            return bRet;
        }

        public bool AreWindowsFilesSignatureMatched(List<BackendFileInfo> windowsFiles)
        {
            bool isValid = true;
            // With no download root there is nothing to compare, so the check passes.
            if (null == _downloadRootPath)
            {
                LogWrapper.Logger.FatalIf((null == windowsFiles) || 0 == windowsFiles.Count,
                    "windowsFiles should be empty since downloadRootPath is null!");
                return isValid;
            }

            // Maps a manifest target path to the place where the Windows partition file was saved
            // under the root.
            LocalFolderConfig local = LocalFolderConfig.FindLocalFolderConfig(PartitionType.Windows);

            string localFile;
            string localFileMd5;

            foreach (BackendFileInfo windowsFile in windowsFiles)
            {
                localFile = local.GetLocalSavedFileFullPath(_downloadRootPath, windowsFile.FileInfo.TargetPath);
                // Files that are not on disk are skipped, so only the downloaded files are
                // compared.
                if (File.Exists(localFile))
                {
                    localFileMd5 = Utils.GenerateMD5FromFile(localFile);
                    // The first mismatch is logged with both hashes and ends the loop with false.
                    if (false == Utils.isStringEqualIgoreCase(windowsFile.FileInfo.MD5, localFileMd5))
                    {
                        LogWrapper.Logger.Warn("File's signature isn't matched! File:" + localFile +
                            ", MD5 backend:" + windowsFile.FileInfo.MD5 + ", local:" + localFileMd5);
                        isValid = false;
                        break;
                    }
                }
            }

            return isValid;
        }
    }
}
