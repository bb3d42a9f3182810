/*
 * Implements the host's IDUPlugin contract for a recovery-partition updater: it tells the host
 * which manifests to download, decides from them which partition files must change, and runs
 * Deployer.exe to apply the result. The order of calls matters: PreUpdateCheck lists the current
 * and "previous" manifests plus the override file; DoUpdateCheck validates what arrived and builds
 * the file download list and the deployer manifest; RefreshDownloadList trims files already on
 * disk; InitiateUpdate starts the deployer and turns its result file into InstallResult entries.
 * Instance fields carry data between these calls, such as the post-install tool config, the silent
 * flag and the versions seen before the upgrade. The static _mutex and _genManifestInProgress keep
 * the one-shot local manifest scan apart from update checks and UI deployer runs. Retry and
 * failure counters read and written through Utils and UpdaterUtils limit how often a failing
 * download or a repeated manifest is reported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using Timer = System.Timers.Timer;

using TorritixExcaliburShare;

using LogWrapper;

using Microsoft.Win32;

using utilities;

using xmlhelper;
using static xmlhelper.Backend;
using static xmlhelper.Common;
using xmlhelper.Result;

namespace PrisaRix
{
    /// <summary>
    /// The host calls Initialize once. Each later cycle then runs the public IDUPlugin methods in
    /// order, and the private helpers below hold the decision logic.
    /// </summary>
    public class DUPlugin : IDUPlugin
    {
        /// <summary>
        /// Outcome of CheckOverrideFile. SrcError makes DoUpdateCheck return at once, BlackList
        /// marks the platform as excluded for that pass, and Passed lets the SOS manifest be
        /// checked.
        /// </summary>
        enum OverrideFileCheck
        {
            SrcError,
            BlackList,
            Passed,
        }

        /// <summary>
        /// Set only by CheckBackendExptionInfo, when a fallback release entry of the SOS manifest
        /// qualifies for this machine.
        /// </summary>
        public String ReleaseVersion { get; private set; }
        /// <summary>
        /// Initial deployer exit code. It is replaced only when the deployer process is actually
        /// started and returns.
        /// </summary>
        const int INVALID_EXITCODE = -123456;
        /// <summary>
        /// Default root for Initialize. Initialize appends "\SARemediation\DownloadFiles\" to it,
        /// so the default base folder becomes
        /// C:\temp\PrisaRix\downloads\SARemediation\DownloadFiles\.
        /// </summary>
        const string Temp_Update_Root_Folder = "C:\\temp\\PrisaRix\\downloads";
        /// <summary>
        /// Static and set in Initialize. Every local manifest, override and payload path is built
        /// under this folder, and the "previous" subfolder holds the prior release's manifests.
        /// </summary>
        static string _downloadFilesBaseDir;
        /// <summary>
        /// Appended to the install path from Utils.GetInstallPath to form the full deployer path in
        /// InitiateUpdate.
        /// </summary>
        const string Deployer_Program_Name = "Deployer.exe";
        /// <summary>
        /// Display name and placeholder text used for the single synthesized InstallResult when the
        /// deployer gave no per-application results.
        /// </summary>
        const string SOS_Installer_DisplayName = "Service OS Installer";
        const string MeaninglessString = "Unknown";
        public const string LogRelativeDir = @"plugin/plugin.log";

        /// <summary>
        /// Mount points under the data folder, set once in the static constructor. RetrieveSOSVer
        /// and ensureDelNode mount the SOS partition and the ESP here.
        /// </summary>
        static readonly string SosMP;
        static readonly string ESPMP;

        /// <summary>
        /// ESP delete targets must start with this lower-case prefix. ensureDelNode lower-cases
        /// each target before comparing, so it applies no matter how the manifest cases the path.
        /// </summary>
        const string SOSDirInESP = @"efi\torritix\sos";

        /// <summary>
        /// Windows delete nodes may only touch registry values whose key starts with one of these
        /// two paths. Any other key is refused in ensureDelNode.
        /// </summary>
        const string AgentKeyPath = @"SOFTWARE\TORRITIX\SARemediation";
        const string PluginKeyPath = @"SOFTWARE\Wow6432Node\TORRITIX\SARemediation";

        /// <summary>
        /// Chosen in DoUpdateCheck from the override file. It is read by IsOnlyBackgroundApp and
        /// copied into the "plugin.host.issilent" option on every download list.
        /// </summary>
        bool _isSilentUpdateAgent = false;

        /// <summary>
        /// In minutes. The default of 4320 gives a telemetry timer interval of 4320 * 60 * 1000 =
        /// 259,200,000 ms. A positive TelemetryUtilityInterval debug value replaces it in
        /// Initialize.
        /// </summary>
        Int32 _telemetryinterval = 4320;
        /// <summary>
        /// Cached by GetCredentials after the first successful decrypt. Later calls reuse this
        /// instance.
        /// </summary>
        NetworkCredential Credentials;
        /// <summary>
        /// The value in milli seconds
        /// </summary>
        const int _manifestscaninterval = 1200000;
        /// <summary>
        /// The value in day
        /// </summary>
        const int _intervalDay = 7;
        /// <summary>
        /// True while local partition manifests are being regenerated or a UI-mode deployer is
        /// running. DoUpdateCheck and the scan handler return early when it is set, so neither
        /// reads half-written local manifests.
        /// </summary>
        static bool _genManifestInProgress = false;
        /// <summary>
        /// Lock shared by the manifest scan, ParseLocalFullFiles in DoUpdateCheck and the UI-mode
        /// deployer launch, so these never overlap.
        /// </summary>
        static object _mutex = new object();
        /// <summary>
        /// Both timers are static and created in Initialize. Dispose disposes them and sets them
        /// back to null.
        /// </summary>
        static System.Timers.Timer _manifestTimer = null;
        static System.Timers.Timer _telemetryTimer = null;
        /// <summary>
        /// Upper bound on the update-request counter in IsUpdateReady. Once it is reached, missing
        /// local manifests no longer block the update check.
        /// </summary>
        const int _maxReqCount = 3;
        /// <summary>
        /// Number of consecutive manifest download failures that triggers one failure report in
        /// CheckDownloadFailCount.
        /// </summary>
        const int MaxDownloadFailCount = 3;

        /// <summary>
        /// Name and version of the assembly that called Initialize. TelemetryScanTimerElapsed
        /// passes them as arguments to TelemetryUtility.exe.
        /// </summary>
        static string _name = "";
        static string _version = "";

        /// <summary>
        /// Version parsed from the backend SOS manifest in DoUpdateCheck. InitiateUpdate and
        /// NotifyDeployerStatus report it as the target version.
        /// </summary>
        String _downloadedVersion;
        /// <summary>
        /// Result of UpdateChecker.isSupported from Initialize. When it is false, PreUpdateCheck
        /// returns null and no update cycle starts.
        /// </summary>
        bool isSupported = false;

        /// <summary>
        /// Installed SOS version captured in DoUpdateCheck before deployment. NotifyDeployerStatus
        /// writes it as CurrentSOSVersion.
        /// </summary>
        string _sosVersionBeforeUpgrade;

        /// <summary>
        /// Installed agent version captured in DoUpdateCheck. NotifyDeployerStatus writes it as
        /// CurrentWinAppVersion.
        /// </summary>
        string _agentVersionBeforeUpgrade;

        /// <summary>
        /// A manifest pair identical to the last one is not offered again once this many update
        /// attempts were counted. CheckForTooManyUpdates reports only when the count equals it
        /// exactly.
        /// </summary>
        public const int MAX_UPDATES_PER_MANIFEST = 3;

        /// <summary>
        /// Cleared by PreUpdateCheck and filled by GetPostInstallToolInfo during DoUpdateCheck.
        /// InvokePostInstallTool runs it after the deployer, so it must survive from the check to
        /// the update call.
        /// </summary>
        PostInstallConfig _postInstallConfig = null;

        /// <summary>
        /// Runs once before the first use of the class. It sets the mount points and the plugin log
        /// file before anything else logs.
        /// </summary>
        static DUPlugin()
        {
            SosMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "plugin\\sos\\dellsupport");
            ESPMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "plugin\\sos\\esp");
            // Called before the Logger.Info below, so the constructor's first log line already
            // goes to the plugin log file.
            DUPluginAdapter.InitLogFile();

            Logger.Info(string.Format("DUPlugin():{0}", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
        }

        /// <summary>
        /// Sets up timers, platform identity and the download folder, then checks support. It
        /// returns isSupported. When that is false, agent removal has already started on a
        /// background thread, though settings, service checks and WIM health monitoring are still
        /// applied.
        /// </summary>
        public bool Initialize(string downloadDir = Temp_Update_Root_Folder)
        {
            // A debug switch can attach a debugger before any other work runs.
            ExcalDebugSwitcher.AttachToDebugger(UpdaterUtils.ShouldPluginAttachToDebugger());
            Logger.Info(String.Format("Current Version of {0} is {1}.", Assembly.GetExecutingAssembly().ManifestModule.Name, Assembly.GetExecutingAssembly().GetName().Version));
            // One-shot timer of 1,200,000 ms, that is 20 minutes. With AutoReset false the local
            // manifest scan runs once, 20 minutes after Initialize, and nothing in this class
            // restarts it.
            _manifestTimer = new Timer(_manifestscaninterval);
            _manifestTimer.Elapsed += new ElapsedEventHandler(onManifestScanTimerElapsed);
            _manifestTimer.AutoReset = false;
            _manifestTimer.Start();

            //Start telemetry timer
            int telemetryinterval = ExcalDebugSwitcher.getKeyAsInt(@"SOFTWARE\TORRITIX\SARemediation\Plugin\Debug", "TelemetryUtilityInterval", 0/*minutes*/);
            // Only a positive debug value counts. Zero, the default when the value is absent, or a
            // negative value keeps 4320 minutes.
            if (telemetryinterval > 0)
            {
                _telemetryinterval = telemetryinterval;
            }
            Logger.Info(string.Format("DUPlugin Telemetry TelemetryInverval {0}", _telemetryinterval));

            // GetCallingAssembly gives the assembly that invoked Initialize, not this plugin's own
            // assembly whose version was logged above. Its name and version go to
            // TelemetryUtility.
            AssemblyName asname = Assembly.GetCallingAssembly().GetName();
            _name = asname.Name;
            _version = asname.Version.ToString();
            Logger.Info(string.Format("DUPlugin name:{0} version:{1}", _name, _version));
            // Minutes become milliseconds. An override of 30 gives 30 * 60 * 1000 = 1,800,000 ms.
            _telemetryTimer = new Timer(_telemetryinterval * 60 * 1000);
            _telemetryTimer.Elapsed += new ElapsedEventHandler(TelemetryScanTimerElapsed);
            // AutoReset true makes telemetry repeat at every interval. Setting Enabled starts the
            // timer here, and TelemetryDelayStart calls Start as well once its optional delay
            // ends.
            _telemetryTimer.AutoReset = true;
            _telemetryTimer.Enabled = true;

            // Runs on its own thread so the 60-second debug delay in TelemetryDelayStart never
            // blocks Initialize.
            Thread td = new Thread(TelemetryDelayStart);
            td.Start();

            // The SMBIOS platform id is converted and stored on the static backend ManifestConfig
            // before any manifest names are built in PreUpdateCheck.
            string model = SMbios_utils.getPlatformID();
            xmlhelper.Backend.ManifestConfig.PlatformID = UpdaterUtils.getPlatformID(model);
            // Example: downloadDir "D:\dl" becomes the path "D:\dl\SARemediation\DownloadFiles\"
            // after UnifyFileFullName. Its trailing separator is relied on by
            // GetPostInstallToolInfo and by the quoting in InitiateUpdate.
            _downloadFilesBaseDir = Utils.UnifyFileFullName(downloadDir + "\\SARemediation\\DownloadFiles\\");
            this.isSupported = UpdateChecker.isSupported();
            Logger.Info("DUPlugin Initialize() isSupported:" + isSupported + ", platformID:" + model + ", baseDir:" + DUPlugin._downloadFilesBaseDir);
            // An unsupported BIOS removes the agent asynchronously. Initialize still finishes, but
            // it returns false.
            if (!this.isSupported)
            {
                Logger.Info("BIOS don't support SOS. Remove Agent");
                this.StartUninstallAgent();
            }
            // Applies the settings file now, and InitiateUpdate applies it again after each
            // deployment so changes made by an update take effect.
            ApplySystemSettings();
            CheckAgentServiceSetting();
            WimHealthHelper.GetInstance().Start();
            return this.isSupported;
        }

        /// <summary>
        /// Background start of telemetry. It removes pending telemetry text files when posting is
        /// disabled, optionally waits, then starts the telemetry timer. Exceptions are logged here
        /// because an unhandled exception on this thread would end the process.
        /// </summary>
        private void TelemetryDelayStart()
        {
            try
            {
                // With telemetry posting disabled, any text files left by CheckDownloadFailCount
                // or CheckForTooManyUpdates are removed so no stale report is sent.
                if (Utils.ShouldDisableTelemetryPosting())
                {
                    Txt_Utils.DeleteTxt(MainOSContents.LocalMultiUpdateTxt);
                    Txt_Utils.DeleteTxt(MainOSContents.LocalUpdateFailedTxt);
                }
                int telemetrytestdelay = ExcalDebugSwitcher.getKeyAsInt(@"SOFTWARE\TORRITIX\SARemediation\Plugin\Debug", "TelemetryUtilityDelay", 0/*minutes*/);
                // Only the exact value 1 delays the start, and then by 60 seconds. Any other
                // value, including 2, skips the delay.
                if(1 == telemetrytestdelay)
                {
                    Logger.Info(string.Format("DUPlugin Telemetry TelemetryUtilityDelay {0} mins", telemetrytestdelay));
                    Thread.Sleep(60000);
                }
                _telemetryTimer.Start();
            }
            catch(Exception ex)
            {
                Logger.Error("TelemetryDelayStart error: "+ex);
            }

        }

        /// <summary>
        /// Returns true when the local partition manifest must be regenerated. That is the case
        /// when the file is missing, when it is larger than 500,000 bytes (the file is then also
        /// deleted), or when its last write is at least 7 whole days away from now.
        /// </summary>
        private static bool isPartLocalManExpired(string fileName)
        {
            bool isExpired = false;
            if (File.Exists(fileName))
            {
                DateTime now = DateTime.Now;
                DateTime dateModify;
                FileInfo fileInfo = new FileInfo(fileName);
                long fileLength = fileInfo.Length;
                // A size above 500,000 bytes counts as corrupted. The file is deleted and reported
                // as expired even if the delete fails, so the scan rewrites it.
                if (500000 < fileLength)
                {
                    Logger.Fatal("isPartLocalManExpired Local manifest is too big, might be corrupted! File:" + fileName + ", length:" + fileLength);
                    try
                    {
                        fileInfo.Delete();
                        Logger.Info("isPartLocalManExpired Corrupted local manifest was removed. File:" + fileName + ", length:" + fileLength);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("isPartLocalManExpired Failed to remove corrupted local manifest! File:" + fileName + ", length:" + fileLength + ", Exception:" + e);
                    }
                    isExpired = true;
                }
                else
                {
                    dateModify = fileInfo.LastWriteTime;

                    // TimeSpan.Days truncates. A file written 6 days 23 hours ago gives 6 and is
                    // kept, while one written 7 days 1 hour ago gives 7 and expires.
                    int diffDay = (new TimeSpan(now.Ticks - dateModify.Ticks)).Days;
                    Logger.Debug("isPartLocalManExpired fileName:" + fileName + ", DataMofidy days: " + diffDay);

                    // Math.Abs also expires files whose timestamp lies 7 or more days in the
                    // future.
                    if (Math.Abs(diffDay) >= _intervalDay)
                    {
                        isExpired = true;
                    }
                }
            }
            else
            {
                isExpired = true;
            }
            Logger.Info(fileName + " to be update: " + isExpired.ToString());
            return isExpired;
        }

        /// <summary>
        /// Returns false only when some local manifest file is missing and the request counter is
        /// still below 3. In that case it raises the counter, so PreUpdateCheck skips this cycle.
        /// Example: counters 0, 1 and 2 each give false and become 1, 2 and 3; at 3 it returns true
        /// despite the missing files.
        /// </summary>
        private bool IsUpdateReady()
        {
            bool isUpdateReady = true;
            Logger.Debug("CheckInitUpdateCheck() check local manifest files");
            try
            {
                // Every configured local manifest must exist. The first missing one is enough to
                // mark the update as not ready.
                foreach (xmlhelper.Local.ManifestConfig mConfig in xmlhelper.Local.Manifests)
                {
                    if (!File.Exists(mConfig.GetManifestPath()))
                    {
                        isUpdateReady = false;
                        break;
                    }
                }

                if (!isUpdateReady)
                {
                    int updateCount = Utils.GetUpdateRequestCount();
                    Logger.Debug("IsUpdateReady count: " + updateCount);
                    // A negative stored count is treated as 0 before the increment, so the first
                    // increment always stores 1.
                    if (updateCount < _maxReqCount)
                    {
                        //no manifest files exists, first time use the agent after sos is installed
                        updateCount = updateCount < 0 ? 0 : updateCount;
                        //increase to tell the manifest scaner that update is required
                        Utils.SetUpdateRequestCount(updateCount + 1);
                    }
                    else
                    {
                        // After three deferred cycles the check proceeds anyway, so a machine
                        // whose local manifests never appear is not blocked forever.
                        isUpdateReady = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("CheckInitUpdateCheck():" + e);
                // Any exception while checking counts as not ready, and PreUpdateCheck then
                // returns null.
                return false;
            }
            return isUpdateReady;
        }

        /// <summary>
        /// Builds the list of manifests the host should download, or returns null when an update
        /// check must not happen now. A complete list has seven entries: the custom-action
        /// manifest, then the override file, SOS and Windows manifests from the current and from
        /// the "previous" backend folder. On an exception it returns an empty DownloadInfo rather
        /// than null.
        /// </summary>
        public DownloadInfo PreUpdateCheck()
        {
            try
            {
                Logger.Info("PreUpdateCheck: enter");
                List<ResourceInfo> resourceInfos = new List<ResourceInfo>();

                // Credentials come from GetCredentials and may be null when none are configured or
                // the password cannot be decrypted.
                DownloadInfo packageDownloadInfo = new DownloadInfo();
                packageDownloadInfo.listResources = resourceInfos;
                packageDownloadInfo.applicationName = "SupportAssist OS Recovery Tools";
                packageDownloadInfo.credentials = GetCredentials();

                {
                    // The custom-action manifest is added before the support checks, but every
                    // null return below discards the whole list.
                    ResourceInfo resInfo = new ResourceInfo();
                    ManifestType manifestType = ManifestType.CustomAction;
                    resInfo.resourceLocation = ManifestConfig.GetBackendManifestName(manifestType);
                    resInfo.absolutePath = ManifestConfig.GetLocalManifestName(manifestType, _downloadFilesBaseDir);
                    resourceInfos.Add(resInfo);
                }
                
                if (false == this.isSupported)
                {
                    Logger.Info("BIOS don't support SOS. PreUpdateCheck exit");
                    return null;
                }

                // 检查前置条件1：Run Phase
                if (false == Utils.IsInUserMode())
                {// OOBE 阶段的话就跳过
                    // Outside user mode (the OOBE stage) no download is requested.
                    Logger.Info("PreUpdateCheck: Don't need to check the update when OOBE stage");
                    return null;
                }

                // 检查前置条件2: Local Manifest File exist
                if (!IsUpdateReady())
                {
                    // IsUpdateReady has just raised the request counter. The next cycles retry
                    // until the counter reaches 3.
                    Logger.Info("PreUpdateCheck: Local manifest File is missed.");
                    return null;
                }

                // 检查前置条件3: Wim health check
                if (WimHealthHelper.GetInstance().IsInProgress())
                {
                    // A running WIM health check postpones the cycle, since it works on the same
                    // partitions.
                    Logger.Info("PreUpdateCheck: Wim health check is running.");
                    return null;
                }

                Logger.Info("Platform exclude test preupdatechech");
                /// Override file
                {
                    // The override file is downloaded under its fixed name. CheckOverrideFile
                    // finds it by comparing this exact absolutePath, so both places must build the
                    // path the same way.
                    ResourceInfo resInfo = new ResourceInfo();
                    resInfo.resourceLocation = ManifestConfig.BackendBaseURL + "/" + MainOSContents.PropertyOverrides;
                    resInfo.absolutePath = Path.Combine(_downloadFilesBaseDir, MainOSContents.PropertyOverrides);
                    resourceInfos.Add(resInfo);
                }

                /// 当前 manifest
                {
                    ManifestType manifestType = ManifestType.SOS;

                    ResourceInfo resInfo = new ResourceInfo();
                    resInfo.resourceLocation = ManifestConfig.GetBackendManifestName(manifestType);
                    resInfo.absolutePath = ManifestConfig.GetLocalManifestName(manifestType, _downloadFilesBaseDir);
                    resourceInfos.Add(resInfo);
                }
                {
                    ManifestType manifestType = ManifestType.Windows;

                    ResourceInfo resInfo = new ResourceInfo();
                    resInfo.resourceLocation = ManifestConfig.GetBackendManifestName(manifestType);
                    resInfo.absolutePath = ManifestConfig.GetLocalManifestName(manifestType, _downloadFilesBaseDir);
                    resourceInfos.Add(resInfo);
                }

                /// 上一份 manifest
                string prevDownloadFilesBaseDir = Path.Combine(_downloadFilesBaseDir, "previous");
                {
                    // Same three files from the backend "previous" folder, stored under a local
                    // "previous" subfolder. DoUpdateCheck falls back to them when the current SOS
                    // manifest fails its checks.
                    ResourceInfo resInfo = new ResourceInfo();
                    resInfo.resourceLocation = ManifestConfig.BackendBaseURL + "/previous/" + MainOSContents.PropertyOverrides;
                    resInfo.absolutePath = Path.Combine(prevDownloadFilesBaseDir, MainOSContents.PropertyOverrides);
                    resourceInfos.Add(resInfo);
                }
                {
                    ManifestType manifestType = ManifestType.SOS;

                    ResourceInfo resInfo = new ResourceInfo();
                    // The second argument selects the backend name of the previous release for
                    // this manifest type.
                    resInfo.resourceLocation = ManifestConfig.GetBackendManifestName(manifestType, true);
                    resInfo.absolutePath = ManifestConfig.GetLocalManifestName(manifestType, prevDownloadFilesBaseDir);
                    resourceInfos.Add(resInfo);
                }
                {
                    ManifestType manifestType = ManifestType.Windows;

                    ResourceInfo resInfo = new ResourceInfo();
                    resInfo.resourceLocation = ManifestConfig.GetBackendManifestName(manifestType, true);
                    resInfo.absolutePath = ManifestConfig.GetLocalManifestName(manifestType, prevDownloadFilesBaseDir);
                    resourceInfos.Add(resInfo);
                }

                // Drops any post-install tool from an earlier cycle. DoUpdateCheck sets it again
                // only when the downloaded custom-action manifest is valid.
                _postInstallConfig = null;
                Logger.Info("PreUpdateCheck: " + packageDownloadInfo);
        
                return packageDownloadInfo;
            }
            catch (Exception e)
            {
                Logger.Error("Error occurs while doing PreUpdateCheck.");
                Logger.Error("Error Message: " + e.Message);
                Logger.Error("StackTrace: " + e.StackTrace);
                return new DownloadInfo();
            }
        }

        /// <summary>
        /// Thread body for agent removal. Exceptions are logged because nothing else observes this
        /// thread.
        /// </summary>
        private void UninstallServiceAgent()
        {
            try
            {
                ServiceHelper.UninstallAgentFunc();
            }
            catch (Exception tc)
            {
                Logger.Error("UninstallServiceAgent: " + tc);
            }
        }

        /// <summary>
        /// The uninstall runs on a new thread so Initialize and DoUpdateCheck return without
        /// waiting for it.
        /// </summary>
        private void StartUninstallAgent()
        {
            Logger.Debug("StartUninstallAgent() start");
            Thread tu = new Thread(UninstallServiceAgent);
            tu.Start();
        }

        /// <summary>
        /// Process the function when manifest download failed.
        /// </summary>
        /// <param name="manifestsFailed"></param>
        private void CheckDownloadFailCount(DownloadInfo manifestsFailed)
        {
            // Counter states for failed SOS or Windows manifest downloads: a failure at stored
            // counts 0, 1 or 2 raises the count to 1, 2 or 3. At 3 with telemetry enabled it
            // writes the failure text, stores 4 and sends command 200. Above 3 it only logs. With
            // telemetry disabled the count stays at 3, so each later failure takes that branch
            // again.
            Logger.Info("CheckDownloadFailCount manifestsFailed:" + manifestsFailed);

            bool containFailed = false;
            String detailInfo = string.Empty;
            // Only failures of the SOS or Windows manifests count. Other failed resources
            // leave containFailed false, and that resets the counter below.
            if (manifestsFailed?.listResources != null && manifestsFailed?.listResources.Count > 0)
            {
                String menifestName = ManifestConfig.GetBackendManifestName(ManifestType.SOS);
                String winName = ManifestConfig.GetBackendManifestName(ManifestType.Windows);
                foreach(ResourceInfo info in manifestsFailed.listResources)
                {
                    // Matching is by backend URL and ignores case, and only the current SOS and
                    // Windows manifests count. Previous-folder, override and custom-action
                    // failures are ignored.
                    if(String.Compare(info.resourceLocation, menifestName, true) == 0 ||
                        String.Compare(info.resourceLocation, winName, true) == 0)
                    {
                        containFailed = true;
                        detailInfo += info.resourceLocation;
                    }
                }
            }

            if (containFailed)
            {
                int downloadfail_count = Utils.GetDownloadFailCount();
                if (downloadfail_count < MaxDownloadFailCount)
                {
                    Logger.Info("Manifest Download Failed less than " + MaxDownloadFailCount + " times send");
                    Utils.SetDownloadFailCount(downloadfail_count + 1);
                }
                else if (downloadfail_count == MaxDownloadFailCount)
                {
                    if (!Utils.ShouldDisableTelemetryPosting())
                    {
                        Utils.SetDownloadFailCount(downloadfail_count + 1);
                        // Do something for failure count 3
                        string version = "";
                        version = GetDUPversion();
                        // The text file is rebuilt each time: the plugin version first, then the
                        // failing manifest names.
                        Txt_Utils.DeleteTxt(MainOSContents.LocalUpdateFailedTxt);
                        Txt_Utils.WriteToTxt(MainOSContents.LocalUpdateFailedTxt, version);
                        Txt_Utils.WriteToTxt(MainOSContents.LocalUpdateFailedTxt, detailInfo);
                        Logger.Info("Manifest Download Failed more than " + MaxDownloadFailCount + " times send");
                        NotifyAgentService(200);
                    }
                    else
                    {
                        Logger.Info("Manifest Download Failed more than" + MaxDownloadFailCount + " times, but telemetry is disabled.");
                    }
                }
                else
                {
                    Logger.Info("Manifest Download Failed more than " + downloadfail_count + " times not send");
                }
            }
            else
            {
                if (Utils.GetDownloadFailCount() != 0)
                {
                    Utils.SetDownloadFailCount(0);
                    Logger.Info("Manifest Download Success and set key to 0");
                }
            }
        }

        /// <summary>
        /// Finds the override file for the current or the previous folder in the successful
        /// downloads and parses its UpdateRequirement. It also removes the matching entries from
        /// the caller's list, so later lookups see only manifests. A null absolutePath on any entry
        /// returns SrcError at once.
        /// </summary>
        private OverrideFileCheck CheckOverrideFile(DownloadInfo manifestsSuccessful, out UpdateRequirement updateRequirement, bool isPrevious = false)
        {
            OverrideFileCheck checkResult = OverrideFileCheck.Passed;
            updateRequirement = null;
            //************************************************************************
            //Check a ovveride file in a fixed name.
            //Not in attribute list.

            String overrideFile;
            String strFile = Path.Combine(isPrevious ? Path.Combine(_downloadFilesBaseDir, "previous") : _downloadFilesBaseDir, MainOSContents.PropertyOverrides);
            Logger.Info("platform excluded checking, isPrevious:" + isPrevious + ". File: " + strFile);
            // The loop runs backwards so RemoveAt does not shift entries that are still to be
            // visited. If the path appears twice, the requirement parsed last (from the lowest
            // index) is the one returned.
            for (int i = manifestsSuccessful.listResources.Count - 1; i >= 0; --i)
            {
                overrideFile = manifestsSuccessful.listResources[i].absolutePath;
                if (overrideFile == null)
                {
                    Logger.Fatal("ResourceInfo absolutpath is null");
                    return OverrideFileCheck.SrcError;
                }
                // String.Equals is an exact, case-sensitive compare. The path has to be built the
                // same way as in PreUpdateCheck.
                if (strFile.Equals(overrideFile))
                {
                    Logger.Debug("check override file info.");
                    updateRequirement = UpdateRequirement.GetInstanceFromFile(overrideFile);
                    if (updateRequirement != null && updateRequirement.IsExcluded)
                    {
                        Logger.Info("platform is " + updateRequirement.BisoID + ", it is excluded by " + overrideFile);
                        checkResult = OverrideFileCheck.BlackList;
                    }
                    // The entry is removed whether or not the platform is excluded, so a second
                    // call for the same folder finds no override and returns Passed with a null
                    // requirement.
                    manifestsSuccessful.listResources.RemoveAt(i);
                }
            }
            Logger.Info("platform excluded result:" + checkResult);
            return checkResult;
        }

        /// <summary>
        /// Returns the first successful download whose absolutePath equals, case-sensitively, the
        /// local manifest name for this type and folder. It returns null when that manifest was not
        /// downloaded.
        /// </summary>
        private ResourceInfo GetManifestResource(DownloadInfo manifestsSuccessful, ManifestType type, bool isPrevious = false)
        {
            ResourceInfo res = null;
            string baseDir = isPrevious ? Path.Combine(_downloadFilesBaseDir, "previous") : _downloadFilesBaseDir;
            String resFile = ManifestConfig.GetLocalManifestName(type, baseDir);
            Logger.Info(String.Format("GetManifestResource type: {0}, file: {1}", resFile, isPrevious));
            foreach (ResourceInfo curInfo in manifestsSuccessful.listResources)
            {
                String strFile = curInfo.absolutePath;
                if (resFile.Equals(strFile))
                {
                    res = curInfo;
                    break;
                }
            }
            if (res == null)
            {
                Logger.Info("GetManifestResource() failed: " + resFile);
            }
            return res;
        }

        /// <summary>
        /// Check the first part of sos manifest file is valid or not, the second part only should with correct format.
        /// </summary>
        /// <param name="updateRequirement"></param>
        /// <param name="partMngLst"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool CheckBackendManifest(UpdateRequirement updateRequirement, ref List<PartitionFileListManage> partMngLst, string file, bool isSOS = true)
        {
            // Checks, in this order: the OS version range, the supported locale list, parsing the
            // manifest's files into partMngLst, and the minimum plugin version. The first failure
            // returns false.
            bool hasException;
            bool isOK = true;
            Logger.Info("CheckBackendManifest: " + file);
            if (!ResolveOSVersion.VerifyBackendOSRange(updateRequirement, file, out hasException))
            {
                isOK = false;
                if (hasException)
                {
                    Logger.Error("DoUpdateCheck OS version, pare error, manifest:" + file);
                }
                else
                {
                    Logger.Info("DoUpdateCheck OS version isn't matched for manifest:" + file);
                }
                return isOK;
            }

            Version minDUPVer = null;

            SupportedLangFilter langFilter = null;
            // When locale parsing fails, isOK is false and the remaining checks are skipped.
            isOK = SupportedLocalesParser.ParseBackendLocaleList(file, ref langFilter);
            if (isOK)
            {
                // The locale filter is consulted only when the manifest does not allow all
                // locales, using the installed UI culture, for example "en-US".
                if (!SupportedLocalesParser.IsSupportAllLocale
                    && !langFilter.Qualify(CultureInfo.InstalledUICulture.Name))
                {
                    Logger.Error("DoUpdateCheck current operating system is not in supported locale list, stop updating!");
                    isOK = false;
                }
                else
                {
                    // Adds the manifest's backend files to the matching entries of partMngLst and
                    // gives back the manifest's minimum plugin version, which may be null.
                    isOK = ResolveFileList.ParseBackendFullFiles(file, partMngLst, out minDUPVer);
                    if (!isOK)
                    {
                        Logger.Error("DoUpdateCheck Parse backend full files failed for manifest:" + file);
                    }
                    else
                    {
                        // A DUPMinVersion in the override file replaces the manifest's own
                        // minimum.
                        if (updateRequirement != null && updateRequirement.DUPMinVersion != null)
                        {
                            Logger.Debug("Required Min DUP version is overrode, oldValue=" + (minDUPVer == null ? "Null" : minDUPVer.ToString()) +
                                 ", newValue=" + updateRequirement.DUPMinVersion.ToString());
                            minDUPVer = updateRequirement.DUPMinVersion;
                        }
                        // When this plugin is older than the required minimum, the files just
                        // parsed are cleared from the list so they are not deployed. For an SOS
                        // manifest that means every non-Windows partition, otherwise the Windows
                        // partition.
                        isOK = isSupportedUpdate(minDUPVer);
                        if (!isOK)
                        {
                            foreach (var partMng in partMngLst)
                            {
                                if (isSOS)
                                {
                                    if (partMng.Type != PartitionType.Windows)
                                    {
                                        partMng.FullBackendFiles.Clear();
                                    }
                                }
                                else
                                {
                                    if (partMng.Type == PartitionType.Windows)
                                    {
                                        partMng.FullBackendFiles.Clear();
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return isOK;
        }
        /// <summary>
        /// Check Exception info in SOS manifest file when the first part is invalid, flow is not break.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private bool CheckBackendExptionInfo(string file)
        {
            // Used when both the current and the previous SOS manifests fail. It walks the
            // fallback release entries of the current SOS manifest and takes the first one the
            // machine qualifies for, then points the backend relative path at that release.
            bool versionPassed = false;
            bool isOK = false;
            if (!File.Exists(file))
            {
                Logger.Warn("CheckBackendExptionInfo() miss menifest file:" + file);
                return false;
            }
            Logger.Info("CheckBackendExptionInfo() enter: " + file);
            List<BackendUpInfo> infos;
            // If parsing fails, isOK stays false and no entry is examined.
            isOK = SOSRelException.ParseSOSBackendFileException(file, out infos);
            try
            {
                if (isOK && infos != null && infos.Count > 0)
                {
                    foreach (var info in infos)
                    {
                        // When downgrade is not allowed, an entry older than the installed SOS
                        // version is rejected. Example: installed 5.2 with entries 5.1 and 5.3
                        // skips 5.1 and takes 5.3. If the installed version is unknown, isOK keeps
                        // its previous value.
                        if (!UpdaterUtils.AllowDowngradeSOS())
                        {
                            // new Version throws on a malformed string. The catch below logs it
                            // and returns whatever was decided before the exception.
                            Version bacnendVer = new Version(info.Version);
                            string curVer = RetrieveSOSVer();
                            if (curVer != null)
                            {
                                Logger.Info("Current sos version" + curVer + " Backend SOS version: " + info.Version);
                                Version sosVer = new Version(curVer);
                                isOK = sosVer.CompareTo(bacnendVer) <= 0;
                            }
                        }
                        if (isOK && isSupportedUpdate(info.MinDUPVer))
                        {
                            // The entry must also fit this plugin's version and either have no
                            // locale limit or accept the installed UI culture.
                            if (info.IsNoLocaleLimit || info.LangFilter.Qualify(CultureInfo.InstalledUICulture.Name))
                            {// 是ok的，因为系统区域设置跟变量区域范围是匹配的！
                                versionPassed = true;
                                // The chosen release becomes the backend relative path used by
                                // ManifestConfig, and its version is exposed through
                                // ReleaseVersion.
                                ManifestConfig.SetBackendRelPath(info.Version);
                                ReleaseVersion = info.Version;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("CheckBackendExptionInfo: " + e);
            }
            return versionPassed;
        }

        private string GetAppVersion(string appName)
        {
            // The installed program version is looked up through Utils first. SystemInfo is asked
            // only when that gives nothing but whitespace or null.
            string version = Utils.RetrieveProgVersion(appName, MainOSContents.Publisher);
            if (string.IsNullOrWhiteSpace(version))
            { 
                version = SystemInfo.GetAppVersion(appName);
            }
            return version;
        }

        /// <summary>
        /// Turns the downloaded manifests into a package download list and a manifest for the
        /// deployer. It returns null on invalid input, while a manifest generation is running, or
        /// on a parse failure. Otherwise it returns packageDownloadInfo, which may be null, may
        /// hold only the post-install tool, or may list payload files. It can also start agent
        /// removal when the platform is excluded.
        /// </summary>
        public DownloadInfo DoUpdateCheck(DownloadInfo manifestsSuccessful, DownloadInfo manifestsFailed)
        {
            Logger.Info("DoUpdateCheck manifestsSuccessful:" + manifestsSuccessful);

            DownloadInfo packageDownloadInfo = null;

            // 下载了的清单个数是否有效的
            if (manifestsSuccessful == null || manifestsSuccessful.listResources == null || 0 >= manifestsSuccessful.listResources.Count)
            {
                // Nothing downloaded means nothing to check, so it returns without touching any
                // counters.
                Logger.Error("DoUpdateCheck manifestsSuccessful is invalid, stop updating!");
                return null;
            }

            // 是否至少有个清单成功下载下来了
            if (false == IsExistKeyFile(manifestsSuccessful, false))
            {
                // At least one of the SOS or Windows manifests must be present in the current
                // folder.
                Logger.Warn("SOS manifest file & Windows manifest file all not existing, stop updating!");
                return null;
            }
            // While the scan timer regenerates local manifests, the comparison would read partial
            // data, so the whole check is skipped this cycle.
            if (_genManifestInProgress)
            {
                Logger.Warn("Pluin is generating the manifest. Aborting update checks for now.");
                return null;
            }

            /***********************************************
             *  Build Custom action download info
             * ********************************************/
            GenCustomActionDownloadInfo(ref packageDownloadInfo, manifestsSuccessful);

            /************************************************
             *     Build Update Download info 
             **********************************************/
            List<PartitionFileListManage> partMngLst = PartitionFileListManage.createFullPartitionList();

            // isOK follows the manifest's format and signature checks, and isPassed whether the
            // version and content conditions allow updating.
            bool isOK = true;

            bool isValidPartSOS; // 有效的 SOS 分区情况
            // Download failures are counted only when the SOS partition is valid, so a machine
            // without one never reports them.
            isValidPartSOS = WimScanner.IsValidPartition(WimScanner.CompID.SysWim);
            if (isValidPartSOS)
            {
                CheckDownloadFailCount(manifestsFailed);
            }

            bool isEnabledBySOS = false; // SOS 支持的情况
            bool isExcludeBySOS = false; // Override 排除的情况
            bool isBlackListed = false;
            bool isSameAsLast = false;
            String relativePath;
            bool tryPrevious = false;
            bool isPassed = false;
            UpdateRequirement updateRequirement = null;
            // Runs at most twice: first with the current manifests, then with tryPrevious set to
            // the previous ones. Example: a current backend SOS 5.2 against installed 5.3 fails
            // the version gate, and the second pass checks the previous manifests.
            while (!isPassed)
            {
                // Each pass consumes the override file of its own folder. The returned
                // UpdateRequirement is later used for the silent flag and the minimum version.
                OverrideFileCheck overrideResult = CheckOverrideFile(manifestsSuccessful, out updateRequirement, tryPrevious);
                if (OverrideFileCheck.Passed == overrideResult)
                {
                    isExcludeBySOS = false;
                    ResourceInfo res = GetManifestResource(manifestsSuccessful, ManifestType.SOS, tryPrevious);
                    if (res != null)
                    {
                        // An SOS manifest exists for this pass, so the platform counts as
                        // SOS-enabled even if the checks below fail.
                        isEnabledBySOS = true;
                        relativePath = res.absolutePath;
                        if (relativePath == null)
                        {
                            return packageDownloadInfo;
                        }
                        String shortName = relativePath.Substring(relativePath.LastIndexOf('\\') + 1).ToLower();

                        // A manifest that fails verification sets isOK false. The loop then breaks
                        // and DoUpdateCheck returns null.
                        isOK = UpdateChecker.verifyManifest(relativePath);
                        if (isOK)
                        {
                            Version deploymentVersion = null;
                            isOK = ResolveFileList.ParseSOSVersionInfo(relativePath, out deploymentVersion);
                            if (deploymentVersion != null)
                            {
                                // Kept for the deployer results even when the version parse
                                // reports failure, as long as a version was produced.
                                _downloadedVersion = deploymentVersion.ToString();
                            }
                            if (isOK && !UpdaterUtils.AllowDowngradeSOS())
                            {
                                string curVer = RetrieveSOSVer();
                                _sosVersionBeforeUpgrade = curVer;
                                if (curVer != null)
                                {
                                    Logger.Info("Current sos version" + curVer + " Backend SOS version: " + deploymentVersion.ToString());
                                    Version curVersion = null;
                                    // An installed version that cannot be parsed blocks this pass
                                    // instead of being treated as older.
                                    if (xmlhelper.Backend.SOSVerConfig.TryParseVersion(curVer, out curVersion))
                                    {
                                        // Passes only if the installed version is not newer than
                                        // the backend one. Example: installed 5.3.0 against
                                        // backend 5.2.1 gives CompareTo > 0 and the pass fails.
                                        isPassed = curVersion.CompareTo(deploymentVersion) <= 0;
                                    }
                                    else
                                    {
                                        Logger.Error(string.Format("Cannot compare Backend SOS version {0} to Current sos version {1}. ", deploymentVersion.ToString(), curVer));
                                        isPassed = false;
                                    }
                                }
                                else
                                {
                                    // With no installed SOS version found anywhere, the version
                                    // gate is waived.
                                    Logger.Debug("Cannot retrieve SOS version, continue to check.");
                                    isPassed = true;
                                }
                            }
                            else
                            {
                                isPassed = true;
                            }
                            // Recorded now so NotifyDeployerStatus can report the agent version
                            // from before the upgrade.
                            _agentVersionBeforeUpgrade = GetAppVersion(MainOSContents.WinServiceAppName);
                        }

                        if (!isOK)
                        {
                            break;
                        }

                        if (isPassed)
                        {
                            // Only a manifest that passed the version gate is checked for OS
                            // range, locale and minimum plugin version. Its files are added to
                            // partMngLst here.
                            isPassed = CheckBackendManifest(updateRequirement, ref partMngLst, relativePath);
                        }
                    }
                    else
                    {
                        // A missing SOS manifest is not a format error. On the first pass it
                        // clears the support flags, and on the previous pass it leaves the first
                        // pass's flags as they are.
                        isOK = true;
                        if (!tryPrevious)
                        {
                            isEnabledBySOS = false;
                            isExcludeBySOS = false;
                        }
                    }
                }
                else if (OverrideFileCheck.SrcError == overrideResult)
                {
                    // A null absolutePath in the download list stops the check and returns
                    // whatever custom-action info was built.
                    return packageDownloadInfo;
                }
                else if (OverrideFileCheck.BlackList == overrideResult)
                {
                    Logger.Info("platform is in black list");
                    // Only a blacklist hit on the current override marks the platform as excluded.
                    // A blacklisted previous override leaves the flags unchanged.
                    if (!tryPrevious)
                    {
                        isBlackListed = true;
                        isExcludeBySOS = true;
                        isEnabledBySOS = false;
                    }
                }
                // A failed first pass moves on to the previous folder. A failed second pass ends
                // the loop with tryPrevious still true.
                if (!isPassed)
                {
                    if (tryPrevious)
                    {
                        break;
                    }
                    tryPrevious = true;
                }
            }

            Logger.Debug("SOSCheck result, file condition ispassed: " + isPassed + ", file format parsed:" + isOK);
            Logger.Debug("Excalibur SOS support:" + isEnabledBySOS + " mount " + isValidPartSOS);
            // A manifest that failed verification or parsing gives null, so the host gets no
            // package.
            if (false == isOK)
            {
                return null;
            }
            // Excluded by override, or no SOS manifest and no valid SOS partition: the backend
            // path is cleared and the agent is removed in the background.
            if (isExcludeBySOS || (!isEnabledBySOS && !isValidPartSOS))
            {
                Logger.Debug("Don't support SOS. Remove Agent");
                xmlhelper.Backend.ManifestConfig.ClearbackendRelPath();
                this.StartUninstallAgent();
                return packageDownloadInfo;
            }
            // No SOS manifest but a valid partition: the agent stays and nothing is updated, apart
            // from the post-install tool possibly already listed.
            if (!isEnabledBySOS)
            {
                Logger.Info("Don't support SOS. Donothing");
                ManifestConfig.ClearbackendRelPath();
                return packageDownloadInfo;
            }

            if (!isPassed)
            {
                Logger.Debug("SOS manifest exceptions in blacklist: " + isExcludeBySOS);
                // Neither pass succeeded. Unless blacklisted, a fallback release entry in the
                // current SOS manifest may still set the backend path. No update files are
                // produced in this call in either case.
                if (!isBlackListed)
                {
                    String sosManifest = ManifestConfig.GetLocalManifestName(ManifestType.SOS, _downloadFilesBaseDir);
                    isPassed = CheckBackendExptionInfo(sosManifest);
                    if (!isPassed)
                    {
                        ManifestConfig.ClearbackendRelPath();
                    }
                }
                return packageDownloadInfo;
            }
            if (isPassed)
            {
                // The Windows manifest is taken from the same folder (current or previous) as the
                // SOS manifest that passed.
                ResourceInfo res = GetManifestResource(manifestsSuccessful, ManifestType.Windows, tryPrevious);
                if (res != null)
                {
                    isExcludeBySOS = false;
                    isEnabledBySOS = true;
                    Logger.Debug("Doupdatecheck() check windows applciation");

                    relativePath = res.absolutePath;
                    if (relativePath == null)
                    {
                        return packageDownloadInfo;
                    }
                    String shortName = relativePath.Substring(relativePath.LastIndexOf('\\') + 1).ToLower();

                    // A Windows manifest that fails verification or its content checks sets isOK
                    // false, which skips the whole build below.
                    isOK = UpdateChecker.verifyManifest(relativePath);
                    if (isOK)
                    {
                        isOK = CheckBackendManifest(updateRequirement, ref partMngLst, relativePath);
                    }
                }
                else
                {
                    Logger.Info("DoUpdatecheck() can't find winidows manifest file! isPrevious:" + tryPrevious);
                }
            }

            if (isOK)
            {
                // The hash of both manifests is compared with the one stored after the last
                // update. With the same build, more than MAX_UPDATES_PER_MANIFEST attempts stop
                // offering it, unless unlimited updates are allowed.
                isSameAsLast = IsSameManifestAsLast(manifestsSuccessful, tryPrevious);
                if (isSameAsLast && !UpdaterUtils.ShouldAllowUnlimitedUpdates())
                {
                    int updateCount = UpdaterUtils.GetCountOfUpdateAttempts();
                    if (updateCount >= MAX_UPDATES_PER_MANIFEST)
                    {
                        Logger.Info(String.Format("Disabling updates on this build as we tried {0} times already. It's more than max threshold for this manifest", updateCount));
                        return packageDownloadInfo;
                    }
                }

                // Checked again here because the scan timer may have started since the check at
                // the top of the method.
                if (_genManifestInProgress)
                {
                    Logger.Warn("DoUpdateCheck give up update because local manifests are being generated!");
                    isOK = false;
                }
                else
                {
                    // Holding _mutex keeps the scan from rewriting the local manifests while they
                    // are parsed.
                    lock (_mutex)
                    {
                        isOK = ResolveFileList.ParseLocalFullFiles(partMngLst);
                        Logger.FatalIf(isOK, "DoUpdateCheck ParseLocalFullFiles failed!");
                    }
                }

                if (isOK)
                {
                    // Compares the backend and local file lists of each partition. The
                    // GenDownloadInfo and ensureDelNode steps below read the resulting updated
                    // files and delete nodes.
                    isOK = ResolveFileList.ResolveUpdatedAndObsoleteFiles(partMngLst, tryPrevious);
                    Logger.FatalIf(isOK, "DoUpdateCheck ResolveUpdatedAndObsoleteFiles failed!");

                    if (isOK)
                    {
                        // The WinRE partition is checked only now, since only WINREWIM files
                        // depend on it.
                        bool isValidPartWinRE = WimScanner.IsValidPartition(WimScanner.CompID.WinRe);
                        Logger.Info("DoUpdateCheck isValidPartSOS:" + isValidPartSOS + ", isValidWinRE:" + isValidPartWinRE);
                        // Files for partitions that are not present are dropped so the deployer is
                        // never asked to write to them. TorritixSupport, ESP and SOSWIM depend on the SOS
                        // partition, WINREWIM on its own.
                        foreach (var mng in partMngLst)
                        {
                            // 删掉不可用部分的数据
                            if ((!isValidPartSOS && (mng.Type == PartitionType.TorritixSupport || mng.Type == PartitionType.ESP || mng.Type == PartitionType.SOSWIM))
                                || (!isValidPartWinRE && mng.Type == PartitionType.WINREWIM))
                            {
                                // Reset removes the files of a missing partition, as described in
                                // the comment above.
                                mng.Reset();
                                Logger.Info("DoUpdateCheck cleared invlid partition files. Type: " + mng.Type);
                            }
                        }
                        // Delete nodes that no longer apply are dropped before the deployer
                        // manifest is written. The return value is ignored, so a failed SOS mount
                        // leaves the remaining lists unfiltered.
                        ensureDelNode(partMngLst);
                        // CreateDirectory does nothing if the folder already exists. It guarantees
                        // that the deployer manifest can be written.
                        Directory.CreateDirectory(_downloadFilesBaseDir);
                        // The deployer reads this manifest from the download folder.
                        // InitiateUpdate passes that folder as its argument.
                        isOK = ResolveFileList.BuildManifestForDeployer(_downloadFilesBaseDir, partMngLst, tryPrevious);
                        Logger.FatalIf(isOK, "DoUpdateCheck BuildManifestForDeployer failed!");
                        if (isOK)
                        {
                            // Appends the payload files to the list that may already hold the
                            // post-install tool, creating the DownloadInfo if none exists yet.
                            GenDownloadInfo(ref packageDownloadInfo, partMngLst, isSameAsLast, tryPrevious);
                            if (packageDownloadInfo != null)
                            {
                                // The silent flag goes to the host as an option and is kept for
                                // IsOnlyBackgroundApp during InitiateUpdate.
                                _isSilentUpdateAgent = IsSilentUpdateAgent(updateRequirement);
                                packageDownloadInfo.options["plugin.host.issilent"] = _isSilentUpdateAgent.ToString();
                                Logger.Info("options plugin.host.issilent:" + _isSilentUpdateAgent);
                            }
                        }
                    }
                }
            }
            // Version and release date metadata is added only when the list has at least one
            // resource, whatever the result of the checks above.
            AttachSOSMetadata(packageDownloadInfo, manifestsSuccessful, tryPrevious);
            Logger.Info("DoUpdateCheck: isSuccessful:" + isOK + ", updated files:" + getFilesCount(packageDownloadInfo));
            Logger.Info("DoUpdateCheck: " + packageDownloadInfo);
            return packageDownloadInfo;
        }

        /// <summary>
        /// Copies the backend SOS version and release date into the package options. A failure is
        /// only logged, so the package is still returned.
        /// </summary>
        private void AttachSOSMetadata(DownloadInfo downloadInfo, DownloadInfo manifestList, bool isPrevious) 
        {
            if(downloadInfo != null)
            {
                // An empty or null resource list gets no metadata.
                if (downloadInfo.listResources?.Count > 0)
                {
                    try
                    {
                        // Uses the same folder, current or previous, that the update check settled
                        // on.
                        ResourceInfo manifestResource = GetManifestResource(manifestList, ManifestType.SOS, isPrevious);
                        if(manifestResource != null)
                        {
                            Version sosVersion = ManifestConfig.GetBackendSOSVersion(manifestResource.absolutePath);
                            if(sosVersion != null){
                                downloadInfo.options["sos.release.version"] = sosVersion.ToString();
                            }
                            DateTime? releaseDate = ManifestConfig.GetBackendSOSReleaseDate(manifestResource.absolutePath);
                            if(releaseDate.HasValue && releaseDate != null)
                            {
                                // DateTime.ToString without a format uses the current culture, so
                                // the text of this option depends on the machine's settings.
                                downloadInfo.options["sos.release.date"] = releaseDate.Value.ToString();
                            }
                        }
                    }
                    catch(Exception e)
                    {
                        Logger.Fatal("AttachSOSMetadata failed with exception:" + e.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Reads the custom-action manifest from the current folder. When it holds a valid
        /// post-install tool, it returns a resource for that tool and remembers its local path.
        /// Otherwise it returns null, and _postInstallConfig ends up null whenever the config is
        /// invalid.
        /// </summary>
        private ResourceInfo GetPostInstallToolInfo(DownloadInfo manifestList)
        {
            ResourceInfo result = null;
            ResourceInfo resInfo = GetManifestResource(manifestList, ManifestType.CustomAction);
            if (resInfo != null)
            {
                 _postInstallConfig = PostInstallConfig.InitFrom(resInfo.absolutePath);
                if(_postInstallConfig != null)
                {
                    if(_postInstallConfig.isValid())
                    {
                        ManifestConfig manifestConfig = ManifestConfig.GetManifestConfig(ManifestType.CustomAction);
                        result = new ResourceInfo();
                        // The local path is base folder + component path + "\" + tool path, which
                        // works because _downloadFilesBaseDir ends with a separator.
                        result.absolutePath = Utils.UnifyFileFullName(_downloadFilesBaseDir + manifestConfig.BackendURLComponentPath + "\\" + _postInstallConfig.Path);
                        result.resourceLocation = manifestConfig.GenerateBackendURL(_postInstallConfig.Path);
                        result.signature = _postInstallConfig.Signature;
                        // Run in InvokePostInstallTool uses this path, so the tool is executed
                        // from exactly where the host downloads it.
                        _postInstallConfig.PostInstallToolLocalPath = result.absolutePath;
                    }
                    else
                    {
                        // Clearing an invalid config keeps InvokePostInstallTool from running it.
                        _postInstallConfig = null;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Post install tool is downloaded prior to the update installation. Null is checked before calling this method,
        /// which is IsValid() and _postInstallConfig not null.
        /// </summary>
        private void InvokePostInstallTool()
        {
            // Called from the finally block of InitiateUpdate, so the tool runs whether or not the
            // deployer started. A non-zero exit code is only logged.
            if (_postInstallConfig?.isValid() ?? false)
            {
                int postInstallToolExitCode = _postInstallConfig.Run(null);
                if (0 != postInstallToolExitCode)
                {
                    Logger.Error(String.Format("Error launching post install tool {0} with error code {1}: ", _postInstallConfig.PostInstallToolLocalPath, postInstallToolExitCode));
                }
            }
        }

        /// <summary>
        /// Returns false when there is no override or it sets neither bound. Otherwise it returns
        /// true unless the installed SOS version lies below the minimum or above the maximum, both
        /// bounds inclusive. Example: min 5.0 and max 5.5 give true for 5.2 and false for 5.6. An
        /// unknown installed version gives true.
        /// </summary>
        private bool IsSilentUpdateAgent(UpdateRequirement ur)
        {
            bool isSilent = true;
            if (ur == null || (ur.SilentAgentMaxVersion == null && ur.SilentAgentMinVersion == null))
            {
                Logger.Info("silentagent max version and silentagent min version are both null");
                isSilent = false;
            }
            else
            {
                string sosVersion = RetrieveSOSVer();
                if (!String.IsNullOrEmpty(sosVersion))
                {
                    // new Version throws on a non-numeric registry or file value, and no catch is
                    // present here.
                    Version version = new Version(sosVersion);
                    if (ur.SilentAgentMinVersion != null)
                    {
                        if (version.CompareTo(ur.SilentAgentMinVersion) < 0)
                        {
                            isSilent = false;
                        }
                    }

                    if (isSilent && ur.SilentAgentMaxVersion != null)
                    {
                        if (version.CompareTo(ur.SilentAgentMaxVersion) > 0)
                        {
                            isSilent = false;
                        }
                    }
                }
            }
            Logger.Info("IsSilentUpdateAgent returns " + isSilent);
            return isSilent;
        }

        private bool IsSameManifestAsLast(DownloadInfo manifestList, bool isPrevious)
        {
            // True only when a non-empty combined hash equals the signature stored by the last
            // update.
            bool sameAsLast = false;
            string value = null;

            ResourceInfo resInfo = GetManifestResource(manifestList, ManifestType.Windows, isPrevious);
            ResourceInfo sosResInfo = GetManifestResource(manifestList, ManifestType.SOS, isPrevious);

            // The hash covers both manifests. A missing Windows manifest hashes as empty.
            value = BackendManifestsCopy.GenCombinedFilesHash(resInfo?.absolutePath, sosResInfo.absolutePath);

            // The stored signature is the one UpdaterUtils.SaveUpdateInfo writes after an update
            // attempt.
            string lastValue = UpdaterUtils.GetLastUpdateSignature();
            if (false == String.IsNullOrEmpty(value) && String.Equals(lastValue, value))
            {
                sameAsLast = true;
            }
            Logger.Info("IsSameManifestAsLast result: " + sameAsLast + ", hash value:" + value);
            return sameAsLast;
        }

        /// <summary>
        /// Generate the download info from the partition file list.
        /// It will contain the whole manifest files.
        /// </summary>
        /// <param name="packageDownloadInfo"></param>
        /// <param name="partitionFileListMngs"></param>
        /// <param name="isSameManifest"></param>
        private void GenDownloadInfo(ref DownloadInfo packageDownloadInfo, List<PartitionFileListManage> partitionFileListMngs, bool isSameManifest, bool isPrevious = false)
        {
            // Adds one resource per updated file of each partition, with the file's MD5 as its
            // signature. When there are no files but some delete node remains, it adds one local
            // manifest instead so the download list is not empty.
            List<ResourceInfo> resources = null;
            if (packageDownloadInfo != null)
            {
                resources = packageDownloadInfo.listResources;
            }
            if (resources == null)
            {
                resources = new List<ResourceInfo>();
            }

            // A null partition list leaves packageDownloadInfo as it was.
            if (partitionFileListMngs == null)
            {
                return;
            }
            // Nullable because Any() on a null DelNodesList yields null. Null is not true, so the
            // next partition is still examined.
            bool? isDeleted = false;
            List<BackendFileInfo> updatedFiles;
            ResourceInfo resource;
            // 加入资源文件
            foreach (PartitionFileListManage partMng in partitionFileListMngs)
            {
                updatedFiles = partMng.UpdatedFiles;
                if (updatedFiles != null && 0 < updatedFiles.Count)
                {
                    foreach (BackendFileInfo resInfo in updatedFiles)
                    {
                        resource = new ResourceInfo();
                        resource.absolutePath = partMng.GetLocalSavedFileFullPath(_downloadFilesBaseDir, resInfo);
                        resource.resourceLocation = resInfo.FileInfo.URL;
                        // The MD5 serves as signature, and RefreshDownloadList compares it with
                        // the local file to skip files that are already present.
                        resource.signature = resInfo.FileInfo.MD5;
                        resources.Add(resource);
                    }
                }
                // WINREWIM delete nodes never count. Once a deletion is found, later partitions are
                // not looked at.
                if (PartitionType.WINREWIM != partMng.Type)
                {
                    if (isDeleted != true)
                    {
                        if (isSameManifest)
                        {
                            // For a repeated manifest, delete nodes flagged IfNewRelease are
                            // ignored. Only the other nodes count as pending deletions.
                            isDeleted = partMng.DelNodesList?.Any(node => !node.IfNewRelease);
                        }
                        else
                        {
                            isDeleted = partMng.DelNodesList?.Any();
                        }
                    }
                }
            }
            Logger.Debug("GenDownloadInfo() delenode action " + isDeleted);
            // 除了资源文件，还有清单文件，我们需要将其列为下载项
            if (!resources.Any() && isDeleted == true)
            {
                // The substitute manifest comes from the folder whose manifests passed.
                String topPath = isPrevious ? Path.Combine(_downloadFilesBaseDir, "previous") : _downloadFilesBaseDir;

                // 加入清单资源
                String np = null;
                // Prefers the Windows manifest, then the SOS manifest, then the override file. Its
                // MD5 is taken from the local copy, so RefreshDownloadList finds it already
                // present and does not download it again.
                resource = new ResourceInfo();
                ManifestType manifestType = ManifestType.Windows;
                np = ManifestConfig.GetLocalManifestName(manifestType, topPath);
                if (File.Exists(np))
                {
                    resource.absolutePath = np;
                    resource.resourceLocation = ManifestConfig.GetBackendManifestName(manifestType);
                    resource.signature = Utils.GenerateMD5FromFile(np);
                    resources.Add(resource);
                }
                else
                {
                    manifestType = ManifestType.SOS;
                    np = ManifestConfig.GetLocalManifestName(ManifestType.SOS, topPath);
                    if (File.Exists(np))
                    {
                        resource.absolutePath = np;
                        resource.resourceLocation = ManifestConfig.GetBackendManifestName(manifestType);
                        resource.signature = Utils.GenerateMD5FromFile(np);
                        resources.Add(resource);
                    }
                    else
                    {
                        np = Path.Combine(topPath, MainOSContents.PropertyOverrides);
                        if (File.Exists(np))
                        {
                            resource.absolutePath = np;
                            resource.resourceLocation = ManifestConfig.BackendBaseURL + "/" + MainOSContents.PropertyOverrides;
                            resource.signature = Utils.GenerateMD5FromFile(np);
                            resources.Add(resource);
                        }
                    }
                }
            }

            // 最终生成结果
            if (packageDownloadInfo == null)
            {
                // A new DownloadInfo is created only when none existed. Otherwise the resources
                // were added straight into the existing list.
                packageDownloadInfo = new DownloadInfo();
                packageDownloadInfo.listResources = resources;
                packageDownloadInfo.applicationName = "SupportAssist OS Recovery Tools";
                packageDownloadInfo.credentials = GetCredentials();
            }
            Logger.Debug("DoUpdateCheck Build downloadInfo successfuly.");
        }

        private void GenCustomActionDownloadInfo(ref DownloadInfo packageDownloadInfo, DownloadInfo manifestList)
        { 
            // When DoUpdateCheck calls this, packageDownloadInfo is still null, so a valid tool
            // creates the DownloadInfo that GenDownloadInfo later extends.
            ResourceInfo resInfo = GetPostInstallToolInfo(manifestList);
            if(resInfo != null)
            {
                List<ResourceInfo> resources = null;
                if (packageDownloadInfo != null)
                {
                    resources = packageDownloadInfo.listResources;
                }
                if (resources == null)
                {
                    resources = new List<ResourceInfo>();
                }
                resources.Add(resInfo);

                // 最终生成结果
                if (packageDownloadInfo == null)
                {
                    packageDownloadInfo = new DownloadInfo();
                    packageDownloadInfo.listResources = resources;
                    packageDownloadInfo.applicationName = "SupportAssist OS Recovery Tools";
                    packageDownloadInfo.credentials = GetCredentials();
                }                       
            }
            Logger.Debug("DoUpdateCheck Build custom action downloadInfo successfuly.");
        }

        /// <summary>
        /// Notify hostagent to upload telemetry for target failed
        /// </summary>
        private void NotifyAgentService(int command = 200)
        {
            // Sends a custom control command to the agent service if it is installed and otherwise
            // does nothing. Windows accepts custom service commands only from 128 to 255. This
            // class sends 200 after repeated download failures, 201 for too many update attempts,
            // 202 after a deployer status and 204 when an update fails.
            Logger.Info("DoUpdateCheck NotifyAgentService:");

            ServiceController controller = null;
            if (ServiceHelper.GetService(MainOSContents.WinServiceAppName, out controller))
            {
                Logger.Info("DoUpdateCheck NotifyAgentService send command: " + command);
                controller.ExecuteCommand(command);
            }
        }

        private bool IsOnlyBackgroundApp(string downloadDir, out bool IsFileOK, Dictionary<string, string> options)
        {
            // Parses the deployment description in the download folder. IsFileOK reports whether
            // that parse succeeded, and InitiateUpdate aborts with FAIL_WRONG_PARAMETER when it
            // did not.
            bool isRunSilent = false;

            DUPluginParameters dupParms = new DUPluginParameters(downloadDir);
            IsFileOK = Deployment.Parse(ref dupParms);

            // The silent decision from the override file comes first. A host request for silent
            // installs can turn it on as well.
            isRunSilent = _isSilentUpdateAgent;

            //if hostagent asked update silent, honor it
            if (!isRunSilent && UpdaterUtils.ShouldInstallSilently())
            {
                isRunSilent = true;
            }

            // When the parse succeeded and nothing asked for silence, the run is still silent if
            // every copy operation targets the ESP or the main OS. Any other copy target makes it
            // interactive.
            if (!isRunSilent & IsFileOK)
            {
                isRunSilent = true;
                if (dupParms.Copies != null)
                {
                    if (dupParms.Copies.Exists(item => !item.IsESPUpdate() && !item.IsMainOSUpdate()))
                    {
                        isRunSilent = false;
                    }
                }
            }
            Logger.Info("IsOnlyBackgroundApp :" + isRunSilent);
            return isRunSilent;
        }

        private bool AreAllFilesDownloaded(List<ResourceInfo> resources)
        {
            // A null or empty list counts as not downloaded, so InitiateUpdate aborts with
            // FAIL_LACK_FILE.
            bool retVal = false;

            if (resources != null && resources.Count > 0)
            {
                // Every resource needs a non-empty path to an existing file. No content or
                // signature check is made here.
                retVal = resources.All(res => !String.IsNullOrEmpty(res.absolutePath) && File.Exists(res.absolutePath));
            }

            return retVal;
        }

        /// <summary>
        /// The function is using only when the update failed or no need to update
        /// </summary>
        /// <param name="downloadDir"></param>
        /// <param name="errorCode"></param>
        private void SaveErrorInfo(String downloadDir, String errorCode)
        {
            // Hashes the manifests in the download folder and stores the error code, noting
            // whether that hash equals the last recorded signature, that is, whether the same
            // build was already tried.
            try
            {
                BackendManifestsCopy.CalManifestHashString(downloadDir);
                var HashStringOld = UpdaterUtils.GetLastUpdateSignature();
                var updatedAlready = HashStringOld != null && string.Equals(HashStringOld, BackendManifestsCopy.HashString);
                UpdaterUtils.SaveUpdateInfo(errorCode, updatedAlready, BackendManifestsCopy.HashString, BackendManifestsCopy.VerBuildName);
            }
            catch (Exception e)
            { 
                Logger.Error("DUPlugin.SaveErrorInfo error: " + e);
            }
        }

        /// <summary>
        /// Runs the deployer on the downloaded files and converts its result file into
        /// InstallResult entries. Every exit path shown sets the source back to read-only, the
        /// post-install tool runs after any start attempt, and ApplySystemSettings and
        /// CheckAgentServiceSetting run again at the end.
        /// </summary>
        public UpdateResult InitiateUpdate(DownloadInfo packages, LaunchConfig cfg)
        {
            Logger.Info("InitiateUpdate: " + packages);
            Logger.Info("InitiateUpdate: updated files:" + getFilesCount(packages));

            // The source is made writable only for the time of the update and set back to
            // read-only on each return below.
            UpdaterUtils.SetSourceToReadOnly(false);

            string _invokedFilesBaseDir = _downloadFilesBaseDir;
            UpdateResult updateResult = new UpdateResult();

            List<ResourceInfo> resources = packages.listResources;
            // If a single listed file is missing, the whole update is refused and the error is
            // saved through SaveErrorInfo.
            if (!AreAllFilesDownloaded(resources))
            {
                Logger.Error("Aborting the update as all the files needed for this update are not downloaded!");
                updateResult.installResults = new List<InstallResult>()
                    {
                        new InstallResult(){appName = SOS_Installer_DisplayName, status= InstallResultCode.FAIL_LACK_FILE.ToString(), version = String.IsNullOrEmpty(_downloadedVersion)? MeaninglessString: _downloadedVersion, logPath = MeaninglessString}
                    };
                UpdaterUtils.SetSourceToReadOnly(true);
                SaveErrorInfo(_invokedFilesBaseDir, InstallResultCode.FAIL_LACK_FILE.ToString());
                return updateResult;
            }
            // Example: an install path "C:\Prog" becomes "C:\Prog\Deployer.exe". A path already
            // ending in "\" gets no second separator.
            string deployProgFullPath = Utils.GetInstallPath();
            if (!deployProgFullPath.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
            {
                deployProgFullPath += Utils.PATH_SEPARATOR_WINDOWS_STRING;
            }
            deployProgFullPath += Deployer_Program_Name;

            // Stays INVALID_EXITCODE and isDeployerRun stays false if starting the process throws.
            int exitCode = INVALID_EXITCODE;
            bool isDeployerRun = false;
            DeployResultWrapper deployResWrapper = new DeployResultWrapper();
            // Clears any earlier result file so the Parse after the run reads only this run's
            // output.
            deployResWrapper.Clean(_invokedFilesBaseDir);

            // A trailing backslash right before the closing quote would escape that quote on the
            // Windows command line, so it is removed. Example: "...\DownloadFiles\" is passed as
            // "\"...\DownloadFiles\"".
            string downloadFolderNoPath = _invokedFilesBaseDir;
            if (downloadFolderNoPath.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
            {
                downloadFolderNoPath = downloadFolderNoPath.Substring(0, downloadFolderNoPath.Length - 1);
            }

            downloadFolderNoPath = "\"" + downloadFolderNoPath + "\"";

            bool isAllFileOK = true;
            bool isOnlyBackgournd = IsOnlyBackgroundApp(_invokedFilesBaseDir, out isAllFileOK, packages.options);
            if (false == isAllFileOK)
            {
                Logger.Info("InitiateUpdate(), check deploy file list error! ");
                updateResult.installResults = new List<InstallResult>()
                    {
                        new InstallResult(){appName = SOS_Installer_DisplayName, status= InstallResultCode.FAIL_WRONG_PARAMETER.ToString(), version = MeaninglessString, logPath = MeaninglessString}
                    };
                UpdaterUtils.SetSourceToReadOnly(true);
                return updateResult;
            }
            
            if (isOnlyBackgournd)
            {
                // " -m" goes after the quoted folder and switches the deployer to its
                // background-only mode.
                downloadFolderNoPath += " -m";
            }

            bool doRunDeployerInUIMode = false;
            bool shouldRenameFolder = false;
            // Both debug switches default to false. The UI-mode switch forces a direct, waiting
            // start like a background run.
            doRunDeployerInUIMode = UpdaterUtils.DoRunDeployerInUIMode(false);
            shouldRenameFolder = UpdaterUtils.ShouldPreserveDownloadFolder(false);
            Logger.Info("InitiateUpdate: isRunDeployerInUIMode=" + doRunDeployerInUIMode + ", deployerProgramName=["
                    + deployProgFullPath + "], deployerArguments=[" + downloadFolderNoPath + "] shouldRenameFolder=["
                    + shouldRenameFolder + "] createOnlyForActiveUser=" + true);
            try
            {
                // WIM health checks are paused during deployment, and the finally block below
                // resumes them on every path.
                WimHealthHelper.GetInstance().DisableWimHealthCheck(true);
                
                // A direct start runs the deployer under the plugin's own account and waits for
                // it. The other branch launches it in the user's session through ProcessHelper.
                if (doRunDeployerInUIMode || isOnlyBackgournd)
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = deployProgFullPath;
                    startInfo.Arguments = downloadFolderNoPath;
                    Process proc = Process.Start(startInfo);
                    proc.WaitForExit();
                    exitCode = proc.ExitCode;
                    isDeployerRun = true;
                }
                else
                {
                    // The UI launch holds _mutex and sets _genManifestInProgress, so the scan
                    // timer and DoUpdateCheck back off until the deployer ends.
                    lock (_mutex)
                    {
                        _genManifestInProgress = true;
                        try
                        {
                            exitCode = ProcessHelper.CreateUIProcessFromLocalSystem(deployProgFullPath, downloadFolderNoPath, true, false);
                            isDeployerRun = true;
                        }
                        finally
                        {
                            // Cleared in finally so a failed launch does not leave update checks
                            // blocked.
                            _genManifestInProgress = false;
                        }
                    }
                }
                Logger.Info("Deployer existed : exitCode" + exitCode);
            }
            catch (Win32Exception e)
            {
                Logger.Warn("InitiateUpdate: Win32Exception:" + e);
            }
            catch (Exception e)
            {
                Logger.Fatal("InitiateUpdate: Create process Exception:" + e);
            }
            finally
            {
                // Runs the post-install tool even after a launch exception, then resumes WIM
                // health checks.
                InvokePostInstallTool();
                WimHealthHelper.GetInstance().DisableWimHealthCheck(false);
            }
            updateResult.shouldRestartSystem = false;
            List<InstallResult> infos = null;
            bool isSuccessful = false;
            if (isDeployerRun)
            {
                List<InstallResultInfo> deployResults;
                String retryUpdateCode = "";
                // Reads the deployer's result file from the download folder. It gives either a
                // retry code or a list of per-application results.
                bool isOK = deployResWrapper.Parse(_invokedFilesBaseDir, out retryUpdateCode, out deployResults);
                Logger.WarnIf(isOK, "deployResultWrapper.Parse failed");
                if (isOK)
                {
                    // A retry code from the deployer becomes the only reported status, and
                    // isSuccessful stays false.
                    if(!String.IsNullOrEmpty(retryUpdateCode))
                    {
                        Logger.Info("parse retryUpdate success.retrycode is " + retryUpdateCode);
                        infos = new List<InstallResult>
                        {
                            new InstallResult(){appName = SOS_Installer_DisplayName, status = retryUpdateCode, version = MeaninglessString, logPath = MeaninglessString}
                        };
                    }
                    else
                    {
                        bool shouldRestartSystem = false;
                        Logger.FatalIf(deployResults != null && 0 < deployResults.Count, "Abnormal deployResult:" + (deployResults == null ? "null" : deployResults.Count + ""));
                        // Writes the status XML and sends command 202 before the per-application
                        // results are converted.
                        NotifyDeployerStatus(deployResults);
                        infos = new List<InstallResult>();
                        isSuccessful = true;

                        foreach (InstallResultInfo info in deployResults)
                        {
                            // A restart is requested if any single application asks for one.
                            shouldRestartSystem |= info.ShouldRestartSystem;
                            String appName;
                            String appVer;
                            if (info.ProgInfo != null)
                            {
                                appName = info.ProgInfo.DisplayName;
                                appVer = info.ProgInfo.DisplayVersion;
                            }
                            else
                            {
                                appName = null;
                                appVer = null;
                            }
                            // 只要有一个没成功，就是不成功。
                            isSuccessful &= info.ResultCode == InstallResultCode.SUCCESS;
                            infos.Add(new InstallResult()
                            {
                                appName = appName,
                                status = info.ResultCode.ToString(),
                                version = appVer,
                                logPath = info.LogFullPath
                            });
                        }
                        updateResult.shouldRestartSystem = shouldRestartSystem;
                        // Only a fully successful deployment clears the backend relative path and
                        // removes the download folder.
                        if (isSuccessful)
                        {
                            try
                            {
                                ManifestConfig.ClearbackendRelPath();
                                if (shouldRenameFolder)
                                {
                                    String newDownloadFolder = _downloadFilesBaseDir.Trim();
                                    // 删除结尾的 '\' 如果有的话
                                    while (newDownloadFolder.EndsWith(Utils.PATH_SEPARATOR_WINDOWS_STRING))
                                    {
                                        newDownloadFolder = newDownloadFolder.Substring(0, newDownloadFolder.Length - 1);
                                    }
                                    // Example: "...\DownloadFiles\" is trimmed to
                                    // "...\DownloadFiles" and the current DateTime ticks are
                                    // appended, so each preserved folder gets a unique name.
                                    newDownloadFolder += DateTime.Now.Ticks;
                                    Directory.Move(_downloadFilesBaseDir, newDownloadFolder);
                                }
                                else
                                {
                                    Directory.Delete(_invokedFilesBaseDir, true);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Fatal("Directory.Delete failed in InitiateUpdate(). Exception:" + e);
                            }
                        }
                    }
                }
                else
                {
                    // An unreadable result file is reported as FAIL_LACK_FILE, with the deployer
                    // status set to Unknown.
                    NotifyDeployerStatus(null);
                    infos = new List<InstallResult>
                    {
                        new InstallResult(){appName = SOS_Installer_DisplayName, status= InstallResultCode.FAIL_LACK_FILE.ToString(), version = MeaninglessString, logPath = MeaninglessString}
                    };
                }
            }
            else
            {
                // The deployer never started, so only a placeholder status and FAIL_CREATE_PROCESS
                // are reported.
                NotifyDeployerStatus(null);
                infos = new List<InstallResult>
                {
                    new InstallResult(){appName = SOS_Installer_DisplayName, status= InstallResultCode.FAIL_CREATE_PROCESS.ToString(), version = MeaninglessString, logPath = MeaninglessString}
                };
            }
            updateResult.installResults = infos;
            // Runs after every update attempt. It reports once the attempt count for the same
            // manifest reaches the limit.
            CheckForTooManyUpdates(packages);

            if (!isSuccessful)
            {
                // Any result that is not fully successful, including a retry code, sends command
                // 204 to the agent service.
                NotifyUpdateFailedCommand();
            }
            StringBuilder sb = new StringBuilder("UpdateResult: shouldRestartSystem:").Append(updateResult.shouldRestartSystem)
                                                                                       .Append(", installResults:");
            if (infos == null)
            {
                sb.Append("null");
            }
            else
            {
                infos.ForEach(ir =>
                {
                    sb.Append("App:").Append(ir.appName)
                                    .Append(", logPath:").Append(ir.logPath)
                                    .Append(", status:").Append(ir.status)
                                    .Append(", version:").Append(ir.version)
                                    .Append("\n");
                });
            }
            // Settings and the service start type are applied again, since the deployment may have
            // changed them.
            ApplySystemSettings();
            CheckAgentServiceSetting();
            UpdaterUtils.SetSourceToReadOnly(true);
            Logger.Info("DUPlugin InitiateUpdate exist : " + sb.ToString());
            return updateResult;
        }

        private void NotifyUpdateFailedCommand()
        {
            NotifyAgentService(204);
        }

        //Update Telemetry AttributeCode with deployment results after an update is attempted.
        //Set to "FAILED" if deployer run failed or any application failed to update and
        //File deploployment_results.xml is available and can be parsed. The default value indicates deployer failed to launch.
        private void NotifyDeployerStatus(List<xmlhelper.Result.InstallResultInfo> deployResult)
        {
            // A null result list marks every status Unknown and writes no XML. Otherwise each
            // status comes from the matching entry, or is "None" when there is no match. Command
            // 202 is sent in both cases.
            UpdateResultStatus status = new UpdateResultStatus();
            xmlhelper.Result.InstallResultInfo result = null;

            // These are the versions captured in DoUpdateCheck before deployment. They stay null
            // if that check did not reach the SOS manifest.
            status.CurrentSOSVersion = this._sosVersionBeforeUpgrade;
            status.CurrentWinAppVersion = this._agentVersionBeforeUpgrade;

            if (deployResult == null)
            {
                status.WinreStatus = MeaninglessString;
                status.WinAppStatus = MeaninglessString;
                status.SosStatus = MeaninglessString;
            }
            else
            {
                // Results are matched by display name against the partition type name. The WINREWIM,
                // TorritixSupport and Windows entries give the WinRE, SOS and Windows app status.
                result = deployResult?.Find(e => PartitionType.WINREWIM.ToString().Equals(e.ProgInfo?.DisplayName));
                status.WinreStatus = result != null ? result.ResultCode.ToString() : "None";
                result = deployResult?.Find(e => PartitionType.TorritixSupport.ToString().Equals(e.ProgInfo?.DisplayName));
                status.SosStatus = result != null ? result.ResultCode.ToString() : "None";
                result = deployResult?.Find(e => PartitionType.Windows.ToString().Equals(e.ProgInfo?.DisplayName));
                status.WinAppStatus = result != null ? result.ResultCode.ToString() : "None";
                status.TargetVersion = this._downloadedVersion;

                // The status file is written only when real results exist. The agent service is
                // notified just below.
                ManifestUtil.Serialize<UpdateResultStatus>(status, MainOSContents.LocalDeployerStatusXml, true);
            }

            NotifyAgentService(202);
        }

        /// <summary>
        /// When the attempt count equals MAX_UPDATES_PER_MANIFEST exactly and telemetry is enabled,
        /// writes the version, digest, resource count and up to three file paths to a text file,
        /// then sends command 201. Counts above the limit report nothing further.
        /// </summary>
        private void CheckForTooManyUpdates(DownloadInfo packages)
        {
            int updateCount = 0;
            Logger.Debug("CheckForTooManyUpdates() enter");
            try
            {
                updateCount = UpdaterUtils.GetCountOfUpdateAttempts();
                if (updateCount == MAX_UPDATES_PER_MANIFEST && !Utils.ShouldDisableTelemetryPosting())
                {
                    string fileList = string.Empty;
                    string version;
                    string digest;
                    int rsnum = 0;
                    if (packages != null && packages.listResources != null && packages.listResources.Count > 0)
                    {
                        // At most three paths are listed, but rsnum is then set to the full count.
                        // Example: five resources give three paths and a count of 5.
                        rsnum = packages.listResources.Count > 3 ? 3 : packages.listResources.Count;
                        for (var i = 0; i < rsnum; i++)
                        {
                            fileList += packages.listResources[i].absolutePath + ";";
                        }
                        rsnum = packages.listResources.Count;
                        Logger.Debug("fileList: " + fileList);
                    }
                    else
                    {
                        fileList = "null";
                    }
                    // Missing values are replaced by "unknown" and "NA" so that every line of the
                    // file has content.
                    UpdaterUtils.GetManyUpdateInfo(out version, out digest);
                    if (String.IsNullOrEmpty(version))
                    {
                        version = "unknown";
                    }
                    if (String.IsNullOrEmpty(digest))
                    {
                        digest = "NA";
                    }
                    Txt_Utils.DeleteTxt(MainOSContents.LocalMultiUpdateTxt);
                    Txt_Utils.WriteToTxt(MainOSContents.LocalMultiUpdateTxt, version);
                    Txt_Utils.WriteToTxt(MainOSContents.LocalMultiUpdateTxt, digest);
                    Txt_Utils.WriteToTxt(MainOSContents.LocalMultiUpdateTxt, rsnum.ToString());
                    Txt_Utils.WriteToTxt(MainOSContents.LocalMultiUpdateTxt, fileList);
                    Logger.Info("Update Download same manifest files count: " + updateCount);
                    NotifyAgentService(201);
                }
            }
            catch (Exception e)
            {
                Logger.Error("CheckForTooManyUpdates:" + e);
            }
        }

        public void OnError(DUPluginError error, DownloadInfo packages)
        {
            Logger.Warn("DUPlugin OnError is called. error=" + error);
            try
            {
                // Removes everything downloaded for this cycle, so the next cycle starts with an
                // empty folder.
                Directory.Delete(_downloadFilesBaseDir, true);
            }
            catch (Exception e)
            {
                Logger.Fatal("DUPlugin Directory.Delete failed in OnError(). Exception:" + e);
            }
            finally
            {
                // Runs in finally so WIM health checks resume even if the delete fails.
                WimHealthHelper.GetInstance().DisableWimHealthCheck(false);
            }
        }

        public void Cleanup()
        {
            Logger.Info("DUPlugin Cleanup() enter");
        }

        public void Dispose()
        {
            Logger.Info("DUPlugin Dispose() enter");
            // Timers are nulled after disposal, so calling Dispose twice does not dispose them
            // again.
            if (_manifestTimer != null)
            {
                _manifestTimer.Dispose();
                _manifestTimer = null;
            }
            if (_telemetryTimer != null)
            {
                _telemetryTimer.Dispose();
                _telemetryTimer = null;
            }
            WimHealthHelper.GetInstance().Dispose();
            Logger.Info("DUPlugin Dispose() exit");
        }

        public void SetDownloadServerURL(String url)
        {
            Logger.Info("DUPlugin SetDownloadServerURL:" + url);
            // Changes the static backend base URL that every later manifest and override URL is
            // built from.
            ManifestConfig.BackendBaseURL = url;
        }

        public String GetDownloadServerURL()
        {
            String url = ManifestConfig.BackendBaseURL;
            Logger.Info("DUPlugin GetDownloadServerURL:" + url);
            return url;
        }

        /// <summary>
        /// Returns copies of the resources that are missing locally or whose MD5 does not match
        /// their signature. It reuses the caller's options and always sets the silent flag.
        /// Example: A, B and C with only B already present give [C, A], because the loop runs
        /// backwards.
        /// </summary>
        public DownloadInfo RefreshDownloadList(DownloadInfo packages)
        {
            Logger.Info("RefreshDownloadList Enter: " + packages);
            Logger.Info("RefreshDownloadList: updated files:" + getFilesCount(packages));
            String MD5;
            List<ResourceInfo> lstInfo = packages.listResources;
            DownloadInfo refreshed = new DownloadInfo();
            List<ResourceInfo> pending = new List<ResourceInfo>();
            if (lstInfo != null)
            {
                // Walking from the end reverses the order of the resources that remain in the
                // result.
                for (int i = lstInfo.Count - 1; i >= 0; --i)
                {
                    ResourceInfo info = lstInfo[i];
                    bool isDownloaded = false;
                    if (File.Exists(info.absolutePath))
                    {
                        // A file whose MD5 is empty or differs from the signature is listed again
                        // to be downloaded.
                        MD5 = Utils.GenerateMD5FromFile(info.absolutePath);
                        // isDownloaded is true when the file exists and its MD5 matches the
                        // signature. Such files are already downloaded and are left out of the
                        // list.
                        if (!String.IsNullOrWhiteSpace(MD5) && MD5.Equals(info.signature))
                        {
                            isDownloaded = true;
                        }
                        Logger.Info("RefreshDownloadList MD5 matched?:" + isDownloaded + ", back:" + info.absolutePath + ", local:" + MD5);
                    }
                    if (!isDownloaded)
                    {
                        ResourceInfo copy = new ResourceInfo();
                        copy.absolutePath = info.absolutePath;
                        copy.resourceLocation = info.resourceLocation;
                        copy.signature = info.signature;
                        pending.Add(copy);
                    }
                }
            }
            refreshed.listResources = pending;
            refreshed.applicationName = "SupportAssist OS Recovery Tools";
            refreshed.credentials = GetCredentials();
            // The same dictionary object is reused, so the silent flag written below also shows up
            // in the caller's options.
            if (packages.options?.Count > 0)
            {
                refreshed.options = packages.options;
            }
            if (refreshed.options == null)
            {
                refreshed.options = new Dictionary<string, string>();
            }
            refreshed.options["plugin.host.issilent"] = _isSilentUpdateAgent.ToString();
            Logger.Info("RefreshDownloadList Result: " + refreshed);
            Logger.Info("RefreshDownloadList: Result updated files:" + getFilesCount(refreshed));
            return refreshed;
        }

        private static bool isSupportedUpdate(Version minDUPVersion)
        {
            bool retVal = true;
            Version curVersion = Assembly.GetCallingAssembly().GetName().Version;
            if (null == minDUPVersion)
            {
                retVal = true;
            }
            else
            {
                retVal = 0 <= curVersion.CompareTo(minDUPVersion);
                Logger.ErrorIf(retVal, "Will skip not supported update! DLL:" + curVersion + ", Manifest:" + minDUPVersion);
            }
            Logger.Info("isSupportedUpdate result:" + retVal + ", DLL:" + curVersion + ", Manifest:" + minDUPVersion);
            return retVal;
        }

        /// <summary>
        /// Version of the calling assembly, written as the first line of the download-failure text.
        /// </summary>
        private static string GetDUPversion()
        {
            Version curVersion = Assembly.GetCallingAssembly().GetName().Version;
            Logger.Info("Duplugin version:" + curVersion);
            return curVersion.ToString();
        }

        /// <summary>
        /// A null DownloadInfo or a null list counts as zero files. It is used only for logging.
        /// </summary>
        private static int getFilesCount(DownloadInfo dlInfo)
        {
            int retVal = 0;
            if (dlInfo == null || dlInfo.listResources == null)
            {
                retVal = 0;
            }
            else
            {
                retVal = dlInfo.listResources.Count;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the cached credentials, or builds them from the stored user name and decrypted
        /// password. When anything fails it returns null without caching, so the next call tries
        /// again.
        /// </summary>
        private NetworkCredential GetCredentials()
        {
            NetworkCredential credentials = Credentials;
            if (credentials == null)
            {
                String username;
                String encryptedPassword;
                if (UpdaterUtils.getBackendCredentials(out username, out encryptedPassword))
                {
                    // The stored password is base64 data decrypted with CommonCipher. A null
                    // result means it could not be decrypted.
                    String password = CommonCipher.GetInstance().DecryptBase64EncodedData(encryptedPassword);
                    if (password != null)
                    {
                        Credentials = credentials = new NetworkCredential(username, password);
                        Logger.Info("GetCredentials Using credentials for downloads from backend");
                    }
                    else
                    {
                        Logger.Warn("GetCredentials Invalid password! Ignoring credential info and using null credentials");
                    }
                }
                else
                {
                    Logger.Warn("GetCredentials getBackendCredentials failed.");
                }
            }
            return credentials;
        }

        /// <summary>
        /// Handler of the one-shot scan timer. Under _mutex it regenerates expired partition
        /// manifests and creates missing WIM manifests, with _genManifestInProgress set so update
        /// checks skip meanwhile.
        /// </summary>
        private void onManifestScanTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // The flag is checked before the lock, so the handler returns when a UI deployer run
            // or another scan holds it.
            if (_genManifestInProgress)
            {
                return;
            }
            Logger.Info("onWimScanTimerElapsed enter");
            string dellsupportLocalManifestFile = MainOSContents.GetPartLocalManPath("DELLSUPPORT");
            string espLocalManifestFile = MainOSContents.GetPartLocalManPath("ESP");
            string sosWIMLocalManifestFile = MainOSContents.GetPartLocalManPath("SOSWIM");
            string winREWIMLocalManifestFile = MainOSContents.GetPartLocalManPath("WREWIM");

            try
            {
                lock (_mutex)
                {
                    // Settings are applied under the lock before the scans begin.
                    ApplySystemSettings();
                    _genManifestInProgress = true;
                    // The partition manifests are rescanned when they are missing, too large or at
                    // least 7 days old.
                    if (isPartLocalManExpired(dellsupportLocalManifestFile))
                    {
                        Logger.Debug("isPartLocalManExpired DSP:" + dellsupportLocalManifestFile + ", expired");
                        sosinstaller.force_scan_dellsupport();
                    }

                    if (isPartLocalManExpired(espLocalManifestFile))
                    {
                        Logger.Debug("isPartLocalManExpired ESP:" + espLocalManifestFile+ ", expired");
                        sosinstaller.force_scan_esp();
                    }

                    // WIM manifests are only created when absent. Their age is not checked.
                    if (!File.Exists(sosWIMLocalManifestFile))
                    {
                        Logger.Debug(string.Format("soswim manifest file is Expired, Before ScanSosWim:{0}", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                        WimScanner.ScanSosWim();
                        Logger.Debug(string.Format("After ScanSosWim:{0}", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                    }

                    if (!File.Exists(winREWIMLocalManifestFile))
                    {
                        Logger.Debug(string.Format("wrewim manifest file is Expired, Before ScanWinreWim:{0}", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                        WimScanner.ScanWreWim();
                        Logger.Debug(string.Format("After ScanWinreWim:{0}", DateTime.Now.ToString("yyyyMMdd-HHmmss")));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Exception on WIM generation: {0}", ex.Message));
            }
            finally
            {
                // The finally block clears the flag even when a scan throws, so update checks are
                // not blocked for good.
                _genManifestInProgress = false;
            }
        }

        /// <summary>
        /// Starts TelemetryUtility.exe from the "audit" folder next to the install folder, with the
        /// arguments "&lt;name&gt; &lt;version&gt; 5". The exit code is only logged.
        /// </summary>
        private static void TelemetryScanTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Logger.Info("TelemetryTimerElapsed enter");
            const int elAgentCodeUTExceptionErrCode = -123000;
            const int elAgentCodeUTFailedToLaunchUTErrCode = -123001;
            int exitCode = elAgentCodeUTExceptionErrCode;
            // Example: an install path "C:\P\bin" gives the parent "C:\P" and the executable
            // "C:\P\audit\TelemetryUtility.exe".
            string folderbasePath = Directory.GetParent(Utils.GetInstallPath()).ToString();
            string exepath = Path.Combine(folderbasePath, "audit", "TelemetryUtility.exe");
            try
            {
                string arguments = string.Format("{0} {1} 5", _name, _version);
                Logger.Info(string.Format("Launching TelemetryUtility process:{0} {1}", exepath, arguments));
                exitCode = ProcessHelper.SimpleProcessStart(exepath, arguments);
                Logger.Info("Completed launching TelemetryUtility process. exitCode:" + exitCode);
                Logger.ErrorIf(0 == exitCode, "Failed to launching profile ollector process. exitCode:" + exitCode);
            }
            catch (Exception e2)
            {
                Logger.Error("Failed to create user process to collect profile from Service. Exception:" + e2);
                exitCode = elAgentCodeUTFailedToLaunchUTErrCode;
            }

            Logger.Debug("Leave collectCurrentUserProfile() ExitCode:" + exitCode);
        }

        /// <summary>
        /// Finds the installed SOS version, trying each source until one gives a value: the 32-bit
        /// registry view, then the installed version of the agent program, then MainUI.exe on the
        /// mounted SOS partition, then buildinfo.txt. It returns null if all fail.
        /// </summary>
        private static String RetrieveSOSVer()
        {
            String sosVersion = null;
            RegistryKey registryLKey = null;
            RegistryKey retKey = null;
            try
            {
                // Registry32 selects the 32-bit view of HKLM, where this value is looked up.
                registryLKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                retKey = registryLKey.OpenSubKey(RegistryContents.SOS_HKLM_Regsitry_Entry, false);
                if (retKey != null)
                {
                    object value = retKey.GetValue(RegistryContents.SOSVersion);
                    if (value != null)
                    {
                        sosVersion = value.ToString();
                    }
                    Logger.Info("Find SOS verion from register: " + sosVersion);
                    retKey.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Error to retrieve sos version from register, exception: " + e);
            }
            finally
            {
                if (registryLKey != null)
                {
                    registryLKey.Close();
                }
            }

            if (sosVersion != null)
            {
                return sosVersion;
            }

            // With no registry value, the installed version of the agent service program is
            // returned as the SOS version.
            sosVersion = Utils.RetrieveProgVersion(MainOSContents.WinServiceAppName, MainOSContents.Publisher);

            if (sosVersion != null)
            {
                Logger.Info("Current installed agent version is: " + sosVersion);
                return sosVersion;
            }

            // The SOS partition is mounted only for the file-based fallbacks and is unmounted
            // again afterwards.
            if (PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, SosMP))
            {
                FileInfo fInfo = null;
                string MainUIPath = Path.Combine(SosMP, "apps\\bin", "MainUI.exe");
                Logger.Info("MainUI.exe path: " + MainUIPath);
                try
                {
                    fInfo = new FileInfo(MainUIPath);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception occurs when retrieving MainUI.exe file infor: " + e);
                }
                if (fInfo != null && fInfo.Exists)
                {
                    sosVersion = FileVersionInfo.GetVersionInfo(MainUIPath).ProductVersion;
                    Logger.Info("MainUI.exe version is " + sosVersion);
                }
                else
                {
                    Logger.Error("MainUI.exe doesnot exist, path: " + MainUIPath);
                }

                //This is added for legacy image.
                if (sosVersion == null)
                {
                    string buildInfoFile = Path.Combine(SosMP, "apps\\bin", "buildinfo.txt");
                    StreamReader st = null;
                    try
                    {
                        st = new System.IO.StreamReader(buildInfoFile, Encoding.Default);
                        String line;
                        while ((line = st.ReadLine()) != null)
                        {
                            // Example: the line "Service OS: 5.4.1" gives "5.4.1". Only the text
                            // between the first and second ':' is kept, and a later matching line
                            // replaces an earlier one.
                            if (line.StartsWith("Service OS"))
                            {
                                String[] arr = line.Split(new char[] { ':' });
                                if (arr != null && arr.Length > 1)
                                {
                                    sosVersion = arr[1].Trim();
                                    Logger.Info("SOS version extracting from buildinfo.txt is " + sosVersion);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception when retrieving SOS version from " + buildInfoFile + " exception:" + e);
                    }
                    finally
                    {
                        if (st != null)
                        {
                            st.Close();
                        }
                    }
                }

                // Unmounts whether or not a version was found.
                PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, SosMP);
            }
            return sosVersion;
        }

        /// <summary>
        /// Keeps only delete nodes that still apply. TorritixSupport and ESP nodes must exist on the mounted
        /// partition. Windows nodes must be registry values under the agent or plugin keys. Returns
        /// false only when the SOS partition cannot be mounted, leaving later partitions
        /// unfiltered.
        /// </summary>
        private bool ensureDelNode(List<PartitionFileListManage> partMngLst)
        {
            // The mount flags let each partition be mounted once per list entry and unmounted
            // right after its nodes are filtered.
            bool isMounted = false;
            bool isMountedESP = false;
            foreach (var partMng in partMngLst)
            {
                if (partMng.DelNodesList == null || partMng.DelNodesList.Count == 0)
                {
                    Logger.Debug("no delete node for partition: " + partMng.Type);
                }
                else
                {
                    if (partMng.Type == PartitionType.TorritixSupport)
                    {
                        if (isMounted == false)
                        {
                            if (false == PartitionHelper.TryMountPartition(PartitionHelper.CompID.SOS, SosMP))
                            {
                                // When the SOS partition cannot be mounted, the method returns at
                                // once, so this list and every later one stay unfiltered.
                                return false;
                            }
                            isMounted = true;
                        }

                        List<DeleteNodeInfo> delLst = new List<DeleteNodeInfo>();
                        foreach (DeleteNodeInfo node in partMng.DelNodesList)
                        {
                            // Registry deletions are not handled for this partition and are
                            // dropped.
                            if (node.IsRegisterKey == true)
                            {
                                Logger.Warn("Not support register key deleting ");
                                continue;
                            }

                            // Nodes without a container are kept only if the file or directory
                            // exists on the mounted partition. Nodes with a container are kept
                            // without that check.
                            if (string.IsNullOrEmpty(node.Container))
                            {
                                string filepath = Path.Combine(SosMP, node.TargetPath);
                                Logger.Debug("Delete node path: " + filepath);
                                if (Directory.Exists(filepath))
                                {
                                    Logger.Debug("Add delete node: " + node.TargetPath);
                                    delLst.Add(node);
                                }
                                else if (File.Exists(filepath))
                                {
                                    Logger.Debug("Add delete node: " + node.TargetPath);
                                    delLst.Add(node);
                                }
                            }
                            else
                            {
                                Logger.Debug("Add delete node: " + node.TargetPath + ", container: " + node.Container);
                                delLst.Add(node);
                            }
                        }
                        partMng.DelNodesList = delLst;
                        if (isMounted)
                        {
                            PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.SOS, SosMP);
                            isMounted = false;
                        }
                    }
                    if (partMng.Type == PartitionType.Windows)
                    {
                        List<DeleteNodeInfo> delLst = new List<DeleteNodeInfo>();
                        foreach (DeleteNodeInfo node in partMng.DelNodesList)
                        {
                            if (node.IsRegisterKey == false)
                            {
                                Logger.Warn("Not support for windows, delete node path: " + node.TargetPath);
                                continue;
                            }
                            Logger.Debug("Delete register path: " + node.TargetPath);
                            RegistryHive root = RegistryHive.LocalMachine;
                            string key = string.Empty;
                            string keyValue = string.Empty;
                            // Registry paths that cannot be parsed are dropped.
                            if (false == DeleteNodeConfig.ParseRegPath(node.TargetPath, ref root, ref key, ref keyValue))
                            {
                                continue;
                            }

                            // Only values under HKLM and under one of the two product keys may be
                            // deleted. A parsed key outside them is refused.
                            if (string.IsNullOrEmpty(key) || root != RegistryHive.LocalMachine
                                || (!key.StartsWith(AgentKeyPath) && !key.StartsWith(PluginKeyPath)))
                            {
                                Logger.Warn("Delete register is forbidden, delete node path: " + node.TargetPath);
                                continue;
                            }

                            object data;
                            RegistryValueKind type = RegistryValueKind.String;
                            // A value that cannot be read is dropped. The 64-bit registry view is
                            // read here.
                            if (false == Utils.GetRegistryInfo(root, key, keyValue, out data, out type, RegistryView.Registry64))
                            {
                                continue;
                            }

                            // When the node's NewData already equals the current value, ignoring
                            // case, the change is in place and the node is dropped.
                            if (!string.IsNullOrEmpty(node.NewData) && 0 == string.Compare(node.NewData, data.ToString(), true))
                            {// 值相同就需要舍去不再进行处理
                                continue;
                            }

                            Logger.Debug("Add delete node : " + node.TargetPath);
                            delLst.Add(node);
                        }
                        partMng.DelNodesList = delLst;
                    }
                    if (partMng.Type == PartitionType.ESP)
                    {
                        if (isMountedESP == false)
                        {
                            // When the ESP cannot be mounted, its list is left unfiltered and the
                            // loop moves on to the next partition.
                            if (false == PartitionHelper.TryMountPartition(PartitionHelper.CompID.ESP, ESPMP))
                            {
                                Logger.Warn("mount ESP failed, mount point: " + ESPMP);
                                continue;
                            }
                            isMountedESP = true;
                        }

                        List<DeleteNodeInfo> delLst = new List<DeleteNodeInfo>();
                        foreach (DeleteNodeInfo node in partMng.DelNodesList)
                        {
                            if (node.IsRegisterKey == true)
                            {
                                Logger.Warn("Not support for ESP, delete node path: " + node.TargetPath);
                                continue;
                            }

                            string target = node.TargetPath;
                            if (!string.IsNullOrEmpty(target))
                            {
                                // The lower-cased path is both checked against the allowed prefix
                                // and combined with the mount point.
                                target = target.ToLower();
                                if (!target.StartsWith(SOSDirInESP))
                                {
                                    Logger.Warn("This op is forbidden for ESP, delete node path: " + node.TargetPath);
                                    continue;
                                }
                                target = Path.Combine(ESPMP, target);
                                Logger.Debug("Delete node path: " + target);
                                if (Directory.Exists(target))
                                {
                                    Logger.Debug("Add delete node: " + node.TargetPath);
                                    delLst.Add(node);
                                }
                                else if (File.Exists(target))
                                {
                                    Logger.Debug("Add delete node: " + node.TargetPath);
                                    delLst.Add(node);
                                }
                            }
                        }
                        partMng.DelNodesList = delLst;
                        if (isMountedESP)
                        {
                            PartitionHelper.TryUnmountPartition(PartitionHelper.CompID.ESP, ESPMP);
                            isMountedESP = false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads sys_settings_win.xml from the common application data folder. It can rename the
        /// last telemetry event file to a dated backup so telemetry is resent, and it stores the
        /// cloud URL through OSUtilities when that differs from the current one.
        /// </summary>
        private void ApplySystemSettings()
        {
            string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                        @"torritix\saremediation\settings\sys_settings_win.xml");

            // Without the settings file nothing changes, neither telemetry nor the URL.
            if (!File.Exists(settingsFile))
            {
                Logger.Debug(string.Format("System setting file {0} does not exist.", settingsFile));
                return;
            }

            SysWinSettingsParser settingsParser = SysWinSettingsParser.GetInstace();
            settingsParser.Reload();
            try
            {
                if (settingsParser.GetBoolValue("telemetry.resend.enabled", false) && File.Exists(TelemetryPathInfo.last_Event_fullpath_mainos))
                {
                    string resendDate = settingsParser.GetValue("telemetry.resend.date", string.Empty);
                    if (!string.IsNullOrEmpty(resendDate))
                    {
                        Logger.Info("Telemetry resend enable, resend date: " + resendDate);
                        // The resend date must use the form yyyy/MM/dd. Other forms throw, and the
                        // exception is logged below. The backup is named Last_Posted_yyyyMMdd.bak
                        // from that date.
                        DateTime dt = DateTime.ParseExact(resendDate, "yyyy/MM/dd", CultureInfo.InvariantCulture);
                        string targetFile = Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, "Last_Posted_" + dt.ToString("yyyyMMdd") + ".bak");
                        // An existing backup for the same date is kept, so each resend date
                        // renames the file only once.
                        if(!File.Exists(targetFile)) {
                            Logger.Info(String.Format("Telemetry resend file rename {0} to {1}.", TelemetryPathInfo.last_Event_fullpath_mainos, targetFile));                       
                            File.Move(TelemetryPathInfo.last_Event_fullpath_mainos, targetFile);
                        }
                        else
                        {
                            Logger.Info("Telemetry resend file exists. " + targetFile);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Error("Exception when getting the telemetry resend tag, exception:" + e);
            }

            string url = settingsParser.GetValue("cloudsos.url", string.Empty);
            if (string.IsNullOrEmpty(url))
            {
                Logger.Warn("Url for biosconnect is invalid.");
                return;
            }

            String existUrl = OSUtilities.GetBcURL();
            // The URL is written as UTF-8 bytes only when it is new or differs, ignoring case,
            // from the current one.
            if (string.IsNullOrEmpty(existUrl) || string.Compare(existUrl, url, true) != 0)
            {
                OSUtilities.SetBcURL(Encoding.UTF8.GetBytes(url));
                Logger.Info("Set biosconnect base url: " + url);
            }
        }
        /// <summary>
        /// When the settings ask for the agent service to be disabled, this stops it and sets its
        /// start type on a thread-pool task, so Initialize and InitiateUpdate do not wait.
        /// </summary>
        private void CheckAgentServiceSetting()
        {
            Logger.Debug("UpdateAgentServiceStartType" + Utils.ShouldDisableAgentService());
            if (Utils.ShouldDisableAgentService())
            {
                Task.Run(() => { UpdateAgentServiceStartType(); });
            }
        }

        /// <summary>
        /// Checks the setting again inside the task before stopping the service and setting it to
        /// Disabled.
        /// </summary>
        private void UpdateAgentServiceStartType()
        {
            if (Utils.ShouldDisableAgentService())
            {
                ServiceHelper.StopServcie(MainOSContents.WinServiceAppName);
                ServiceHelper.ChangeStartType(MainOSContents.WinServiceAppName, "Disabled");
            }
        }

        /// <summary>
        /// True when the current (or previous) SOS or Windows manifest was downloaded. Either one
        /// is enough.
        /// </summary>
        private bool IsExistKeyFile(DownloadInfo manifestsSuccessful, bool isPrevious)
        {
            bool res = false;
            ResourceInfo sosResource = GetManifestResource(manifestsSuccessful, ManifestType.SOS, isPrevious);
            ResourceInfo winResource = GetManifestResource(manifestsSuccessful, ManifestType.Windows, isPrevious);
            if (sosResource != null || winResource != null)
            {
                res = true;
            }
            else
            {
                res = false;
            }

            return res;
        }
    }
}
