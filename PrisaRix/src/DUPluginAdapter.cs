/*
 * Adapts an IDUPlugin to the host's IUpdatePlugin contract in stages that must run in order.
 * InitializeAsync creates a DUPlugin on the host's download path and subscribes to the host's
 * StateChanged event. GetManifestInfoAsync asks the plugin for a first DownloadInfo and turns it
 * into download requests. GetFileInfoAsync feeds the host's per-file results back through
 * DoUpdateCheck and returns the next request set. UpdateAsync calls InitiateUpdate only when every
 * file of the current set downloaded. The stages share _downloadInfo, which the manifest and
 * file-info steps replace, and Cleanup releases the plugin and unsubscribes from the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Asimov.Update;
using Torritix.Asimov.Update.Custom;
using PrisaRix;
using LogWrapper;
using System.IO;
using System.Diagnostics;
using TorritixExcaliburShare;
using System.Text;
using System.Security.Cryptography;

namespace PrisaRix
{
    internal class DUPluginAdapter : MarshalByRefObject, IDisposable, IUpdatePlugin, System.IProgress<RequestProgressInfo>
    {
        /// <summary>
        /// Log path under the main OS log directory; InitLogFile hands it to Logger.Init.
        /// </summary>
        private static readonly string PluginLogFileName = Path.Combine(MainOSContents.MainOSLogDir, "plugin\\plugin.log");

        private IDUPlugin _plugin = null;
        private bool _initialized = false;
        private Guid _guid = Guid.Empty;
        DownloadInfo _downloadInfo = null;
        private IUpdatePluginContext _Host;
        /// <summary>
        /// Static, so the flag is shared by all adapter instances and Logger.Init is reached only
        /// while it is still false.
        /// </summary>
        private static volatile bool _logInited = false;

        internal static void InitLogFile()
        {
            if (!_logInited)
            {
                _logInited = true;
                // Debug logging is on for any build that Utils does not report as a release build.
                bool enableDebug = !utilities.Utils.IsReleaseBuild();
                Logger.Init(PluginLogFileName, null, enableDebug);
            }
        }

        public string DisplayName
        {
            get { return "SupportAssist OS Recovery Tools"; }
        }
        public Guid UniqueID
        {
            get
            {
                return _guid;
            }
        }

        public Task<bool> InitializeAsync(IUpdatePluginContext host, CancellationToken cancellationToken)
        {
            // Stored before the task runs, so Cleanup, which is called when the plugin's
            // Initialize fails, can already see the host.
            _Host = host;
            return Task.Run(() =>
            {
                // A second call after success returns true without creating another plugin or
                // subscribing again.
                if (_initialized)
                    return true;

                // An installed legacy version blocks this adapter entirely;
                // UpdateHelper.HasLegacyPrisaRixInstalled decides which versions count.
                if (UpdateHelper.HasLegacyPrisaRixInstalled())
                {
                    Logger.Error("Found legacy prisarix, DCU plugin will exit!");
                    return false;
                }

                if (host == null || string.IsNullOrEmpty(host.DownloadPath))
                {
                    Logger.Error("Host or download path is empty.");
                    return false;
                }

                try
                {
                    _plugin = new DUPlugin();
                    // _initialized takes the plugin's own result, which is also what this task
                    // returns.
                    _initialized = _plugin.Initialize(host.DownloadPath);
                    if (!_initialized)
                    {
                        // Resets the guid and flag and releases the plugin before returning false.
                        Cleanup();
                        Logger.Error("[DUPluginAdapter]Plugin initialize failed.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // After an exception, execution continues below, so the guid is set and the
                    // handler subscribed while the task returns the current _initialized value.
                    Logger.Error("InitializeAsync error: " + ex);
                }

                // A fresh UniqueID per run; ExtractUpdateInfo stamps it on each UpdateItemInfo,
                // and Cleanup resets it to Guid.Empty.
                _guid = Guid.NewGuid();
                _Host.StateChanged += StatusChangedEventHandler;
                return _initialized;
            });
        }

        /// <summary>
        /// First stage: asks the plugin's PreUpdateCheck for the resource list, keeps it for the
        /// later stages and converts it with UpdateHelper.ExtractRequestInfo, which attaches
        /// credentials but no hash or metadata. Returns null when not initialized, when the plugin
        /// throws, or when the list is empty.
        /// </summary>
        public Task<RequestInfo> GetManifestInfoAsync(IProgress<RequestProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                RequestInfo requestInfo = null;
                if (!_initialized || _plugin == null)
                {
                    Logger.Error("[DUPluginAdapter]Plugin is not initailized.");
                    return requestInfo;
                }
                progress = this;
                RequestInfo rtReqInfor = null;
                try
                {
                    DownloadInfo downloadInfo = _plugin.PreUpdateCheck();
                    // Kept even when conversion yields null, because DoUpdateCheckAdapter and
                    // InitUpdateAdapter match host responses against this list.
                    _downloadInfo = downloadInfo;
                    rtReqInfor = UpdateHelper.ExtractRequestInfo(downloadInfo);
                }
                catch (Exception ex)
                {
                    Logger.Error("GetManifestInfoAsync error:" + ex);
                }
                return rtReqInfor;
            });
        }

        public Task<RequestInfo> GetFileInfoAsync(ResponseInfo manifestInfo, IProgress<RequestProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                return DoUpdateCheckAdapter(manifestInfo, progress, cancellationToken);
            });
        }
        /// <summary>
        /// Second stage: splits the host's manifest responses into succeeded and failed resources,
        /// lets the plugin's DoUpdateCheck produce the next DownloadInfo, and turns that into a
        /// RequestInfo with hashes and metadata. Returns null when state or lists are missing, or
        /// on any exception.
        /// </summary>
        protected RequestInfo DoUpdateCheckAdapter(ResponseInfo manifestInfo, IProgress<RequestProgressInfo> progress, CancellationToken cancellationToke)
        {
            RequestInfo fileInfo = null;
            Logger.Info("Enter DoUpdateCheckAdapter");
            if (!_initialized || _plugin == null || _downloadInfo == null)
            {
                Logger.Error("GetFileINfoAsync error, initilized: " + _initialized.ToString());
                return fileInfo;
            }
            if (_downloadInfo?.listResources == null || manifestInfo?.ResponseItemList == null)
            {
                return fileInfo;
            }
            try
            {
                DownloadInfo filesSuccessful = null;
                DownloadInfo filesFailed = null;
                CreateDownloadInfoFromRsp(manifestInfo, out filesSuccessful, out filesFailed);
                // Both outputs are non-null here because the response list was checked above;
                // either may hold an empty list.
                if (filesSuccessful != null || filesFailed != null)
                {
                    _downloadInfo = _plugin.DoUpdateCheck(filesSuccessful, filesFailed);
                    // CreatReqinfoFromDowloadInfo stores the same value in _downloadInfo again.
                    fileInfo = CreatReqinfoFromDowloadInfo(_downloadInfo);
                }
                else
                {
                    _downloadInfo = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("DoUpdateCheckAdapter() error: " + ex);
            }
            return fileInfo;
        }

        /// <summary>
        /// Matches each response item to a resource of _downloadInfo by comparing FilePathName with
        /// absolutePath, ignoring case, and sorts matched resources by whether the item's State is
        /// Success. Items with no matching resource are dropped. Returns true with two, possibly
        /// empty, lists when the response list is non-null, otherwise false with both outputs null.
        /// </summary>
        protected bool CreateDownloadInfoFromRsp(ResponseInfo rspInfo, out DownloadInfo filesSuccessful, out DownloadInfo filesFailed)
        {
            Logger.Info("CreateDownloadInfoFromRsp()");
            bool isSuccessful = false;
            filesSuccessful = null;
            filesFailed = null;
            if (rspInfo?.ResponseItemList != null)
            {
                filesSuccessful = new DownloadInfo();
                filesSuccessful.listResources = new List<ResourceInfo>();
                filesFailed = new DownloadInfo();
                filesFailed.listResources = new List<ResourceInfo>();
                foreach (var item in rspInfo?.ResponseItemList)
                {
                    // Find returns the first match, so duplicate paths in the resource list
                    // resolve to one resource, while a response item repeated in the list adds the
                    // same resource twice.
                    var info = _downloadInfo?.listResources?.Find(
                        e => string.Equals(item.FilePathName, e.absolutePath, StringComparison.OrdinalIgnoreCase));
                    if (info != null)
                    {
                        if (item.State == ResponseState.Success)
                        {
                            filesSuccessful.listResources.Add(info);
                        }
                        else
                        {
                            filesFailed.listResources.Add(info);
                        }
                    }
                }
                isSuccessful = true;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Builds one RequestItemInfo per resource with the shared credential and request metadata,
        /// plus an MD5 check when the resource carries a signature. It stores its argument in
        /// _downloadInfo before the null check, so a null argument clears the state the later
        /// stages depend on.
        /// </summary>
        protected RequestInfo CreatReqinfoFromDowloadInfo(DownloadInfo downloadInfo)
        {
            Logger.Info("CreatReqinfoFromDowloadInfo");
            _downloadInfo = downloadInfo;
            if (downloadInfo?.listResources == null)
            {
                Logger.Info("Download info is null");
                return null;
            }

            // Null unless both user name and password are non-empty; the same credential is used
            // for each item and for the whole request.
            WebCredential defaultCredential = UpdateHelper.ConvertToWebCredential(downloadInfo.credentials);
            ComponentRequestMetadata requestMetadata = CreateRequestMetadata(downloadInfo);
            List<RequestItemInfo> requestItems = new List<RequestItemInfo>();
            Hash hashAlgo = null;
            foreach (var info in downloadInfo.listResources)
            {
                // resourceLocation must be an absolute URI; a relative or malformed one makes the
                // Uri constructor throw, which the caller's catch turns into a null result.
                var uri = new Uri(info.resourceLocation);
                // Reset per item so one resource's hash never carries over to the next.
                hashAlgo = null;
                // The signature is read as a hex MD5 digest. If it is empty or cannot be
                // converted, the item is requested without a hash check.
                if (!string.IsNullOrEmpty(info.signature))
                {
                    var md5Bytes = utilities.Utils.HexStrToByte(info.signature);
                    if (md5Bytes != null)
                        hashAlgo = new Hash(HashAlgorithmName.MD5, md5Bytes);
                }
                RequestItemInfo requestItem = new RequestItemInfo(uri, info.absolutePath, defaultCredential, hashAlgo, requestMetadata);
                requestItems.Add(requestItem);
            }
            return new RequestInfo(requestItems.AsReadOnly(), defaultCredential);
        }

        /// <summary>
        /// Defaults are a null version, yesterday's date and a null id. Options fill them in only
        /// when the options map is non-empty. A date that doesn't parse keeps yesterday.
        /// </summary>
        private ComponentRequestMetadata CreateRequestMetadata(DownloadInfo downloadInfo)
        {
            Version releaseVersionPackage = null;
            DateTime dateRelease = DateTime.Now.AddDays(-1);
            string relmdId = null;
            if (downloadInfo != null)
            {
                if (downloadInfo.options?.Count > 0)
                {
                    if (downloadInfo.options.ContainsKey("sos.release.version"))
                    {
                        var strVersion = downloadInfo.options["sos.release.version"];
                        if (!string.IsNullOrEmpty(strVersion))
                        {
                            // On a failed parse TryParse sets the out value to null, so the
                            // version stays null.
                            Version.TryParse(strVersion, out releaseVersionPackage);
                        }
                    }
                    if (downloadInfo.options.ContainsKey("sos.release.date"))
                    {
                        var strDate = downloadInfo.options["sos.release.date"];
                        if (!string.IsNullOrEmpty(strDate))
                        {
                            DateTime parsedDate;
                            // Parsed with the current culture's date formats, so the same string
                            // can read differently on another locale.
                            if (DateTime.TryParse(strDate, out parsedDate))
                            {
                                dateRelease = parsedDate;
                            }
                        }
                    }
                    var pluginObj = _plugin as DUPlugin;
                    // SHA-1 of the application name concatenated with the plugin's ReleaseVersion;
                    // if _plugin is not a DUPlugin the null-conditional gives null and only the
                    // name is hashed.
                    relmdId = utilities.SecureCipher.GenerateStringSHA1(downloadInfo.applicationName + pluginObj?.ReleaseVersion);
                    Logger.Info("MetaData ReleaseId: " + relmdId);
                }
            }
            // Precondition: downloadInfo is non-null, since its applicationName is read here;
            // CreatReqinfoFromDowloadInfo calls this only after its own null check.
            return new ComponentRequestMetadata(relmdId,
                dateRelease,
                releaseVersionPackage,
                downloadInfo.applicationName,
                0xb400000,
                ComponentType.Application,
                Category.Application,
                Criticality.Recommended,
                downloadInfo.applicationName,
                null);
        }
        public Task<UpdateInfo> UpdateAsync(ResponseInfo fileInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                return InitUpdateAdapter(fileInfo, progress, cancellationToken);
            });

        }
        /// <summary>
        /// Last stage: installs only when the host reports success for every resource of
        /// _downloadInfo, matched by absolutePath ignoring case; otherwise, or on any exception,
        /// returns null. For example, with three resources and responses Success, Success, Failed,
        /// the third path is missing from the succeeded list, the loop breaks and nothing is
        /// installed. Only the succeeded list goes to InitiateUpdate, with null for failures.
        /// </summary>
        protected UpdateInfo InitUpdateAdapter(ResponseInfo fileInfo, IProgress<UpdateProgressInfo> progress, CancellationToken cancellationToken)
        {
            DownloadInfo filesSuccessful;
            DownloadInfo filesFailed;
            UpdateInfo updateInfo = null;

            Logger.Info("Enter InitUpdateAdapter()");
            if (!_initialized || _downloadInfo == null)
            {
                Logger.Error("UpdateAsync() error, initialized: " + _initialized.ToString());
                return null;
            }
            // != true also rejects a null list, since the null-conditional chain then yields null
            // rather than false.
            if (fileInfo?.ResponseItemList?.Any() != true)
            {
                Logger.Error("UpdateAsync() error, Response null");
                return updateInfo;
            }

            try
            {
                if (CreateDownloadInfoFromRsp(fileInfo, out filesSuccessful, out filesFailed))
                {
                    bool bDownloadedAll = false;
                    if (filesSuccessful?.listResources != null)
                    {
                        // Starts true and is cleared by the first resource without a matching
                        // success; with an empty resource list the loop is skipped and the update
                        // still runs.
                        bDownloadedAll = true;
                        // check if all files are downloaded
                        foreach (var info in _downloadInfo.listResources)
                        {
                            if (!filesSuccessful.listResources.Exists(e => string.Equals(e.absolutePath, info.absolutePath, StringComparison.OrdinalIgnoreCase)))
                            {
                                bDownloadedAll = false;
                                break;
                            }
                        }
                    }

                    if (bDownloadedAll)
                    {
                        try
                        {
                            var upResult = _plugin.InitiateUpdate(filesSuccessful, null);
                            updateInfo = ExtractUpdateInfo(upResult);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Call InitiateUpdate error: " + ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("InitUpdateAdapter error: " + ex);
            }

            return updateInfo;
        }

        /// <summary>
        /// Maps each install result to an UpdateItemInfo tagged with this adapter's guid. A result
        /// that throws while converting is logged and skipped, so the list can be shorter than
        /// installResults. Returns null when there are no results.
        /// </summary>
        protected UpdateInfo ExtractUpdateInfo(UpdateResult upRst)
        {
            UpdateInfo updateInfo = null;
            if (upRst?.installResults?.Any() == true)
            {
                List<UpdateItemInfo> listUpdateItemInfo = new List<UpdateItemInfo>();
                foreach (var installInfo in upRst?.installResults)
                {
                    try
                    {
                        UpdateState updateState = ConvertInstallResult(installInfo.status);
                        Version version = null;
                        // Fall back to the supported package version when the reported version cannot be parsed
                        if (!Version.TryParse(installInfo.version, out version))
                        {
                            // If neither the reported value nor the option parses, new Version()
                            // gives 0.0; for example, a reported "n/a" with option "2.1" yields
                            // 2.1.
                            if (_downloadInfo.options?.ContainsKey("sos.release.version") != true || !Version.TryParse(_downloadInfo.options["sos.release.version"], out version))
                            {
                                version = new Version();
                            }
                        }
                        UpdateItemInfo updateItemInfo = new UpdateItemInfo(_guid, updateState, installInfo.appName, version, installInfo.status, installInfo.logPath);
                        listUpdateItemInfo.Add(updateItemInfo);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Convert Update result error:" + ex);
                        continue;
                    }
                }
                updateInfo = new UpdateInfo(upRst.shouldRestartSystem, listUpdateItemInfo.AsReadOnly());
            }
            return updateInfo;
        }
        /// <summary>
        /// Matching is exact and case-sensitive: only "SUCCESS" maps to success and only "Cancel"
        /// to canceled; "Success", null and any other text map to Failed.
        /// </summary>
        protected UpdateState ConvertInstallResult(string rst)
        {
            UpdateState retState = UpdateState.UpdateCanceled;
            switch (rst)
            {
                case "SUCCESS":
                    retState = UpdateState.UpdateSuccessful;
                    break;
                case "Cancel":
                    retState = UpdateState.UpdateCanceled;
                    break;
                case "Fail":
                default:
                    retState = UpdateState.Failed;
                    break;
            }
            return retState;
        }
        public Task CleanupAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                Cleanup();
            });
        }

        /// <summary>
        /// Logs request progress at debug level and ignores null; a non-null value must carry a
        /// RequestItemInfo, since its UniqueID is read unchecked.
        /// </summary>
        public void Report(RequestProgressInfo value)
        {
            if (value == null)
                return;
            Logger.Debug(string.Format("Request ID:{0}, current index:{1}, total:{2}",
                value.RequestItemInfo.UniqueID, value.Current, value.Total));
        }

        /// <summary>
        /// Guid and flag are reset outside the try, so the adapter reads as uninitialized even if
        /// the plugin's Cleanup throws; in that case the exception is logged and the plugin
        /// reference and host subscription are kept. _downloadInfo is left as it is.
        /// </summary>
        private void Cleanup()
        {
            _guid = Guid.Empty;
            _initialized = false;
            try
            {
                if (_plugin != null)
                {
                    _plugin.Cleanup();
                    _plugin = null;
                }
                if (_Host != null)
                {
                    _Host.StateChanged -= StatusChangedEventHandler;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Cleanup error :" + ex);
            }
        }

        /// <summary>
        /// Logs only, and ignores events without a file path.
        /// </summary>
        private void StatusChangedEventHandler(object sender, StateChangedEventArgs e)
        {
            if (e?.ResponseItemInfo == null || string.IsNullOrEmpty(e.ResponseItemInfo.FilePathName))
                return;
            LogWrapper.Logger.Debug(string.Format("Download file:{0}, status: {1}, ID:{2}",
                e.ResponseItemInfo.FilePathName, e.ResponseItemInfo.State, e.ResponseItemInfo.UniqueID));
        }


        public void Dispose()
        {
            DisposePlugin();
            // The finalizer is skipped after an explicit Dispose, so the stack is logged once on
            // that path.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Logs the full call stack, one line per frame with file, type, method and line, so the
        /// log shows what disposed or finalized the adapter. File and line come out empty or zero
        /// when no debug symbols are available.
        /// </summary>
        virtual protected void DisposePlugin()
        {
            //Print caller stack
            StringBuilder sb = new StringBuilder();
            StackFrame[] stackFrames = new StackTrace(true).GetFrames();
            for (int i = 0; i < stackFrames.Length; i++)
            {
                sb.AppendLine(String.Format("FileName={0}  fullname={1}  function={2}  FileLineNumber={3}",
                    stackFrames[i].GetFileName(),
                    stackFrames[i].GetMethod().DeclaringType.FullName,
                    stackFrames[i].GetMethod().Name,
                    stackFrames[i].GetFileLineNumber()
                ));
            }
            Logger.Info(sb.ToString());
        }
        /// <summary>
        /// Runs when the object is collected without Dispose, logging the stack from the finalizer
        /// thread.
        /// </summary>
        ~DUPluginAdapter()
        {
            DisposePlugin();
        }
    }
}
