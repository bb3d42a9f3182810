/*
 * Runs one deployment pass from a download folder that an XML manifest describes, or, in
 * self-update mode, reinstalls two executables packed on a mounted partition. The constructor
 * reads the command line into silent, no-UI or self-update mode and clears any earlier deploy
 * result. ExecuteDeploy then starts a worker thread and returns at once. DeployTaskFunc reads the
 * deploy info through _xmlWrapper and runs its stages in a fixed order: signature check, delete
 * and registry nodes, the SOS WIM update, the WinRE WIM update, the support-partition install
 * entries, then each Windows installer. It collects one result list, which it writes once at the
 * end along with telemetry. Progress goes to an UpdatingWindow held in a field, which the DISM
 * callbacks also write to, together with the shared WIM step counters.
 */
#region using
using System;
using System.Threading;
using Deployer.Resx;
using System.Diagnostics;
using System.Security.Principal;

using System.IO;
using System.Windows;

using PrisaRix;
using xmlhelper.Win;
using xmlhelper;
using static xmlhelper.Common;
using utilities;
using Deployer;
using xmlhelper.Result;

using NativeWrapper;

using System.Collections.Generic;
using TorritixExcaliburShare;
using System.ServiceModel;
using Microsoft.Win32;
#endregion

namespace Deployer
{
    /// <summary>
    /// One instance drives one run. The constructor must finish without throwing before any other
    /// member is called, since outside self-update mode it is the only place _xmlWrapper and
    /// _downloadRootPath are set.
    /// </summary>
    internal class Deploy
    {
        #region const str
        /// <summary>
        /// Prefix of the random temp folder that receives install_result.xml from the WIM and
        /// support-partition stages.
        /// </summary>
        private const string DUPlugin_Temporary_Folder_Prefix = "ExcalDUPlugin";

        /// <summary>
        /// Matched case-insensitively against each argument from args[1] on; it may appear only
        /// once, and it lets the root path be missing.
        /// </summary>
        private const string Silent_Mode_Param = "-s";
        /// <summary>
        /// Sets no-UI mode; repeating it is accepted and changes nothing.
        /// </summary>
        private const string Minor_Mode_Param = "-m";
        /// <summary>
        /// the minimal requirment for copying file speed
        /// </summary>
        private const long FileCopySpeed = 10* 1024 * 1024;

        /// <summary>
        /// MSI packages are started through this executable with "/i &lt;path&gt;" in front of
        /// Windows_Installer_Args.
        /// </summary>
        private const string Windows_MSI_Executor = "msiexec.exe";
        private const string Windows_MSI_Installer_postfix = ".msi";
        /// <summary>
        /// Ends with "/Log " so the log path appended right after it becomes the log argument; it
        /// is reused for non-MSI Windows installers and for the self-update executables.
        /// </summary>
        private const string Windows_Installer_Args = " /quiet /norestart /Log ";

        /// <summary>
        /// Filled with step, total steps and percent, e.g. step 1 of 2 at 33% gives " 1/2 (33%)",
        /// and appended to the WIM display name.
        /// </summary>
        private const string UpdatingWIMLabelFormat = " {0}/{1} ({2}%)";
        /// <summary>
        /// The SOS WIM update always runs before the WinRE one, so its label always shows step 1.
        /// </summary>
        private const int WIMUPDATESOSSTEP = 1;

        /// <summary>
        /// Percent is callbacks * 100 / 300 in integer math, so 150 callbacks show 50 and 2
        /// callbacks show 0.
        /// </summary>
        private const int WIMUPDATETOTALPERCENTAGE = 300;

        /// <summary>
        /// Publisher for the three ProgramInfo entries below; also a folder name in both log paths.
        /// </summary>
        private const string SOS_Installer_Publisher = "Torritix";
        #endregion
        #region member
        /// <summary>
        /// Program identity that the SOS WIM result and all support-partition results are reported
        /// against, including cancel and parse failures.
        /// </summary>
        private readonly utilities.ProgramInfo SOS_Installer_ProgramInfo;

        private readonly utilities.ProgramInfo WinreWIM_Installer_ProgramInfo;

        /// <summary>
        /// Program identity for the signature mismatch entry and for the single summary entry of
        /// all Windows installers.
        /// </summary>
        private readonly utilities.ProgramInfo Windows_Installer_ProgramInfo;
        private const string LACK_INSTALL_RESULT_FILE = "Can't find install_result.xml";
        private const string ERROR_MSG_PARSE_INFO_FAILED = "Failed to parse deployment information!";
        private const string ERROR_MSG_WIN_FILES_SIGNATURE_ERROR = "Windows files' signatures not matched!";

        private const string SAOS_logs_module = "SAOS_logs";
        /// <summary>
        /// File name of the self-update log under selfUpdateDeployerLogPath.
        /// </summary>
        private const string SelfUpdate_Deployer_LogFile = "SelfUpdateDeployer.log";
        private XMLWrapper _xmlWrapper;

        /// <summary>
        /// Ends with a backslash when not null; installer paths are built by appending TargetPath
        /// to it directly.
        /// </summary>
        private string _downloadRootPath;

        private bool _isSilentMode;

        /// <summary>
        /// Set by -m or by self-update; it skips the power-check dialog and runs the progress
        /// window silently.
        /// </summary>
        private bool _isNoUIMode;

        /// <summary>
        /// Number of WIM updates that run in this pass (0 to 2); it is reset in DeployTaskFunc and
        /// used as the total in both WIM labels.
        /// </summary>
        private int TotalWimUpdateActNum;

        /// <summary>
        /// Counts WinRE DISM callbacks; it is reset to 0 only when the WinRE update is going to
        /// run.
        /// </summary>
        private int CurrentWreWimUpdateProgress;

        /// <summary>
        /// Counts SOS WIM DISM callbacks; it is reset to 0 just before that update starts.
        /// </summary>
        private int CurrentSosWimUpdateProgress;

        /// <summary>
        /// Created in ExecuteDeploy on the calling thread, then used by the worker and by the DISM
        /// callbacks.
        /// </summary>
        private UpdatingWindow progressIndicatorWindow;

        /// <summary>
        /// Step number shown in the WinRE label: 1 if only WinRE runs, 2 if the SOS WIM update ran
        /// first.
        /// </summary>
        private int WreWimUpdateStep;

        /// <summary>
        /// Folder for the msiexec and Windows-installer logs under the common application data
        /// folder; it is set in every mode.
        /// </summary>
        private string plugInLogPath;
        /// <summary>
        /// Set only in self-update mode; it holds the deployer log and the per-installer logs of
        /// SelfUpdateTaskFunc.
        /// </summary>
        private string selfUpdateDeployerLogPath;
        private bool _isSelfUpdate;
        #endregion


        /// <summary>
        /// args[0] is never inspected; options start at args[1]. Example: {"x", "C:\dl", "-m"}
        /// gives root "C:\dl\" and no-UI mode, and {"x", "-s"} gives silent mode with a null root.
        /// Any array of length 1 or 4 and up throws WrongParameterException.
        /// </summary>
        public Deploy(string[] args)
        {
            SOS_Installer_ProgramInfo = new utilities.ProgramInfo(xmlhelper.PartitionType.TorritixSupport.ToString(), 
                null, SOS_Installer_Publisher);

            WinreWIM_Installer_ProgramInfo = new utilities.ProgramInfo(xmlhelper.PartitionType.WINREWIM.ToString(),
                null, SOS_Installer_Publisher);

            Windows_Installer_ProgramInfo = new utilities.ProgramInfo(xmlhelper.PartitionType.Windows.ToString(), 
                null, SOS_Installer_Publisher);

            // Separate from isSilentMode so that a second -s can be detected and rejected.
            bool isSilentModeExist = false;
            bool isSilentMode = false;
            string rootPath = null;
            plugInLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                SOS_Installer_Publisher, "SARemediation", "log", "plugin");
            LogWrapper.Logger.Info("Command args:" + args);
            LogWrapper.Logger.FatalIf(null != args, "Deploy() args can't be null!");

            // Self-update mode is decided only by args[1], case-insensitive. It has no UI. It
            // returns early, so _xmlWrapper and _downloadRootPath stay unset, and every later
            // method must check _isSelfUpdate first.
            if ("-selfupdate".Equals(args?.Length > 1 ? args[1].ToLower() : null))
            {
                // Self-update also forces no-UI mode, so no dialog or visible window is used on
                // that path.
                _isSelfUpdate = true;
                _isNoUIMode = true;
                selfUpdateDeployerLogPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), SOS_Installer_Publisher, "SARemediation", "log");
                bool debugMode = !Utils.IsReleaseBuild();
                // In self-update mode the logger writes to its own file in this folder; debug
                // output is on unless Utils.IsReleaseBuild reports a release build.
                LogWrapper.Logger.Init(Path.Combine(selfUpdateDeployerLogPath, SelfUpdate_Deployer_LogFile), null, debugMode);
                return;
            }
            // Only 2 or 3 entries are accepted, which means one or two options after args[0].
            if (1 < args.Length && 3 >= args.Length)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    if (Silent_Mode_Param.Equals(args[i], StringComparison.OrdinalIgnoreCase))
                    {
                        if (isSilentModeExist)
                        {
                            LogWrapper.Logger.Error("More than 1 silent mode parameters were found!\n\nCommandline:\n" + string.Join(" ", args));

                            throw new WrongParameterException("More than 1 silent mode parameters were found!\n\nCommandline:\n" + string.Join(" ", args));
                        }
                        else
                        {
                            isSilentModeExist = true;
                            isSilentMode = true;
                        }
                    }
                    else if (Minor_Mode_Param.Equals(args[i], StringComparison.OrdinalIgnoreCase))
                    {
                        _isNoUIMode = true;
                    }
                    else
                    {
                        // Any token that is neither -s nor -m is taken as the root path, so a
                        // second such token, even a mistyped option, throws.
                        if (null != rootPath)
                        {
                            LogWrapper.Logger.Error("More than 1 rootPaths were found!\n\nCommandline:\n" + string.Join(" ", args));
                            throw new WrongParameterException("More than 1 rootPaths were found!\n\nCommandline:\n" + string.Join(" ", args));
                        }
                        else
                        {
                            rootPath = args[i];
                        }
                    }
                }
            }
            else
            {
                LogWrapper.Logger.Error("Illegal number of parameters. Only 1 or 2 parameters are allowed!\n\nCommandline:\n" + string.Join(" ", args));
                throw new WrongParameterException("Illegal number of parameters. Only 1 or 2 parameters are allowed!\n\nCommandline:\n" + string.Join(" ", args));
            }

            // Appending the separator keeps _downloadRootPath + TargetPath a valid path; "C:\dl"
            // becomes "C:\dl\", and a value that already ends with it stays unchanged.
            if (null != rootPath &&
                !rootPath.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
            {
                rootPath += Utils.PATH_SEPARATOR_WINDOWS_STRING;

            }

            // Outside silent mode the root must exist, which also rejects a null root; in silent
            // mode a null or missing root goes on to XMLWrapper unchanged.
            if (!isSilentMode && !Directory.Exists(rootPath))
            {
                LogWrapper.Logger.Error("Illegal Root path. Root path must exist if not in silent mode!\n\nCommandline:\n" + string.Join(" ", args));
                throw new WrongParameterException("Illegal Root path. Root path must exist if not in silent mode!\n\nCommandline:\n" + string.Join(" ", args));
            }

            _downloadRootPath = rootPath;
            _isSilentMode = isSilentMode;
            _xmlWrapper = new XMLWrapper(rootPath);

            // Clears any earlier deployer result before the run, so a stale file is never read as
            // this pass's outcome.
            _xmlWrapper.CleanDeployerResult();
        }

        public bool IsSilentMode()
        {
            return _isSilentMode;
        }

        public bool IsNoUIMode()
        {
            return _isNoUIMode;
        }

        /// <summary>
        /// Records FAIL_USER_REJECT against the SOS program, with an empty retry code, as the whole
        /// deployment result.
        /// </summary>
        public void OnCancel()
        {
            LogWrapper.Logger.Info("Deployer.OnCancel()");
            List<xmlhelper.Result.InstallResultInfo> insResults = new List<xmlhelper.Result.InstallResultInfo>()
            {
                new InstallResultInfo(xmlhelper.Result.InstallResultCode.FAIL_USER_REJECT, false, SOS_Installer_ProgramInfo)
            };
            _xmlWrapper.BuildDeployResult(insResults, "");
        }

        /// <summary>
        /// Writes a result with no install entries, only the retry code, and returns whether
        /// BuildDeployResult succeeded.
        /// </summary>
        public bool CreateRetryUpdateConfigResult(string strRetryCode)
        {
            return _xmlWrapper.BuildDeployResult(null, strRetryCode);
        }

        /// <summary>
        /// A run counts as a retry when the last stored update signature equals the current
        /// manifest hash; e.g. the same hash deployed twice marks the second run as a retry. Any
        /// exception is logged and swallowed, so telemetry never stops the deployment.
        /// </summary>
        private void SaveTelemetryInfo(string errCode)
        {
            LogWrapper.Logger.Debug("SaveTelemtryInfo enter:" + BackendManifestsCopy.HashString);
            try
            {
                var lastHash = UpdaterUtils.GetLastUpdateSignature();
                bool isRetry = (null != lastHash && string.Equals(lastHash, BackendManifestsCopy.HashString));

                UpdaterUtils.SaveUpdateInfo(errCode, isRetry, BackendManifestsCopy.HashString, BackendManifestsCopy.VerBuildName);
            }
            catch(Exception ex)
            {
                LogWrapper.Logger.Error("Deployer.SaveTelemetryInfo error: " + ex);
            }
        }
      
        /// <summary>
        /// Sums the OS, SOS WIM and WinRE WIM estimates, then adds each Windows installer's
        /// EstimatedSeconds when GetDeployInfo succeeds; e.g. 60 + 30 + 20 plus installers of 40
        /// and 50 gives 200. Unlike DeployTaskFunc it adds no WIM copy time, and in self-update
        /// mode it returns 0 and true.
        /// </summary>
        public bool GetWholeDeploymentTimeSeconds(out int totalSeconds)
        {
            if (_isSelfUpdate)
            {
                totalSeconds = 0;
                return true;
            }
            bool bRet = true;
            //Win
            List<InstallerInfo> windowsInstallers;

            //Backend
            List<BackendFileInfo> backendFiles;

            PrisaRix.sosinstaller.InstallEntry[] soswim_entries, winrewim_entries, install_entries;

            List<DeleteNodeInfo> delNodes = null;
            List<RegistryChangeInfo> registryChanges = null;

            int osEstimatedSeconds;
            int soswimEstimatedSeconds;
            int winrewimEstimatedSeconds;

            string soswimContainerName, winrewimContainerName;
            Dictionary<PartitionType, List<BackendFileInfo>> backendFileInfos;

            bRet = _xmlWrapper.GetDeployInfo(out windowsInstallers, out backendFiles,
                out install_entries, out soswim_entries, out winrewim_entries, out backendFileInfos,
                out delNodes, out registryChanges, out soswimContainerName, out winrewimContainerName,
                out osEstimatedSeconds,
                out soswimEstimatedSeconds,
                out winrewimEstimatedSeconds);
            // Summed before bRet is checked, so on failure the caller still gets the three
            // estimates and a false return.
            totalSeconds = osEstimatedSeconds + soswimEstimatedSeconds + winrewimEstimatedSeconds;

            int windowsEstimatedSeconds = 0;
            if (bRet)
            {
                windowsEstimatedSeconds = 0;
                if (null != windowsInstallers &&
                    0 < windowsInstallers.Count)
                {
                    foreach (InstallerInfo installer in windowsInstallers)
                    {
                        windowsEstimatedSeconds += installer.EstimatedSeconds;
                    }
                }

                totalSeconds += windowsEstimatedSeconds;
            }
            LogWrapper.Logger.Info("Deployer.GetWholeDeploymentTimeSeconds() totalSeconds:" + totalSeconds);

            return bRet;
        }
        /// <summary>
        /// Shows the power dialog only when UI is allowed, the image is complete and the power
        /// check fails; otherwise it returns true. ShowDialog returns a nullable bool, so a closed
        /// dialog with no result counts as false.
        /// </summary>
        public bool needPerformInstallation()
        {
            bool bRet = true;
            //do WMI query, only if when BIOS is complete
            if (!_isNoUIMode && Utils.IsImageComplete() && !PowerChecker.isPowerSupportUpdate(_downloadRootPath))
            {
                PowerCheckNotifyUI pcnUI = new PowerCheckNotifyUI();
                bRet = pcnUI.ShowDialog() == true;
            }
            LogWrapper.Logger.Info("Deployer.needPerformInstallation needed: " + bRet);
            return bRet;
        }
        /// <summary>
        /// Returns right after starting a worker thread; the caller does not wait for the
        /// deployment. If the power dialog is declined, OnCancel records FAIL_USER_REJECT and no
        /// window or thread is created.
        /// </summary>
        public void ExecuteDeploy()
        {
            LogWrapper.Logger.Info("Deployer.ExecuteDeploy()");
            if (_isSelfUpdate)
            {
                Thread threadForSelfUpdate = new Thread(new ThreadStart(SelfUpdateTaskFunc));
                threadForSelfUpdate.Start();
                return;
            }
            if (!needPerformInstallation())
            {
                OnCancel();

                return;
            }
            this.progressIndicatorWindow = new UpdatingWindow();
            // Set before the worker starts, so the window's mode is fixed before the first
            // progress call.
            this.progressIndicatorWindow.RunInSilentMode(_isSilentMode || _isNoUIMode);
            Thread threadForDeploy = new Thread(new ParameterizedThreadStart(DeployTaskFunc));

            threadForDeploy.Start(this.progressIndicatorWindow);
            // Runs on the calling thread, in parallel with the worker just started.
            SOSControl.ResetSosEnableTimes();
        }

        /// <summary>
        /// Each stage appends to insResults and adds "Name: Code," pieces to errorCode, e.g.
        /// "Windows:FAIL_CHECKSUM_ERROR,SOSWIM: FAIL_UNKNOWN,". The method goes on after failures,
        /// so later stages still run, and the result file is written once at the end.
        /// </summary>
        private void DeployTaskFunc(object param)
        {
            LogWrapper.Logger.Info("Deployer.DeployTaskFunc()");
            UpdatingWindow progressIndicatorWindow = (UpdatingWindow)param;
           
            bool isAllSucceed = true;

            //Win
            List<InstallerInfo> windowsInstallers;

            //Backend
            List<BackendFileInfo> backendFiles;

            PrisaRix.sosinstaller.InstallEntry[] soswim_entries, winrewim_entries, install_entries;
            List<DeleteNodeInfo> delNodes = null;
            List<RegistryChangeInfo> registryChanges = null;
            int osEstimatedSeconds;
            int soswimEstimatedSeconds;
            int winrewimEstimatedSeconds;
            // The estimated copy seconds for the support-assist WIM and the WinRE WIM, from
            // ComputeWimDeployerTime.
            int soswimCopySeconds = 0;
            int winrewimCopySeconds = 0;
            bool shouldRestartSystem = false;
            bool isNeedRestartSystem = false;
            string soswimContainerName, winrewimContainerName;
            bool isWindowsFilesMatched;
            string errorCode = string.Empty;
            xmlhelper.Result.InstallResultInfo insResult = null;
            List<xmlhelper.Result.InstallResultInfo> insResults = new List<xmlhelper.Result.InstallResultInfo>();
            ProcessStartInfo processStartInfo;
            Dictionary<PartitionType, List<BackendFileInfo>> backendFileInfos = null;
            // Even on failure the method goes on; arrays and lists that were not filled are
            // checked for null or replaced with empty arrays below.
            bool retStatus = _xmlWrapper.GetDeployInfo(out windowsInstallers, out backendFiles,
                out install_entries, out soswim_entries, out winrewim_entries, out backendFileInfos,
                out delNodes, out registryChanges, out soswimContainerName, out winrewimContainerName,
                out osEstimatedSeconds,
                out soswimEstimatedSeconds,
                out winrewimEstimatedSeconds);

            if (retStatus)
            {

                LogWrapper.Logger.Info(string.Format("soswim entries {0} winrewim entries {1}:", 
                    soswim_entries != null? soswim_entries.Length : 0, 
                    winrewim_entries != null ? winrewim_entries.Length:0));
                LogWrapper.Logger.Info(string.Format("delNodes entries {0}", delNodes != null ? delNodes.Count:0));
                LogWrapper.Logger.Info(string.Format("registryChanges entries {0}", registryChanges != null ? registryChanges.Count:0));
                LogWrapper.Logger.Info(string.Format("soswim container {0}, winrewim container {1}", 
                    soswimContainerName, winrewimContainerName));
            }

            // The parse failure is reported against the SOS program, and retStatus false also
            // skips telemetry at the end.
            if (!retStatus)
            {
                LogWrapper.Logger.Info("Deployer.DeployTaskFunc() _xmlWrapper.GetDeployInfo failed");
                insResult = new InstallResultInfo(InstallResultCode.FAIL_WRONG_PARAMETER, false, SOS_Installer_ProgramInfo, null, ERROR_MSG_PARSE_INFO_FAILED);
                WindowHelper.NotifyError(insResult.ResultCode);
                insResults.Add(insResult);
            }

            //Verify signature of windows files,if failed, don't install
            if (null != backendFiles && 0 < backendFiles.Count)
            {
                // A mismatch records one Windows failure and leaves isWindowsFilesMatched false,
                // which is the only thing that stops the Windows installers from running later.
                isWindowsFilesMatched = _xmlWrapper.AreWindowsFilesSignatureMatched(backendFiles);
                if (!isWindowsFilesMatched)
                {
                    isAllSucceed = false;
                    insResult = new InstallResultInfo(InstallResultCode.FAIL_WRONG_PARAMETER, false, Windows_Installer_ProgramInfo, null, ERROR_MSG_WIN_FILES_SIGNATURE_ERROR);
                    errorCode += "Windows:FAIL_CHECKSUM_ERROR,";
                    WindowHelper.NotifyError(insResult.ResultCode);
                    insResults.Add(insResult);
                }
            }
            else
            {
                // An empty or missing file list also blocks every Windows installer, but it
                // records no result entry.
                LogWrapper.Logger.Warn("windowsFiles is empty!");
                isWindowsFilesMatched = false;
            }

            // The OS estimate counts only when install entries exist, and each WIM with entries
            // adds copy time plus its estimate; e.g. OS 100, SOS copy 3 + 50, WinRE copy 2 + 40
            // gives 195.
            int totalEstimatedSeconds = 0;
            if (install_entries != null && install_entries.Length != 0)
            {
                totalEstimatedSeconds = osEstimatedSeconds;
            }
            if (soswim_entries != null && soswim_entries.Length != 0)
            {
                soswimCopySeconds = ComputeWimDeployerTime(this._downloadRootPath, PartitionType.SOSWIM);
                totalEstimatedSeconds += soswimCopySeconds;
                totalEstimatedSeconds += soswimEstimatedSeconds;
            }
            else
            {
                // Zeroed so that the progress math below treats a WIM with no entries as taking no
                // time.
                soswimEstimatedSeconds = 0;
            }

            if (winrewim_entries != null && winrewim_entries.Length != 0)
            {
                winrewimCopySeconds = ComputeWimDeployerTime(this._downloadRootPath, PartitionType.WINREWIM);
                totalEstimatedSeconds += winrewimCopySeconds;
                totalEstimatedSeconds += winrewimEstimatedSeconds;
            }
            else
            {
                winrewimEstimatedSeconds = 0;
            }

           
            // totalSeconds is the remaining-time counter, lowered as each stage finishes;
            // totalEstimatedSeconds stays as the whole.
            int totalSeconds = totalEstimatedSeconds;
            bool isESPRefreshNeeded = false;
            bool isTorritixSupportRefreshNeeded = false;
            if (null != delNodes && delNodes.Count > 0)
            {
                // Walks backward because Windows registry nodes are removed with RemoveAt(i);
                // going backward keeps the lower indices still to visit valid.
                for (int i = delNodes.Count - 1; i >= 0; i--)
                {
                    DeleteNodeInfo delNodeInfo = delNodes[i];
                    LogWrapper.Logger.Info("Delete node path: " + delNodeInfo.TargetPath + " partition: " + delNodeInfo.Partition);
                    if (delNodeInfo.Partition == PartitionType.Windows && delNodeInfo.IsRegisterKey)
                    {
                        LogWrapper.Logger.Info("Try to delete windows register key: " + delNodeInfo.TargetPath);
                        string regPath = delNodeInfo.TargetPath;
                        RegistryHive root = RegistryHive.LocalMachine;
                        string subKeyName = string.Empty;
                        string valueName = string.Empty;
                        // Removed before parsing, so Windows registry nodes never reach
                        // sosinstaller.uninstall, even when their path fails to parse.
                        delNodes.RemoveAt(i);

                        if (!DeleteNodeConfig.ParseRegPath(regPath, ref root, ref subKeyName,
                            ref valueName))
                        {
                            LogWrapper.Logger.Error("Failed to parse the register key: " + regPath);
                            continue;
                        }

                        // Empty NewData means the value is deleted outright.
                        if (string.IsNullOrEmpty(delNodeInfo.NewData))
                        {
                            Utils.DelRegistry(root, subKeyName, valueName, RegistryView.Registry64);
                            continue;
                        }

                        object curValue;
                        RegistryValueKind regKind = RegistryValueKind.String;
                        //ignore the deletion if new data not match, since some program would modify the stored content by own
                        if (!Utils.GetRegistryInfo(root, subKeyName, valueName, out curValue, out regKind, RegistryView.Registry64))
                        {
                            LogWrapper.Logger.Warn("Failed to get the register information: " + regPath);
                            continue;
                        }

                        // A null current value leaves the key unchanged; the compare ignores case,
                        // so stored "abc" against NewData "ABC" writes nothing.
                        if (curValue != null &&
                            string.Compare(curValue.ToString(), delNodeInfo.NewData, true) != 0)
                        {
                            // Only String and DWord values are rewritten; a DWord is written only
                            // when NewData parses as an int, and any other kind is left as it is.
                            if (regKind == RegistryValueKind.String)
                            {
                                Utils.SetRegistryInfo(root, subKeyName, valueName,
                                delNodeInfo.NewData, regKind, RegistryView.Registry64);
                            }
                            //int32
                            else if (regKind == RegistryValueKind.DWord)
                            {
                                int tmpValue = 0;
                                if (int.TryParse(delNodeInfo.NewData, out tmpValue))
                                {
                                    Utils.SetRegistryInfo(root, subKeyName, valueName,
                                tmpValue, regKind, RegistryView.Registry64);
                                }
                            }
                        }

                        continue;
                    }

                    if (delNodeInfo.Partition == PartitionType.ESP && !delNodeInfo.IsRegisterKey)
                    {
                        // If the ESP cannot be mounted, the mount-point folder is deleted and the
                        // node is skipped here; it stays in delNodes and is still passed to
                        // sosinstaller.uninstall.
                        if (!PartitionHelper.TryMountPartition(PartitionHelper.CompID.ESP, PrisaRix.wiminstaller.ESPMP))
                        {
                            FileUtils.DeleteDirQuietly(PrisaRix.wiminstaller.ESPMP, true);
                            continue;
                        }

                        try
                        {
                            List<BackendFileInfo> espFiles = null;
                            if (backendFileInfos.ContainsKey(PartitionType.ESP))
                            {
                                espFiles = backendFileInfos[PartitionType.ESP];
                            }
                            // Set before the uninstall attempt, so an ESP rescan is requested even
                            // if UninstallSimpleNode throws.
                            isESPRefreshNeeded = true;
                            LogWrapper.Logger.Info("Try to delete file or folder on ESP, delete node path: " + delNodeInfo.TargetPath);
                            PrisaRix.sosinstaller.UninstallSimpleNode(PrisaRix.wiminstaller.ESPMP, delNodeInfo, espFiles);

                        }
                        catch (Exception ex)
                        {
                            LogWrapper.Logger.Error("Failed to delete on ESP: " + ex);
                        }
                        finally
                        {
                            // Each ESP node mounts and unmounts the partition on its own; the
                            // unmount runs in finally, including after an exception.
                            PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.ESP, PrisaRix.wiminstaller.ESPMP);
                        }
                    }
                }
                // Gets every node left after the Windows registry removals, ESP nodes included,
                // and reports whether the support partition needs a rescan.
                PrisaRix.sosinstaller.uninstall(delNodes, backendFileInfos, out isTorritixSupportRefreshNeeded);   
            }

            if (soswim_entries == null)
            {
                LogWrapper.Logger.Info("Deployer.DeployTaskFunc() null == soswim_entries");
                // Replaced with empty arrays so the Length checks below cannot throw.
                soswim_entries = new PrisaRix.sosinstaller.InstallEntry[0];
            }
            if (winrewim_entries == null)
            {
                LogWrapper.Logger.Info("Deployer.DeployTaskFunc() null == winrewim_entries");
                winrewim_entries = new PrisaRix.sosinstaller.InstallEntry[0];
            }
            if (soswim_entries.Length != 0 || winrewim_entries.Length != 0)
            {
                LogWrapper.Logger.Info(string.Format("Deployer.DeployTaskFunc() soswiminstall_entries.Length{0},winrewim_install_entries.length{1}:",
                    soswim_entries.Length, winrewim_entries.Length));
                // The last argument is the time left after both WIM stages; with the 195 example
                // it is 195 - 50 - 3 - 2 - 40 = 100.
                progressIndicatorWindow.InstallationStart(WIM_Installer_DisplayName, totalEstimatedSeconds, totalSeconds, totalSeconds - soswimEstimatedSeconds - soswimCopySeconds - winrewimCopySeconds - winrewimEstimatedSeconds);
            }

            // The same result path is passed to every WIM and install stage, and each
            // ParseInstallResult reads this folder, so each stage reads what the most recent stage
            // wrote.
            string tempResultFolder = utilities.Utils.GenerateRandomTempPath(DUPlugin_Temporary_Folder_Prefix);
            string resultXmlPath = Path.Combine(tempResultFolder, "install_result.xml");
            bool allSosWimInstallSucceed = true;
            TotalWimUpdateActNum = 0;
            // WinRE is checked before SOS only to count it; it runs after the SOS WIM update. A
            // rejected non-empty list records a WinRE failure, and either way the list becomes
            // null, which skips the WinRE stage.
            if (!PrisaRix.sosinstaller.needStartInstall(winrewim_entries))
            {
                if (winrewim_entries.Length != 0)
                {
                    WindowHelper.NotifyError(InstallResultCode.FAIL_WRONG_PARAMETER);
                    insResult = new InstallResultInfo(InstallResultCode.FAIL_WRONG_PARAMETER, false, WinreWIM_Installer_ProgramInfo);
                    insResults.Add(insResult);
                    errorCode += "WinreWIM: FAIL_CHECKSUM_ERROR,";
                }
                winrewim_entries = null;
            }
            else
            {
                TotalWimUpdateActNum++;
                CurrentWreWimUpdateProgress = 0;
            }

            xmlhelper.Result.InstallResultCode sosWimInstallResultCode = InstallResultCode.SUCCESS;
            bool isNeedShowSoSWimInstallResult = false;

            // A rejected SOS WIM list is not added to insResults here; its code travels in
            // sosWimInstallResultCode and is reported under the SOS program later.
            if (!PrisaRix.sosinstaller.needStartInstall(soswim_entries))
            {
                if (soswim_entries != null && soswim_entries.Length != 0)
                {
                    isNeedShowSoSWimInstallResult = true;
                    sosWimInstallResultCode = InstallResultCode.FAIL_WRONG_PARAMETER;
                    WindowHelper.NotifyError(InstallResultCode.FAIL_WRONG_PARAMETER);
                }
                soswim_entries = null;
            }


            // The SOS WIM update also runs when only delete nodes or registry changes target
            // SOSWIM, in which case soswim_entries is null when passed to StartWimUpdate.
            if (soswim_entries != null || ( null!=delNodes && delNodes.Exists(e=>e.Partition == PartitionType.SOSWIM) ||
                (null != registryChanges && registryChanges.Exists(e=>e.Partition == PartitionType.SOSWIM))))
            {
                TotalWimUpdateActNum ++;
                CurrentSosWimUpdateProgress = 0;
                List<BackendFileInfo> sosFiles = null;
                if (null != backendFileInfos && backendFileInfos.ContainsKey(PartitionType.SOSWIM))
                {
                    sosFiles = backendFileInfos[PartitionType.SOSWIM];
                }
                allSosWimInstallSucceed = PrisaRix.wiminstaller.StartWimUpdate(PartitionType.SOSWIM, soswim_entries, soswimContainerName, resultXmlPath, mountSosWimProgressCallBackHandler, null, delNodes, registryChanges, sosFiles);
                LogWrapper.Logger.WarnIf(allSosWimInstallSucceed, "Deployer.DeployTaskFunc() SosWiminstaller.start failed");

                // The stage outcome comes from the result file; the return value of StartWimUpdate
                // is used only for the log line above.
                allSosWimInstallSucceed = _xmlWrapper.ParseInstallResult(tempResultFolder, out insResult);

                if (!allSosWimInstallSucceed)
                {
                    LogWrapper.Logger.Info("Deployer.DeployTaskFunc() wimUpdate _xmlWrapper.ParseInstallResult failed");
                    sosWimInstallResultCode = InstallResultCode.FAIL_UNKNOWN;
                    errorCode += "SOSWIM: FAIL_UNKNOWN,";
                }

                // insResult can be null here if the result file could not be parsed, hence the
                // null check.
                if (null != insResult && insResult.ResultCode != InstallResultCode.SUCCESS)
                {
                    LogWrapper.Logger.Error("Deployer.DeployTaskFunc() wimUpdate insResult.ResultCode failed:" + insResult.ResultCode);
                    allSosWimInstallSucceed = false;
                    sosWimInstallResultCode = insResult.ResultCode;
                    errorCode += "SOSWim: " + insResult.ResultCode.ToString() + ",";
                    WindowHelper.NotifyError(insResult.ResultCode);
  
                }
                // DISM cleanup runs here only when no WinRE stage follows; otherwise the WinRE
                // stage cleans up after its own update.
                if (null == winrewim_entries)
                {
                    utilities.DismUtils.Instance.Cleanup();
                }

                // The SOS partition stage reuses allSosWimInstallSucceed, so this stage's failure
                // is kept in isAllSucceed.
                isAllSucceed &= allSosWimInstallSucceed;
                isNeedShowSoSWimInstallResult = true;
                totalSeconds -= soswimEstimatedSeconds;
                totalSeconds -= soswimCopySeconds;
            }

            bool allWinreWimSucceed = true;
            if (winrewim_entries != null)
            {
                // The WinRE WIM runs last, so its step is the count of WIM updates that run.
                WreWimUpdateStep = TotalWimUpdateActNum;
                // WinRE gets the delete nodes but no registry changes and no backend file list.
                allWinreWimSucceed = PrisaRix.wiminstaller.StartWimUpdate(PartitionType.WINREWIM, winrewim_entries, winrewimContainerName, resultXmlPath, mountWreWimProgressCallBackHandler, null, delNodes, null, null);
                LogWrapper.Logger.WarnIf(allWinreWimSucceed, "Deployer.DeployTaskFunc() WinreWiminstaller.start failed");

                allWinreWimSucceed = _xmlWrapper.ParseInstallResult(tempResultFolder, out insResult);
                utilities.DismUtils.Instance.Cleanup();
                
                if (!allWinreWimSucceed)
                {
                    LogWrapper.Logger.Info("Deployer.DeployTaskFunc() WinreWimUpdate _xmlWrapper.ParseInstallResult failed");

                    // A missing result file gives FAIL_UNKNOWN, and the code check below then adds
                    // a second piece, so errorCode receives "WinreWIM: FAIL_UNKNOWN," twice.
                    insResult = new InstallResultInfo(InstallResultCode.FAIL_UNKNOWN, false, WinreWIM_Installer_ProgramInfo, null, LACK_INSTALL_RESULT_FILE);
                    errorCode += "WinreWIM: FAIL_UNKNOWN,";
                }

                if (insResult.ResultCode != InstallResultCode.SUCCESS)
                {
                    LogWrapper.Logger.Error("Deployer.DeployTaskFunc() WinreWimUpdate insResult.ResultCode failed:" + insResult.ResultCode);
                    allWinreWimSucceed = false;
                    errorCode += "WinreWIM: " + insResult.ResultCode.ToString() + ",";
                    WindowHelper.NotifyError(insResult.ResultCode);
                }

                // Once the WinRE stage runs, exactly one WinRE entry is added, whatever its
                // outcome.
                insResults.Add(insResult);
                totalSeconds -= winrewimCopySeconds;
                totalSeconds -= winrewimEstimatedSeconds;
            }
          
            if (install_entries == null)
            {
                LogWrapper.Logger.Info("Deployer.DeployTaskFunc() null == install_entries");
                install_entries = new PrisaRix.sosinstaller.InstallEntry[0];
            }
            if (install_entries.Length != 0)
            {
                LogWrapper.Logger.Info("Deployer.DeployTaskFunc() install_entries.Length:" + install_entries.Length);
            }

            // Starts the support-partition progress phase; passing 0 as the last value marks it as
            // the final stretch before the Windows installers.
            if (totalEstimatedSeconds > 0)
            {
                progressIndicatorWindow.InstallationStart(SOS_Installer_DisplayName, totalEstimatedSeconds, totalSeconds, 0);
            }

            if (install_entries != null && install_entries.Length != 0)
            {
                // The refresh flags from the uninstall and ESP steps go to the installer; its
                // return value is overwritten by the parsed result just below.
                allSosWimInstallSucceed = PrisaRix.sosinstaller.start(install_entries, resultXmlPath, isTorritixSupportRefreshNeeded, isESPRefreshNeeded);
                LogWrapper.Logger.WarnIf(allSosWimInstallSucceed, "Deployer.DeployTaskFunc( sosinstaller.start failed");

                allSosWimInstallSucceed = _xmlWrapper.ParseInstallResult(tempResultFolder, out insResult);

                if (!allSosWimInstallSucceed)
                {
                    LogWrapper.Logger.Info("Deployer.DeployTaskFunc() _xmlWrapper.ParseInstallResult failed");

                    // A missing result file also raises sosWimInstallResultCode to FAIL_UNKNOWN,
                    // but only if it still reads SUCCESS, so an earlier WIM failure code is kept.
                    insResult = new InstallResultInfo(InstallResultCode.FAIL_UNKNOWN, false, SOS_Installer_ProgramInfo, null, LACK_INSTALL_RESULT_FILE);
                    if (InstallResultCode.SUCCESS == sosWimInstallResultCode)
                    {
                        sosWimInstallResultCode = InstallResultCode.FAIL_UNKNOWN;
                    }
                    errorCode += "SOS:FAIL_UNKNOWN,";
                }

                if (insResult.ResultCode != InstallResultCode.SUCCESS)
                {
                    LogWrapper.Logger.Info("Deployer.DeployTaskFunc() insResult.ResultCode failed:" + insResult.ResultCode);
                    allSosWimInstallSucceed = false;
                    WindowHelper.NotifyError(insResult.ResultCode);
                    errorCode += "SOS: " + insResult.ResultCode.ToString() + ",";
                }
                else if (InstallResultCode.SUCCESS != sosWimInstallResultCode)
                {
                    // When the install entries succeeded but the SOS WIM stage failed, the single
                    // SOS entry carries the WIM failure code instead.
                    insResult = new InstallResultInfo(sosWimInstallResultCode, false,SOS_Installer_ProgramInfo, null, LACK_INSTALL_RESULT_FILE);
                }

                insResults.Add(insResult);
            }
            else 
            {
                // With no install entries, no installer rescans the partitions, so the rescans are
                // triggered here directly.
                if (isESPRefreshNeeded)
                {
                    PrisaRix.sosinstaller.force_scan_esp();
                }
                if (isTorritixSupportRefreshNeeded)
                {
                    PrisaRix.sosinstaller.force_scan_dellsupport();
                }
                // An SOS entry is recorded only when the support partition changed or the SOS WIM
                // stage produced an outcome; otherwise nothing is reported for SOS.
                if (isTorritixSupportRefreshNeeded || isNeedShowSoSWimInstallResult)
                {
                    insResult = new InstallResultInfo(sosWimInstallResultCode, false, SOS_Installer_ProgramInfo);
                    insResults.Add(insResult);
                }

            }

            if (isWindowsFilesMatched && null != windowsInstallers && 0 < windowsInstallers.Count)
            {
                LogWrapper.Logger.Info("Deployer.DeployTaskFunc() windowsInstallers.Count:" + windowsInstallers.Count);
                bool isWindowsInstallSucceed = true;

                // Installer estimates are added to the whole, and totalSeconds is reset to that
                // whole; e.g. 195 plus installers of 40 and 60 gives 295, the first window call
                // shows 295 falling to 255, and the second shows 255 falling to 195.
                foreach (InstallerInfo installer in windowsInstallers)
                {
                    totalEstimatedSeconds += installer.EstimatedSeconds;
                }
                totalSeconds = totalEstimatedSeconds;


                // Keeps the code of the latest failed installer; it is reported once in the
                // summary entry below.
                xmlhelper.Result.InstallResultCode windowsPerformResultCode = InstallResultCode.SUCCESS;
                foreach (InstallerInfo installer in windowsInstallers)
                {
                    bool isMSI = isInstallerMSI(installer);
                    string eventLogPath = null;
                    string installerFullPath = null;
                    string result_file_folder_container = null;

                    LogWrapper.Logger.Info("Deployer.DeployTaskFunc() installer: DisplayName:" + installer.Program.DisplayName + ", isMSI:" + isMSI +", IsWinInstaller:" + installer.IsWinInstaller);
                    progressIndicatorWindow.InstallationStart(installer.Program.DisplayName, totalEstimatedSeconds, totalSeconds, totalSeconds - installer.EstimatedSeconds);

                    //plugin needs to stop agent service in advance for some cases,otherwise agent would create dump invalidly during du
                    if (string.Equals(installer.Program.DisplayName, TorritixExcaliburShare.MainOSContents.WinServiceAppName) &&
                        string.Equals(installer.Program.Publisher, TorritixExcaliburShare.MainOSContents.Publisher))
                    {
                        // The service is stopped whether or not the version changes; on a
                        // downgrade the agent is also uninstalled, and this waits for the
                        // uninstall process before installing.
                        bool bStopSvcRet = utilities.ServiceHelper.StopServcie(TorritixExcaliburShare.MainOSContents.WinServiceAppName);
                        LogWrapper.Logger.Info(string.Format("stop service in advance during du, {0}", bStopSvcRet));
                        if (installer.Program.IsVersionDowngrade())
                        {
                            Process p = ServiceHelper.UninstallAgentFunc();
                            if (null != p)
                            {
                                p.WaitForExit();
                            }
                        }
                    }

                    // Up to 11 attempts, 10 seconds apart: failedCount goes 0 to 10, and the
                    // attempt made with failedCount 10 ends the loop whatever its result. A
                    // signature failure breaks out at once, with no retry.
                    int failedCount = 0;
                    do
                    {
                        if (isMSI || installer.IsWinInstaller)
                        {
                            LogWrapper.Logger.FatalIf(string.IsNullOrWhiteSpace(installer.Arguments), "MSI's args should be empty!");

                            // The full path is quoted when it contains whitespace, because it is
                            // joined into a single argument string.
                            string MsiFullPath = Utils.UnifyFileFullName(_downloadRootPath + installer.TargetPath);
                            //add Quotes if MSI's full path has white space characters
                            if (Utils.IsWhiteSpaceIncluded(MsiFullPath))
                            {
                                MsiFullPath = "\"" + MsiFullPath + "\"";
                            }
                            // A new log name is made on every attempt from the current time down
                            // to the second.
                            eventLogPath = plugInLogPath + @"\ServiceInstall" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
                            if (Utils.IsWhiteSpaceIncluded(eventLogPath))
                            {
                                eventLogPath = "\"" + eventLogPath + "\"";
                            }

                            if (isMSI)
                            {
                                if (!Utils.IsSignedByTorritix(MsiFullPath))
                                {
                                    LogWrapper.Logger.Error("The file " + MsiFullPath + " is not signed by Torritix.Ignoring this installer");
                                    insResult = new InstallResultInfo(InstallResultCode.FAIL_INVALID_SIGNATURE, false, installer.Program);
                                    windowsPerformResultCode = InstallResultCode.FAIL_INVALID_SIGNATURE;
                                    errorCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_INVALID_SIGNATURE.ToString() + ",";

                                    break;
                                }

                                // Runs msiexec with "/i <path> /quiet /norestart /Log <log>".
                                processStartInfo = new ProcessStartInfo()
                                {
                                    FileName = Windows_MSI_Executor,
                                    Arguments = "/i " + MsiFullPath + Windows_Installer_Args + eventLogPath,
                                };
                            }
                            else
                            {
                                if (!Utils.IsSignedByTorritix(MsiFullPath))
                                {
                                    LogWrapper.Logger.Error("The file " + MsiFullPath + " is not signed by Torritix.Ignoring this installer");
                                    insResult = new InstallResultInfo(InstallResultCode.FAIL_INVALID_SIGNATURE, false, installer.Program);
                                    windowsPerformResultCode = InstallResultCode.FAIL_INVALID_SIGNATURE;
                                    errorCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_INVALID_SIGNATURE.ToString() + ",";

                                    break;
                                }

                                // A Windows installer that is not an MSI is run directly with the
                                // same quiet, no-restart and log switches.
                                processStartInfo = new ProcessStartInfo()
                                {
                                    FileName = MsiFullPath,
                                    Arguments = Windows_Installer_Args + eventLogPath,
                                };
                            }
                        }
                        else
                        {
                            // Other installers run with their own Arguments and report through
                            // install_result.xml beside the executable, which is cleared first so
                            // that a file from an earlier attempt is not read.
                            installerFullPath = Utils.UnifyFileFullName(_downloadRootPath + installer.TargetPath);
                            if (!Utils.IsSignedByTorritix(installerFullPath))
                            {
                                LogWrapper.Logger.Error("The file " + installerFullPath + " is not signed by Torritix.Ignoring this installer");
                                insResult = new InstallResultInfo(InstallResultCode.FAIL_INVALID_SIGNATURE, false, installer.Program);
                                windowsPerformResultCode = InstallResultCode.FAIL_INVALID_SIGNATURE;
                                errorCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_INVALID_SIGNATURE.ToString() + ",";

                                break;
                            }
                            result_file_folder_container = new FileInfo(installerFullPath).DirectoryName;
                            _xmlWrapper.CleanInstallResult(result_file_folder_container);
                            processStartInfo = new ProcessStartInfo()
                            {
                                FileName = installerFullPath,
                                Arguments = installer.Arguments
                            };
                        }

                        LogWrapper.Logger.Info("Deployer.DeployTaskFunc() ProcessStartInfo: FileName:" +
                            processStartInfo.FileName + ", Arguments:" + processStartInfo.Arguments);
                        Process process = null;
                        // Reset on each attempt, so only the final attempt's restart flag counts.
                        shouldRestartSystem = false;
                        try
                        {
                            process = Process.Start(processStartInfo);
                            process.WaitForExit();

                            // MSI and Windows installers are judged by exit code through
                            // mapMSIExitCodeToInstallResultCode; all others by their result file.
                            if (isMSI || installer.IsWinInstaller)
                            {
                                int exitCode = process.ExitCode;
                                InstallResultCode resultCode = InstallResultCode.SUCCESS;

                                mapMSIExitCodeToInstallResultCode(exitCode, out resultCode, out shouldRestartSystem);
                                isWindowsInstallSucceed = (resultCode == InstallResultCode.SUCCESS);
                                isAllSucceed &= isWindowsInstallSucceed;
                                insResult = new InstallResultInfo(resultCode, shouldRestartSystem, installer.Program, eventLogPath, "MSI exitCode=" + exitCode);
                                if (resultCode != InstallResultCode.SUCCESS)
                                {
                                    windowsPerformResultCode = resultCode;
                                    errorCode += installer.Program.DisplayName + ": " + resultCode.ToString() + ",";
                                }

                                LogWrapper.Logger.Info("Deployer.DeployTaskFunc() MSI exitCode=" + exitCode + ", installResultCode:" + resultCode);
                            }
                            else
                            {
                                isWindowsInstallSucceed = _xmlWrapper.ParseInstallResult(result_file_folder_container, out insResult);

                                isAllSucceed &= isWindowsInstallSucceed;

                                if (!isWindowsInstallSucceed)
                                {
                                    // A missing or unreadable result file counts as FAIL_LACK_FILE
                                    // for this installer and leads to a retry.
                                    insResult = new InstallResultInfo(InstallResultCode.FAIL_LACK_FILE, false, installer.Program, null, LACK_INSTALL_RESULT_FILE);
                                    errorCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_LACK_FILE.ToString() + ",";
                                }
                                else
                                {
                                    shouldRestartSystem = insResult.ShouldRestartSystem;
                                }
                            }
                        }
                        catch (System.ComponentModel.Win32Exception)    // UAC is disabled
                        {
                            LogWrapper.Logger.Info("Deployer.DeployTaskFunc() System.ComponentModel.Win32Exception");
                            // A launch failure is recorded as a user rejection and retried like
                            // any other failure.
                            insResult = new InstallResultInfo(InstallResultCode.FAIL_USER_REJECT, false, installer.Program);
                            errorCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_USER_REJECT.ToString() + ",";
                        }
                        catch (Exception ex)
                        {
                            LogWrapper.Logger.Info("Deployer.DeployTaskFunc() Exception:" + ex);
                            insResult = new InstallResultInfo(InstallResultCode.FAIL_UNKNOWN, false, installer.Program, null, "Unknown exception:" + ex);
                             errorCode += installer.Program.DisplayName + ": " + InstallResultCode.FAIL_UNKNOWN.ToString() + ",";
                        }
                        finally
                        {
                            process?.Dispose();
                        }

                        // The null-conditional lets a null insResult count as not succeeded, which
                        // leads to a retry.
                        if (InstallResultCode.SUCCESS == insResult?.ResultCode ||
                            failedCount >= 10)
                        {
                            break;
                        }

                        ++failedCount;
                        LogWrapper.Logger.Info(string.Format("Install failed, do it again later, {0}", failedCount));
                        Thread.Sleep(10000);
                    }while(true);

                    // The restart flag is ORed across installers, so one installer that needs a
                    // restart is enough to set it.
                    isNeedRestartSystem |= shouldRestartSystem;

                    // Only the result of the final attempt is judged here; a failure sets
                    // isAllSucceed false and shows an error.
                    if (insResult.ResultCode != InstallResultCode.SUCCESS)
                    {
                        isAllSucceed = false;
                        windowsPerformResultCode = insResult.ResultCode;
                        WindowHelper.NotifyError(insResult.ResultCode);
                    }
                   
                    totalSeconds -= installer.EstimatedSeconds;
                }
                // Only this summary entry goes into insResults; per-installer outcomes appear only
                // in errorCode and the log.
                insResult = new InstallResultInfo(windowsPerformResultCode, false, Windows_Installer_ProgramInfo);
                insResults.Add(insResult);
            }
            // allSosWimInstallSucceed holds the support-install outcome if that stage ran,
            // otherwise the SOS WIM outcome; the SOS WIM failure is also kept in isAllSucceed, so
            // it is not lost when the variable is reused.
            progressIndicatorWindow.InstallationEnd(isAllSucceed && allSosWimInstallSucceed && allWinreWimSucceed);
            if (!(isAllSucceed && allSosWimInstallSucceed && allWinreWimSucceed))
            {
                WindowHelper.NotifyError(InstallResultCode.FAIL_UNKNOWN);
            }

            // The result is written after every stage, whether or not any stage failed; telemetry
            // is saved only when the deploy info was parsed.
            _xmlWrapper.BuildDeployResult(insResults, "");
            if (retStatus)
            {
                SaveTelemetryInfo(errorCode);
            }
            LogWrapper.Logger.Info("Deployer.DeployTaskFunc() Exit");
        }

        /// <summary>
        /// Self-update: mounts the DSP partition, unpacks installers.zip, and runs the service and
        /// then the plugin installer. Each runs only if signed by Torritix and IsUpdateNeeded says
        /// so. Unmount and temp cleanup run in finally, including after an exception.
        /// </summary>
        private void SelfUpdateTaskFunc()
        {
            LogWrapper.Logger.Debug("Deployer.SelfUpdateTaskFunc() enter");
            // The partition is mounted at this folder and the installers are unpacked into the
            // temp folder beside it; both are cleaned up in finally.
            string dspPartition = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, "dellsupport");
            string destTemFolder = Path.Combine(TorritixExcaliburShare.MainOSContents.ExcaliburDataFolder, "installersTemp");
            try
            {
                if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, dspPartition))
                {

                    string installersPath = Path.Combine(dspPartition, @"apps\bin\osri\mainos", "installers.zip");
                    string appInstaller = Path.Combine(destTemFolder, "TorritixSupportAssistRemediationServiceInstaller.exe");
                    string pluginInstaller = Path.Combine(destTemFolder, "PrisaRixSupportAssistPlugin.exe");

                    //unzip and install app first
                    if (File.Exists(installersPath))
                    {
                        //overwrite
                        new ZipCompress().ExtractZipFile(installersPath, destTemFolder, true);
                        string installLogFile;
                        int exitCode;
                        string outputContent;
                        // The service installer is handled before the plugin installer, and each
                        // one separately: a missing, unsigned or up-to-date file is only logged,
                        // and a nonzero exit code is logged but not acted on.
                        if (File.Exists(appInstaller))
                        {
                            if (!Utils.IsSignedByTorritix(appInstaller))
                            {
                                LogWrapper.Logger.Error("The file " + appInstaller + " is not signed by Torritix.Ignoring this installer");
                            }
                            else if (Utils.IsUpdateNeeded(TorritixExcaliburShare.MainOSContents.WinServiceAppName, appInstaller))
                            {
                                installLogFile = Path.Combine(selfUpdateDeployerLogPath, "AgentInstall_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
                                // The log path is appended straight after "/Log " in the shared
                                // switch string.
                                exitCode = ProcessHelper.ExecuteCMD(appInstaller, Windows_Installer_Args + installLogFile, out outputContent);
                                LogWrapper.Logger.Info("Agent install result code:" + exitCode);
                            }
                        }
                        else
                        {
                            LogWrapper.Logger.Warn("Deployer.SelfUpdateTaskFunc() failed to find Uzipped app installer at '" + appInstaller + "'");
                        }

                        if (File.Exists(pluginInstaller))
                        {
                            if (!Utils.IsSignedByTorritix(pluginInstaller))
                            {
                                LogWrapper.Logger.Error("The file " + pluginInstaller + " is not signed by Torritix.Ignoring this installer");
                            }
                            else if (Utils.IsUpdateNeeded(TorritixExcaliburShare.MainOSContents.SAUpdatePluginName, pluginInstaller))
                            {
                                installLogFile = Path.Combine(selfUpdateDeployerLogPath, "PluginInstall_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log");
                                exitCode = ProcessHelper.ExecuteCMD(pluginInstaller, Windows_Installer_Args + installLogFile, out outputContent);
                                LogWrapper.Logger.Info("Plugin install result code:" + exitCode);
                            }
                        }
                        else
                        {
                            LogWrapper.Logger.Warn("Deployer.SelfUpdateTaskFunc() failed to find unziiped plugin installer at '" + pluginInstaller + "' '");
                        }

                    }
                    else
                    {
                        LogWrapper.Logger.Warn("Failed to found the zip file: " + installersPath);
                    }
                }
                else
                {
                    LogWrapper.Logger.Error("Try to Mount DSP Partition failed");
                }
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("SelfUpdateTaskFunc  exception:" + e);
            }
            finally
            {
                // Runs even when the mount failed or an exception was thrown, so the unmount and
                // the temp folder delete are always attempted.
                PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, dspPartition);
                FileUtils.DeleteDirQuietly(destTemFolder, true);
            }
            LogWrapper.Logger.Debug("Deployer.SelfUpdateTaskFunc() exit");
        }

        /// <summary>
        /// Each DISM callback adds 1 whatever the progress object holds; e.g. the 60th callback
        /// with step 2 of 2 shows " 2/2 (20%)".
        /// </summary>
        private void mountWreWimProgressCallBackHandler(Microsoft.Dism.DismProgress progress)
        {
            CurrentWreWimUpdateProgress += 1;
            string actLabel = string.Format(UpdatingWIMLabelFormat, WreWimUpdateStep, TotalWimUpdateActNum, CurrentWreWimUpdateProgress * 100 / WIMUPDATETOTALPERCENTAGE);
            this.progressIndicatorWindow.UpdateProgramLabelContent(WIM_Installer_DisplayName + actLabel);

        }

        /// <summary>
        /// Same counting as the WinRE handler, but the step shown is fixed at 1; e.g. the 90th
        /// callback with 2 updates shows " 1/2 (30%)".
        /// </summary>
        private void mountSosWimProgressCallBackHandler(Microsoft.Dism.DismProgress progress)
        {
            CurrentSosWimUpdateProgress += 1;
            string actLabel = string.Format(UpdatingWIMLabelFormat, 
                WIMUPDATESOSSTEP, TotalWimUpdateActNum, (CurrentSosWimUpdateProgress * 100 / WIMUPDATETOTALPERCENTAGE));
             this.progressIndicatorWindow.UpdateProgramLabelContent(WIM_Installer_DisplayName + actLabel);
        }

        /// <summary>
        /// Estimate is folder bytes / 10485760 + 1 in integer math; a 25 MiB folder (26214400
        /// bytes) gives 2 + 1 = 3. An empty folder gives 1, and any exception also gives 1, so a
        /// WIM with entries always adds at least a second.
        /// </summary>
        private int ComputeWimDeployerTime(string strWimRoot, PartitionType type)
        {
            int totalseconds = 1;
            try
            {
                string wimSubFolder = xmlhelper.Local.LocalFolderConfig.GetWimSubFolder(type);
                long wimFolderSize = utilities.FileSysUtils.CalculateFolderSize(Path.Combine(strWimRoot, wimSubFolder));
                //estimate time
                totalseconds = (int)(wimFolderSize / FileCopySpeed) + 1;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Info("compute wim deployer time fail" + ex);
                totalseconds = 1;
            }

            return totalseconds;
        }
        private bool isInstallerMSI(InstallerInfo installer)
        {
            // The path is lowercased before the check, so "Setup.MSI" also counts as an MSI.
            return installer.TargetPath.ToLower().EndsWith(Windows_MSI_Installer_postfix);
        }
        /// <summary>
        /// Exit codes 0, 1641, 3010 and 1638 map to SUCCESS, and 1641 and 3010 also set the restart
        /// flag. 1602 maps to FAIL_USER_REJECT, 1632 to REBOOT_NEEDED and any other code to
        /// FAIL_UNKNOWN. A result other than SUCCESS, REBOOT_NEEDED included, makes DeployTaskFunc
        /// retry the installer.
        /// </summary>
        private static void mapMSIExitCodeToInstallResultCode(int msiExitCode,
            out xmlhelper.Result.InstallResultCode resCode,
            out bool shouldRestartSystem)
        {
            shouldRestartSystem = false;
            switch (msiExitCode)
            {
                case 0:
                    {
                        resCode = InstallResultCode.SUCCESS;
                        break;
                    }
                case 1641:
                    {
                        LogWrapper.Logger.Fatal("MSI shouldn't reboot system internally!");
                        shouldRestartSystem = true;
                        resCode = InstallResultCode.SUCCESS;
                        break;
                    }
                case 3010:
                    { // reboot needed
                        shouldRestartSystem = true;
                        resCode = InstallResultCode.SUCCESS;
                        break;
                    }
                case 1638:
                    { // there is a higher version
                        LogWrapper.Logger.Fatal("A higher version already exists, no need install again");
                        resCode = InstallResultCode.SUCCESS;
                        break;
                    }
                case 1602:
                    {
                        //The user cancelled the installation.
                        resCode = InstallResultCode.FAIL_USER_REJECT;
                        break;
                    }
                case 1632:
                    resCode = InstallResultCode.REBOOT_NEEDED;
                    break;
                default:
                    {
                        LogWrapper.Logger.Warn("Deployer.mapMSIExitCodeToInstallResultCode() unknown msiExitCode:" + msiExitCode);
                        resCode = InstallResultCode.FAIL_UNKNOWN;
                        break;
                    }
            }
        }
        /// <summary>
        /// Read from resources when the class is first used; it is the title of the
        /// support-partition progress phase.
        /// </summary>
        private static string SOS_Installer_DisplayName = Deployer.Resx.Resources.SOS_Installer_DisplayName;

        /// <summary>
        /// Title of the WIM progress phase and the prefix of every WIM progress label.
        /// </summary>
        private static string WIM_Installer_DisplayName = Deployer.Resx.Resources.WIM_Installer_DisplayName;
    }
}
