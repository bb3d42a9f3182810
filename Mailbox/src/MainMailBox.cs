/*
 * MainMailBox is a process-wide singleton that holds an in-memory IMailBox, loads it from flash
 * storage or a local file on first access, and exposes typed getters and setters that forward to
 * that object under one lock. Most setters read the current value first, write only when it
 * differs, and on success call OnMailboxDataUpdated, which raises an update counter. The first
 * Load starts a background thread. That thread wakes on a fixed interval or when signalled,
 * removes certain local accounts once per process, and writes the data to the configured flush
 * destination while the counter is above zero and periodic flushing is on. Save and the Export
 * methods can instead write at once. FlushData shrinks the Wi-Fi and then the user lists when
 * storage reports overflow. Dispose clears the singleton, stops the thread and waits briefly for
 * its final flush.
 */
using Mailbox;
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using utilities;
using NativeWrapper;

namespace Mailbox
{
    /// <summary>
    /// Main interface for all client apps or tools to access mailbox data.
    /// </summary>
    public class MainMailBox : IMailBox, IDisposable
    {
        private const int instance_spinlock_timeout_ms = 100;
        /// <summary>
        /// The wrapped mailbox data. Load, ResetData and a failed LoadMailboxData replace it, and
        /// every forwarding getter and setter dereferences it while holding _syncObj.
        /// </summary>
        private volatile IMailBox _mailbox = null;

        /// <summary>
        /// The published singleton. GetInstance assigns it only after Init returns, and Dispose
        /// sets it back to null so that the next GetInstance builds and loads a fresh instance.
        /// </summary>
        private static volatile MainMailBox _mainmailbox = null;
        /// <summary>
        /// Static, but read and written under the instance lock _syncObj. LoadMailboxData sets it
        /// to true at the end of every call, whether or not the load succeeded.
        /// </summary>
        private static bool initialized = false;
        /// <summary>
        /// Result of the last LoadMailboxData. FlushData refuses to write when this is false and
        /// the driver bridge is also not initialized.
        /// </summary>
        private static bool isLoadedSuccess = false;
        /// <summary>
        /// When true, this is passed to Extract during Load and makes FlushData return false
        /// without writing. InitReadonlyMailBox sets it, so it must run before the first
        /// GetInstance to affect the initial load.
        /// </summary>
        private static bool isReadonlyMailBox = false;
        /// <summary>
        /// Guards creation and clearing of the static singleton field only. The mailbox data itself
        /// is guarded by _syncObj.
        /// </summary>
        private static object _syncRoot = new Object();
        /// <summary>
        /// The format reported by storage when the data was last extracted. It stays Unknown when
        /// no storage could be created or the load failed on a fresh instance.
        /// </summary>
        private MailboxType _loadedFormat = MailboxType.Unknown;
        /// <summary>
        /// The single lock for the mailbox object, the update counter, the flush target settings
        /// and the thread start check. Monitor locks are reentrant, so Load can take it again while
        /// LoadMailboxData already holds it.
        /// </summary>
        private object _syncObj = new Object();
        /// <summary>
        /// Counts successful changes since the last write. Any value above zero means dirty.
        /// FlushData callers reset it to 0, and every increment happens inside
        /// OnMailboxDataUpdated.
        /// </summary>
        private volatile int _updateCounter = 0;

        /// <summary>
        /// The one background flush thread. Load starts it when this is null, and the thread clears
        /// it on exit, so a later Load can start a new one.
        /// </summary>
        private Thread _threadFlush = null;
        /// <summary>
        /// Signalling this wakes the flush thread before its interval elapses. Dispose uses it to
        /// make the thread notice _stopSaveProc at once.
        /// </summary>
        private AutoResetEvent saveEventWait = new AutoResetEvent(false);
        /// <summary>
        /// Set by the flush thread as it exits after a stop request, so Dispose can wait for the
        /// final flush.
        /// </summary>
        private AutoResetEvent exitEventWait = new AutoResetEvent(false);
        /// <summary>
        /// Loop condition of the flush thread. Once true, the thread finishes its current pass,
        /// does one final flush and exits.
        /// </summary>
        private volatile bool _stopSaveProc = false;

        /// <summary>
        /// Copied from the shouldFlushPeriod argument of LoadMailboxData. When false, the thread
        /// neither flushes periodically nor flushes at exit, and data reaches storage only through
        /// Save or the Export methods.
        /// </summary>
        private bool _shouldFlushPeriod = false;
        /// <summary>
        /// Destination used by Save, ResetData and the background flush. LoadMailboxData sets it to
        /// flash storage or to the local file it loaded from.
        /// </summary>
        private IStorageDestination _flushTargetStorage = null;
        /// <summary>
        /// Paired with _flushTargetStorage: ProtoBuffer for flash, Json for a local file.
        /// </summary>
        private MailboxType _flushTargetFormatType = MailboxType.ProtoBuffer;

        public static readonly string Local_Flush_Mailbox_FileName = "mailbox.data";
        /// <summary>
        /// Built from the root of the drive that holds the system directory. For a system directory
        /// of C:\Windows\system32 the root is C:\, so the file lands under C:\temp in a fixed
        /// folder chain ending in mailbox\mailbox.data.
        /// </summary>
        public static readonly string Local_Flush_Mailbox_File_FullPath =
            System.IO.Path.Combine(System.IO.Path.GetPathRoot(System.Environment.SystemDirectory + "/"), @"temp\Torritix\SARemediation\mailbox\" + Local_Flush_Mailbox_FileName);

        /// <summary>
        /// Upper bound Dispose waits for the flush thread to signal exitEventWait. After it
        /// elapses, Dispose continues even if the thread is still writing.
        /// </summary>
        private const int wait_thread_timeout_ms = 1000;

        /// <summary>
        /// Indicates whether the instance of mailbox has been initialized
        /// </summary>
        public bool Initialized
        {
            // Reports the static flag under the instance lock. It is true after any
            // LoadMailboxData call, including one that failed and fell back to empty data.
            get { lock(_syncObj) { return initialized; } }
        }

        /// <summary>
        /// Static, so ValidateMailbox runs at most once per process even if Dispose and GetInstance
        /// create a new instance and thread.
        /// </summary>
        private static bool _validated = false;
        private static string _lastError = "";

        /// <summary>
        /// Gets the latest error message.
        /// </summary>
        /// <returns>The latest error message</returns>
        public static string GetLastError()
        {
            return _lastError;
        }

        public enum InstanceCreateOption
        {
            Create,
            BlockUtilInit,
            ReturnCurrent
        }

        /// <summary>
        /// In-memory list of wired configurations passed to AddWiredNetwork. It is never written to
        /// storage, and its count gates further AddWiredNetwork calls until
        /// CleanCachedWiredIPColloection empties it.
        /// </summary>
        private List<IPV4Configuration> _WiredIPCollection = new List<IPV4Configuration>();

        /// <summary>
        /// Private, so the only way to get an instance is GetInstance, which also performs the
        /// initial load.
        /// </summary>
        private MainMailBox() { 
        }

        /// <summary>
        /// Gets the singleton instance of MainMailBox.
        /// </summary>
        /// <returns>The singleton instance, always returns a non-null object</returns>
        public static MainMailBox GetInstance()
        {
            // This is double-checked locking on the volatile field, so after the first call no
            // lock is taken. The field is set only after Init, so a concurrent caller never sees
            // an instance before its first load has been attempted.
            if (_mainmailbox == null)
            {
                lock (_syncRoot)
                {
                    if (_mainmailbox == null)
                    {
                        // Logs the driver bridge state at creation because FlushData later refuses
                        // to write when the bridge is not initialized and the load failed.
                        LogWrapper.Logger.Info(string.Format("DiagDriverBridge initialized={0}.", DiagDriverBridge.Instance.Initialized));

                        MainMailBox mainmailbox = new MainMailBox();
                        // Init runs before the instance is published, so the data is already
                        // loaded (or replaced by empty data) when other threads see it.
                        mainmailbox.Init();
                        _mainmailbox = mainmailbox;

                    }
                }
            }
            return _mainmailbox;
        }

        /// <summary>
        /// Chooses the source for the first load. When the debug switch selects the local file
        /// system, the fixed local path is used; otherwise null selects flash storage. It loads
        /// with resetOnFailLoad and forceReset false and periodic flushing on. Any exception is
        /// logged and swallowed, so GetInstance still returns an object.
        /// </summary>
        private void Init()
        { 
            bool shouldUseLocalFileMailbox = ExcalDebugSwitcher.ShouldUseLocalFileSysForMailbox(false);
            string localMailboxFile = string.Empty;
            if (shouldUseLocalFileMailbox)
            {
                localMailboxFile = Local_Flush_Mailbox_File_FullPath;
            }
            else
            {
                localMailboxFile = null;
            }

            try
            {
                // resetOnFailLoad is false here, so a failed first load leaves an empty in-memory
                // MailboxData and does not reset the stored data.
                LoadMailboxData(false, localMailboxFile, false, true);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Fatal("LoadMailboxData exception in MainMailBox GetInstance: " + e.ToString());
            }
        }

        /// <summary>
        /// Only changes a static flag read by Load and FlushData. It does not reload an existing
        /// instance, so calling it after GetInstance affects only later loads and flushes.
        /// </summary>
        public static void InitReadonlyMailBox( bool isReadonly = true )
        {
            isReadonlyMailBox = isReadonly;
        }

        /// <summary>
        /// Tears down in this order: unpublish the singleton, request the flush thread to stop,
        /// wake it and wait up to wait_thread_timeout_ms, then clean up the driver bridge. The
        /// instance stays usable by holders of the reference, but no thread flushes it any more.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                _mainmailbox = null;
            }

            bool skipCloseContext = false;
            lock (_syncObj)
            {
                // With no flush thread running there is nothing to wake or wait for. Waiting would
                // just burn the full timeout because nobody would set exitEventWait.
                if (_threadFlush == null)
                {
                    skipCloseContext = true;
                }
                _stopSaveProc = true;
            }

            if (!skipCloseContext)
            {
                // Waking the thread makes its WaitOne return at once. It then finishes that pass,
                // including a possible flush, sees _stopSaveProc, does one more flush and sets
                // exitEventWait.
                saveEventWait.Set();
                exitEventWait.WaitOne(wait_thread_timeout_ms);
            }

            DiagDriverBridge.Instance.Cleanup();
            LogWrapper.Logger.Info("Leave MainMailBox Dispose()");
        }
        /// <summary>
        /// Points later flushes at a local file. The destination object is only configured here;
        /// nothing is written until a flush runs.
        /// </summary>
        private void SetFlushToFile(string fileFullPath)
        {
            LocalFileStorageDestination dest = new LocalFileStorageDestination();
            dest.FullFilePath = fileFullPath;
            _flushTargetStorage = dest;
            LogWrapper.Logger.Info("Leave MainMailBox SetFlushToFile() fileFullPath:" + fileFullPath);
        }
        /// <summary>
        /// Points later flushes at flash storage through a new FlashStorageDestination.
        /// </summary>
        private void SetFlushToNVRAM()
        {
            FlashStorageDestination dest = new FlashStorageDestination();
            _flushTargetStorage = dest;

            LogWrapper.Logger.Info("Leave MainMailBox SetFlushToNVRAM()");
        }

        /// <summary>
        /// Sets the serialization format used by Save, the periodic flush and the flush on change.
        /// </summary>
        private void SetFlushTargetFormatType(MailboxType type)
        {
            _flushTargetFormatType = type;

            LogWrapper.Logger.Info("Leave MainMailBox SetFlushTargetFormatType() type:" + type);
        }

        /// <summary>
        /// Loads under _syncObj and first configures the flush target to match the source: flash
        /// with ProtoBuffer when localMailboxFile is null or blank, otherwise that file with Json.
        /// On failure it either resets the data, with forceReset passed through, or installs empty
        /// data. It records success in isLoadedSuccess and returns it. Exceptions from loading are
        /// logged and swallowed.
        /// </summary>
        public bool LoadMailboxData(bool resetOnFailLoad, string localMailboxFile = null, bool forceReset = false, bool shouldFlushPeriod = false)
        {
            bool isSuccess = false;
            LogWrapper.Logger.Info("MainMailBox.localMailboxFile localfile:" + localMailboxFile + ", forceReset:" + forceReset + ", flushPeriod:" + shouldFlushPeriod);

            lock (_syncObj)
            {
                _shouldFlushPeriod = shouldFlushPeriod;

                try
                {
                    // Whitespace counts as no file, so "  " selects flash storage just like null.
                    bool isMailboxInLocalFile = !string.IsNullOrWhiteSpace(localMailboxFile);
                    if (!isMailboxInLocalFile)
                    {
                        SetFlushToNVRAM();

                        SetFlushTargetFormatType(MailboxType.ProtoBuffer);

                        isSuccess = LoadFromNVRAM();
                    }
                    else
                    {
                        FileInfo fi = new FileInfo(localMailboxFile);
                        // Creates the parent folder, which does nothing if it already exists, so
                        // the first later flush to this file has a folder to write into.
                        Directory.CreateDirectory(fi.DirectoryName);

                        SetFlushToFile(localMailboxFile);
                        SetFlushTargetFormatType(MailboxType.Json);

                        isSuccess = LoadFromFile(localMailboxFile);
                    }
                }
                catch (InvalidSecureNoException ise)
                {
                    LogWrapper.Logger.Fatal("Load data failed : InvalidSecureNoException  " + ise.Message);
                }
                catch (System.Exception e)
                {
                    LogWrapper.Logger.Fatal("Load data failed with unknown exception: " + e.Message);
                }

                if (!isSuccess)
                {
                    // Resetting clears the in-memory data and resets the storage at the flush
                    // target that was just configured.
                    if (resetOnFailLoad)
                    {
                        Results ret = this.ResetData(forceReset);
                        LogWrapper.Logger.FatalIf(ret == Results.Success, "MainMailBox.LoadMailboxData Try ResetData failed! result: " + ret);
                    }
                    else
                    {

                        // This replaces the data unconditionally, so a failed reload discards data
                        // that a previous successful load had installed, even though Load itself
                        // kept it.
                        _mailbox = new MailboxData();
                        LogWrapper.Logger.Error("MainMailBox.LoadMailboxData load failed, created empty MailboxData");
                    }
                }

                // Both flags are written together under the lock, so Initialized and FlushData see
                // a consistent pair.
                initialized = true;
                isLoadedSuccess = isSuccess;

            }
            LogWrapper.Logger.Info("MainMailBox Load mailbox data succeeded? " + isSuccess);
            return isSuccess;
        }

        /// <summary>
        /// Creates its own flash destination for reading. The flush target was set separately by
        /// LoadMailboxData.
        /// </summary>
        private bool LoadFromNVRAM()
        {
            IStorageDestination dest = new FlashStorageDestination();
            bool hasLoaded = Load(dest);

            LogWrapper.Logger.Info("Leave MainMailBox LoadFromNVRAM() hadLoaded:" + hasLoaded);
            return hasLoaded;
        }

        /// <summary>
        /// Reads from the given file. A missing or unreadable file shows up as a false return, not
        /// an exception, unless storage throws InvalidSecureNoException.
        /// </summary>
        private bool LoadFromFile(string fileFullPath)
        {
            LocalFileStorageDestination dest = new LocalFileStorageDestination();
            dest.FullFilePath = fileFullPath;
            bool hasLoaded = Load(dest);

            LogWrapper.Logger.Info("Leave MainMailBox LoadFromFile() hadLoaded:" + hasLoaded + ", fileFullPath:" + fileFullPath);
            return hasLoaded;
        }

        /// <summary>
        /// Extracts data from the destination and then, in a finally block that runs on every path,
        /// installs it. Failed or empty extraction becomes an empty MailboxData. Installation
        /// happens only when the load succeeded or no data exists yet, so a failed reload keeps the
        /// previous object here. The flush thread is started on first install.
        /// InvalidSecureNoException is rethrown after this; any other exception only yields false.
        /// </summary>
        private bool Load(IStorageDestination dest)
        {
            bool hasLoaded = false;
            IMailBox mailbox = null;
            MailboxType fileType = MailboxType.Unknown;

            Storage storage = MailboxProvider.CreateMailboxStorage(dest);

            try
            {
                if (storage != null)
                {
                    // The read-only flag is passed through to storage, which decides what
                    // read-only means during extraction.
                    mailbox = storage.Extract(out fileType, isReadonlyMailBox);
                }
                else
                {
                    mailbox = null;
                }
            }
            catch (InvalidSecureNoException se)
            {
                LogWrapper.Logger.Error("Load data failed: InvalidSecureNoException " + se.Message);
                // The finally block still runs before the exception leaves, so _mailbox and the
                // flush thread are set up even on this path.
                throw;
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("Unknow exception: " + e.Message);
            }
            finally
            {
                if (mailbox == null)
                {
                    mailbox = new MailboxData();
                    hasLoaded = false;
                }
                else
                {
                    hasLoaded = true;
                }


                lock (_syncObj)
                {
                    // On a fresh instance _mailbox is null, so even a failed load installs the
                    // empty MailboxData. That keeps the forwarding methods from dereferencing
                    // null.
                    if (hasLoaded || _mailbox == null)
                    {
                        _mailbox = mailbox;
                        _loadedFormat = fileType;

                        // The thread starts even after a failed load, so changes made later to the
                        // empty data still get flushed periodically.
                        if (_threadFlush == null)
                        {
                            _threadFlush = new Thread(_flushDataTaskProc);
                            _threadFlush.Start();
                        }
                    }
                }

            }
            LogWrapper.Logger.Debug("Leave MainMailBox Load() hasSucceeded:" + hasLoaded
                + ", dest:" + dest + ", mailbox:" + mailbox);

            return hasLoaded;
        }

        /// <summary>
        /// Uses the flush target and format chosen by the last LoadMailboxData. With
        /// shouldSaveAtOnce false, it only marks the data dirty for the background thread.
        /// </summary>
        public bool Save(bool shouldSaveAtOnce, bool onlyIfUpdated)
        {
            return Save(shouldSaveAtOnce, onlyIfUpdated, _flushTargetStorage, _flushTargetFormatType);
        }

        /// <summary>
        /// Always writes at once and ignores the update counter, because onlyIfUpdated is false. A
        /// successful call still resets the counter, so a pending periodic flush to the normal
        /// target is skipped until the next change.
        /// </summary>
        public bool Export2LocalFile(string fileFullPath, MailboxType type = MailboxType.ProtoBuffer, bool excludePrivateFields = false)
        {
            LocalFileStorageDestination dest = new LocalFileStorageDestination();
            dest.FullFilePath = fileFullPath;
            return Save(true, false, dest, type, excludePrivateFields);
        }

        /// <summary>
        /// Writes to flash at once regardless of the flush target chosen at load time, and clears
        /// the update counter the same way as Export2LocalFile.
        /// </summary>
        public bool Export2NVRAM(MailboxType type = MailboxType.ProtoBuffer)
        {
            FlashStorageDestination dest = new FlashStorageDestination();
            return Save(true, false, dest, type);
        }

        /// <summary>
        /// The counter test is repeated inside the lock so a flush that finished in between is not
        /// repeated. With onlyIfUpdated true and a counter of 0, nothing is written and the method
        /// returns true. With shouldSaveAtOnce true, the data is written to dest and the counter is
        /// reset even when the write fails. Otherwise it only calls OnMailboxDataUpdated and leaves
        /// the write to the thread.
        /// </summary>
        private bool Save(bool shouldSaveAtOnce, bool onlyIfUpdated, IStorageDestination dest, MailboxType type = MailboxType.ProtoBuffer, bool excludePrivateFields = false)
        {
            LogWrapper.Logger.Debug("MainMailBox Save4() enter " +
                " dest:" + dest + ", atOnce:" + shouldSaveAtOnce + ", type:" + type + ", onlyIfUpdated:" + onlyIfUpdated + ", updateCounter:" + _updateCounter);
            bool hasSucceeded = true;
            if (!onlyIfUpdated || _updateCounter > 0)
            {
                lock (_syncObj)
                {
                    if (!onlyIfUpdated || _updateCounter > 0)
                    {
                        if (shouldSaveAtOnce)
                        {
                            // A null dest only matters for an immediate save. Deferred saves use
                            // whatever target the thread uses.
                            if (dest == null)
                            {
                                LogWrapper.Logger.Fatal("Since shouldSaveAtOnce is true, dest can't be null in MainMailBox.Save()!!!");
                                hasSucceeded = false;
                            }
                            else
                            {
                                hasSucceeded = FlushData(dest, type, excludePrivateFields);
                                LogWrapper.Logger.Info("MainMailbox.Save FlushData ret:" + hasSucceeded);
                                _updateCounter = 0;
                            }
                        }
                        else
                        {
                            // Raising the counter here means a deferred Save with onlyIfUpdated
                            // false makes the next periodic pass write even when nothing changed.
                            OnMailboxDataUpdated();
                            hasSucceeded = true;
                            LogWrapper.Logger.Info("MainMailbox.Save will be updated on next periodic flush");
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Info("MainMailbox.Save Ignored since no change");
                    }
                }
            }
            else
            {
                LogWrapper.Logger.Info("MainMailbox.Save Ignored since no change");
            }

            LogWrapper.Logger.Debug("Leave MainMailBox Save4() hasSucceeded:" + hasSucceeded + ", dest:" + dest 
                + ", atOnce:" + shouldSaveAtOnce + ", type:" + type);
            return hasSucceeded;
        }
        /// <summary>
        /// Snapshot of the counter under the lock. A concurrent flush may clear it right after this
        /// returns.
        /// </summary>
        public bool IsDirty()
        {
            int updateCounter = 0;
            lock (_syncObj)
            {
                updateCounter = _updateCounter;
            }
            return (updateCounter > 0);

        }
        /// <summary>
        /// Writes _mailbox to dest in the given format. It refuses in read-only mode, and also when
        /// both the driver bridge is uninitialized and the last load failed. While storage reports
        /// Overflow it removes one Wi-Fi entry (or one user once Wi-Fi is empty) from the live data
        /// and retries. Example: Overflow with 2 Wi-Fi entries drops the last one and retries; if
        /// both go and users run out too, shrinking fails, the loop breaks and false is returned.
        /// Exceptions are rethrown to the caller.
        /// </summary>
        private bool FlushData(IStorageDestination dest, MailboxType type = MailboxType.ProtoBuffer, bool excludePrivateFields = false)
        {
            LogWrapper.Logger.Info("Enter FlushData");

            if (isReadonlyMailBox)
            {
                LogWrapper.Logger.Info("Leave FlushData. This mainbox is readonly.");
                return false;
            }

            if (!DiagDriverBridge.Instance.Initialized && !isLoadedSuccess)
            {
                //We will not Flush MailBox File if  driver is not Initialized and load file not success, we coul dnot make sure this file will be correct
                LogWrapper.Logger.Info("Leave FlushData. DiagDriverBridge.Instance.Initialized=false, MainMailBox LoadMailboxData successful=false, ret=false.");
                return false;
            }
            LogWrapper.Logger.Info(string.Format("DiagDriverBridge initialized={0}, MainMailBox LoadMailboxData successful={1}",
                DiagDriverBridge.Instance.Initialized, isLoadedSuccess));

            bool hasSucceeded = false;
            Results ret = Results.Unknown;

            Storage storage = MailboxProvider.CreateMailboxStorage(dest);
            // No storage for this destination means nothing is written and false is returned
            // without an exception.
            if (storage == null) { hasSucceeded = false; }
            else
            {
                try
                {
                    do
                    {
                        ret = storage.Save(_mailbox, type, excludePrivateFields);

                        bool shouldShrink = (Results.Overflow == ret);
                        if (shouldShrink)
                        {
                            // Shrinking changes the in-memory mailbox itself, so entries removed
                            // to fit are gone from later reads as well as from storage.
                            bool shrinkSuccess = shrinkMailboxData(_mailbox);
                            if (!shrinkSuccess)
                            {
                                break;
                            }
                        }
                        LogWrapper.Logger.Debug("FlushData storage.Save ret:" + ret + ", data:" + _mailbox);
                    }
                    while (Results.Overflow == ret);

                    LogWrapper.Logger.ErrorIf((ret == Results.Success), "FlushData storage.Save failed. ret=" + ret);
                }
                catch (InvalidSecureNoException ise)
                {
                    LogWrapper.Logger.Error("FlushData storage.Save failed with InvalidSecureNoException: " + ise.Message);
                    throw;
                }
                catch (System.Exception e)
                {
                    LogWrapper.Logger.Error("FlushData storage.Save failed with Exception: " + e.Message);
                    throw;
                }
                finally
                {
                    // Success is defined only by the last Save result. Any other Results value, or
                    // an exception, counts as failure.
                    hasSucceeded = (ret == Results.Success);
                }

            }
            LogWrapper.Logger.Info("Leave FlushData. ret=" + hasSucceeded);
            return hasSucceeded;
        }

        /// <summary>
        /// Replaces the in-memory data with an empty MailboxData under the lock, then resets the
        /// storage at the current flush target outside it. The update counter is left as it is.
        /// </summary>
        public Results ResetData(bool forceReset = false)
        {
            LogWrapper.Logger.Debug("ResetData forceReset:" + forceReset);

            lock (_syncObj)
            {
                _mailbox = new MailboxData();
            }
            Results ret = ResetData(_flushTargetStorage, forceReset);
            LogWrapper.Logger.Info("ResetData forceReset:" + forceReset + ", result:" + ret);
            return ret;
        }
        /// <summary>
        /// Static and instance-free: it resets only the file at fileFullPath and does not touch any
        /// loaded in-memory data.
        /// </summary>
        public static Results ResetDataLocalFile(string fileFullPath)
        {
            return ResetData(new LocalFileStorageDestination() { FullFilePath = fileFullPath });
        }
        /// <summary>
        /// Static reset of flash storage. A loaded instance keeps its in-memory data and may write
        /// it back on its next flush.
        /// </summary>
        public static Results ResetDataNVRAM(bool forceReset = false)
        {
            return ResetData(new FlashStorageDestination(), forceReset);
        }
        /// <summary>
        /// Returns BadParameter when no storage can be created for dest; otherwise returns whatever
        /// the storage reset reports.
        /// </summary>
        private static Results ResetData(IStorageDestination dest, bool forceReset = false)
        {
            Results result;

            Storage storage = MailboxProvider.CreateMailboxStorage(dest);
            if (storage == null)
            {
                result = Results.BadParameter;
            }
            else
            {
                result = storage.Reset(forceReset);
            }

            LogWrapper.Logger.Info("Leave MainMailBox ResetData2() hasSucceeded:" + result + ", ret:" + dest + ", reset:" + forceReset);
            return result;
        }

        /// <summary>
        /// Body of the flush thread. Each pass waits for the interval or a signal, runs
        /// ValidateMailbox once per process and then, if periodic flushing is on, flushes unless
        /// audio is playing or the process is not in user mode. After a stop request it flushes
        /// once more. An exception ends the thread and is logged at debug level only. The finally
        /// block signals Dispose when stopping and always clears _threadFlush so a later Load can
        /// start a new thread.
        /// </summary>
        private void _flushDataTaskProc()
        {
            try
            {
                LogWrapper.Logger.Debug("MainMailBox Enter flushData TaskProc");

                while (!_stopSaveProc)
                {
                    // Returns early when signalled, so a Dispose wake-up still runs the rest of
                    // this pass before the loop condition is checked again.
                    saveEventWait.WaitOne(Constants.MAILBOX_FLUSH_INTERVAL_MS);

                    if (!_validated)
                    {
                        ValidateMailbox();
                        _validated = true;
                    }

                    if (_shouldFlushPeriod)
                    {
                        bool isPlaying = false;
                        bool shouldFlush = true;
                        // If audio detection itself fails, shouldFlush stays true and the flush
                        // proceeds. Only a successful detection of playing audio postpones it to a
                        // later pass.
                        if (NativeWrapper.CommonNativeAPI.IsAudioPlaying(ref isPlaying))
                        {
                            shouldFlush = !isPlaying;
                            LogWrapper.Logger.Info("Detect audio result: " + isPlaying);
                        }
                        else
                        {

                            LogWrapper.Logger.Error("Failed to detect audio playing.");
                        }

                        if (shouldFlush && Utils.IsInUserMode())
                        {
                            flushTargetData();
                        }
                    }

                }

                LogWrapper.Logger.Info("Exit Thread log _shouldFlushPeriod: " + _shouldFlushPeriod);

                // Final flush on exit. It writes only if changes are still pending, because
                // flushTargetData checks the counter.
                if (_shouldFlushPeriod && Utils.IsInUserMode())
                {
                    flushTargetData();
                }


                LogWrapper.Logger.Debug("MainMailBox Leave flushData TaskProc FlushPeriod:" + _shouldFlushPeriod);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Debug(string.Format("Error occurs while flushing data of mailbox. Error: {0}", e.Message));
            }
            finally
            {
                // exitEventWait is set only for a requested stop. A thread that ended through an
                // exception without a stop request does not signal it.
                if (_stopSaveProc)
                {
                    exitEventWait.Set();
                }

                _threadFlush = null;
            }
        }

        /// <summary>
        /// Reads the user list and drops local accounts whose stored credentials pass the
        /// credential check against a fixed marker string. It writes the list back through
        /// SetWindowsUsers only when at least one was dropped. A null or empty list returns at
        /// once.
        /// </summary>
        private void ValidateMailbox()
        {
            List<WindowsUserSettings> users = GetWindowsUsers();
            if (users == null || users.Count() == 0)
            {
                return;
            }

            List<WindowsUserSettings> listToSet = new List<WindowsUserSettings>();
            foreach (WindowsUserSettings user in users)
            {
                // Prevent 'RS3 Protect' local account from saved into mailbox.
                if (user.GetAcctType() == AccountType.Local)
                {
                    WinAcctLocal local = user.AccountInfo as WinAcctLocal;
                    if (Singleton<Authentication.AuthManager>.Instance.CheckUserCredential(local?.UserName, local?.CredHashCode, "_TBAL_{68EDDCF5-0AEB-4C28-A770-AF5302ECA3C9}"))
                    {
                        string username = Utils.ObfuscateMsg.ObfuscateUsername(local?.UserName);
                        LogWrapper.Logger.Warn(string.Format("User with RS3 pwd {0} is removed from mailbox.", username));
                        continue;
                    }
                }
                listToSet.Add(user);
            }

            // Comparing counts is enough here because listToSet is built only by skipping entries
            // of users.
            if (listToSet.Count() != users.Count())
            {
                SetWindowsUsers(listToSet);
            }

        }

        /// <summary>
        /// Flushes to the configured target when data exists and changes are pending. The counter
        /// is cleared before the write, so a failed write is not retried until another change
        /// raises it again. Exceptions from FlushData are logged and not rethrown, which keeps the
        /// flush thread alive.
        /// </summary>
        private void flushTargetData()
        {
            LogWrapper.Logger.FatalIf(_mailbox != null ,"_mailbox is null in MainMailBox.flushTargetData()!!!");

            lock (_syncObj)
            {
                LogWrapper.Logger.Info("flushTargetData: mailbox" + _mailbox + ", updateCounter=" + _updateCounter);

                if (_mailbox != null && _updateCounter > 0)
                {
                    _updateCounter = 0;
                    try
                    {
                        FlushData(_flushTargetStorage, _flushTargetFormatType);
                    }
                    catch (InvalidSecureNoException ise)
                    {
                        LogWrapper.Logger.Error("FlushData() failed with InvalidSecureNoException:" + ise);
                    }
                    catch (System.Exception e)
                    {
                        LogWrapper.Logger.Error("FlushData() failed with Exception:" + e);
                    }
                }
            }

        }

        /// <summary>
        /// Reads the dirty counter under the lock. The value is a count of successful changes, not
        /// of distinct fields.
        /// </summary>
        public int GetUpdateCounter()
        {
            int ret = 0;
            lock (_syncObj)
            {
                ret = _updateCounter;
            }
            return ret;
        }

        /// <summary>
        /// Reports the format found at the last successful extraction, or Unknown.
        /// </summary>
        public MailboxType GetLoadedFormat()
        {
            MailboxType ret = MailboxType.Unknown;
            lock (_syncObj)
            {
                ret = _loadedFormat;
            }
            return ret;
        }

        /// <summary>
        /// Treats the lists as equal when both have the same count and each new entry is found in
        /// the current list by Equals, ignoring order; both null or empty also count as equal.
        /// Otherwise it writes and marks the data updated. Example: current [A,B] and new [B,A]
        /// count as equal and nothing is written; current [A,B] and new [A,A] also pass this test.
        /// The comparison and the write use separate lock acquisitions.
        /// </summary>
        public Results SetWindowsUsers(List<WindowsUserSettings> users)
        {
            Results ret = Results.Failure;
            bool isEqua = true;
            List<WindowsUserSettings> currentUsers = GetWindowsUsers();

            if ((currentUsers != null && users != null && currentUsers.Count == users.Count))
            {
                foreach (WindowsUserSettings mail in users)
                {
                    if (!(currentUsers.Contains(mail)))
                    {
                        isEqua = false;
                        break;
                    }
                }
            }
            //Bothe new user list and old user list are empty
            else if ((currentUsers == null || currentUsers.Count() == 0) && (users == null || users.Count() == 0))
            {
                isEqua = true;

            }
            else
            {
                isEqua = false;
            }

            if (isEqua)
            {
                ret = Results.Success;
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetWindowsUsers(users);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            LogWrapper.Logger.Debug("MainMailBox Leave SetWindowsUsers ret:" + ret + ", isEqua:" + isEqua);
            return ret;
        }

        /// <summary>
        /// Returns the list object supplied by the wrapped mailbox. ValidateMailbox and
        /// SetWindowsUsers compare against it outside the lock.
        /// </summary>
        public List<WindowsUserSettings> GetWindowsUsers()
        {
            List<WindowsUserSettings> ret = null;
            lock (_syncObj)
            {
                ret = _mailbox.GetWindowsUsers();
            }
            return ret;
        }

        /// <summary>
        /// Same equality rule as SetWindowsUsers, applied to IPv4 configurations: equal counts plus
        /// containment of each new entry, or both null or empty.
        /// </summary>
        public Results SetIpv4Configurations(List<IPV4Configuration> settings)
        {
            Results ret = Results.Failure;
            bool isEqua = true;
            List<IPV4Configuration> currentSettings = GetIpv4Configurations();

            if (currentSettings != null && settings != null && currentSettings.Count() == settings.Count())
            {
                foreach (IPV4Configuration mail in settings)
                {
                    if (!(currentSettings.Contains(mail)))
                    {
                        isEqua = false;
                        break;
                    }
                }
            }
            else if ((currentSettings == null || currentSettings.Count() == 0) && (settings == null || settings.Count() == 0))
            {
                //BOth list are empty
                isEqua = true;
            }
            else
            {
                isEqua = false;
            }

            if (isEqua)
            {
                ret = Results.Success;
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetIpv4Configurations(settings);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            LogWrapper.Logger.Debug("MainMailBox Leave SetIpv4Configurations ret:" + ret + ", isEqua:" + isEqua);
            return ret;

        }

        /// <summary>
        /// Returns the wrapped mailbox's list as is. AddWiredNetwork builds a new list from it and
        /// passes that back through SetIpv4Configurations.
        /// </summary>
        public List<IPV4Configuration> GetIpv4Configurations()
        {
            List<IPV4Configuration> ret = null;
            lock (_syncObj)
            {
                ret = _mailbox.GetIpv4Configurations();
            }
            return ret;
        }

        public ProxyConfiguration GetWiredProxy()
        {
            return null;
        }

        public Results SetWiredProxy(ProxyConfiguration proxy)
        {
            return Results.Failure;
        }

        /// <summary>
        /// Same equality rule as SetWindowsUsers, applied to Wi-Fi profiles. The first new SSID
        /// missing from the current list is logged before the data is rewritten.
        /// </summary>
        public Results SetWifiNetworks(List<WifiNetwork> settings)
        {
            Results ret = Results.Failure;
            bool isEqua = true;
            List<WifiNetwork> currentSettings = GetWifiNetworks();

            if (currentSettings != null && settings != null && currentSettings.Count == settings.Count)
            {
                foreach (WifiNetwork mail in settings)
                {
                    if (!currentSettings.Contains(mail))
                    {
                        LogWrapper.Logger.Info("Current mailbox does not contain wireless network profile '" + (mail.SSID ?? string.Empty) + "'.");
                        isEqua = false;
                        break;
                    }
                }
            }
            else if ((settings == null || settings.Count() == 0) && (currentSettings == null || currentSettings.Count() == 0))
            {
                LogWrapper.Logger.Info("Both current wireless network profiles in mailbox and new profiles to add are empty or null.");
                isEqua = true;

            }
            else
            {
                isEqua = false;
            }

            if (isEqua)
            {
                ret = Results.Success;
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetWifiNetworks(settings);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            LogWrapper.Logger.Debug("MainMailBox Leave SetWifiNetworks ret:" + ret + ", isEqua:" + isEqua);
            return ret;
        }

        /// <summary>
        /// Public entry point that reads the current profiles and merges the new ones through the
        /// private overload. Any exception, from the read or the merge, becomes Results.Failure.
        /// </summary>
        public Results AddWifiNetworkList(List<WifiNetwork> settings, bool overwriteAutoConnectSetting = true)
        {
            try
            {
                //Retrieve mailbox wifi profile list
                List<WifiNetwork> currentSettings = GetWifiNetworks();

                //Update mailbox wifi profile list
                return AddWifiNetworkList(settings, currentSettings, overwriteAutoConnectSetting);
            }
            catch (Exception e)
            {
                LogWrapper.Logger.Error("MainMialBox.AddWifiNetworkList" + e.ToString());
                return Results.Failure;
            }
        }

        /// <summary>
        /// Merges new Wi-Fi profiles with the stored ones and writes the result once. New profiles
        /// always come first and are capped at MaxCountWifiSettings. Stored profiles whose SSID is
        /// not among the new ones fill any remaining room. For matching SSIDs (ordinal,
        /// case-sensitive) the AutoConnect flag is resolved by UpdateAutoConnectSetting, which may
        /// modify the caller's objects. A filtered list that ends up empty returns Success without
        /// writing or marking anything updated.
        /// </summary>
        private Results AddWifiNetworkList(List<WifiNetwork> settings, List<WifiNetwork> currentSettings, bool overwriteAutoConnectSetting)
        {
            Results ret = Results.Failure;
            
            // This only drops null entries and entries with a blank SSID.
            // Duplicate SSIDs in the input are not merged here.
            List<WifiNetwork> filteredNewWifiProfileList = settings == null ? null : settings.Where(s => s != null && !string.IsNullOrWhiteSpace(s.SSID)).ToList();
            if (filteredNewWifiProfileList == null || filteredNewWifiProfileList.Count <= 0)
            {
                //If the new profile list is empty, mailbox settings will be kept no change
                if (currentSettings != null && currentSettings.Count() > 0)
                {
                    LogWrapper.Logger.Info("[Main Mailbox]There are no new wireless network profiles to add and current settings will be kept.");
                    ret = Results.Success;
                }
                else
                {
                    LogWrapper.Logger.Info("[Main Mailbox]There are no new wireless network profiles or existing profiles in mailbox.");
                    ret = Results.Success;
                }
                return ret;
            }

            List<WifiNetwork> reservedWifiProfiles = new List<WifiNetwork>();

            // At or above the cap no stored profile survives. Only the first MaxCountWifiSettings
            // new entries are kept, in input order, and a stored profile only contributes its
            // AutoConnect value to a matching new one.
            if (filteredNewWifiProfileList.Count() >= Constants.MaxCountWifiSettings)
            {
                LogWrapper.Logger.Info(string.Format("[Main Mailbox]The count of new profiles '{0}' is greater than or equal to maximum permitted number '{1}'. As a result all the old wireless network profiles in mailbox will be replaced by new ones.",
                    filteredNewWifiProfileList.Count(), Constants.MaxCountWifiSettings));
                // GetRange is safe because this branch only runs when the filtered count is at
                // least the cap.
                reservedWifiProfiles = filteredNewWifiProfileList.GetRange(0, Constants.MaxCountWifiSettings);

                if (currentSettings?.Count > 0)
                {
                    foreach (WifiNetwork wifiMail in currentSettings)
                    {
                        WifiNetwork wifiNew = reservedWifiProfiles.FirstOrDefault(p => string.Equals(p.SSID, wifiMail?.SSID, StringComparison.Ordinal));

                        //For the case of there are existing wireless network profile in mailbox and its SSID is in new profile list to add.
                        //Then the auto connect setting of the existing wireless network profile will be handled. 
                        if (wifiNew != null)
                        {
                            UpdateAutoConnectSetting(wifiNew, wifiMail.AutoConnect, overwriteAutoConnectSetting);
                        }
                    }
                }
               
            }
            else
            {
                // Below the cap, all new profiles are kept first. Example with a cap of 3: new
                // [A,B] and stored [B,C,D] give [A,B,C]; D is dropped at the cap and B's
                // AutoConnect is resolved against the stored B.
                reservedWifiProfiles.AddRange(filteredNewWifiProfileList);
                LogWrapper.Logger.Info(string.Format("[Main Mailbox]The count of new profiles is less than '{0}', all the new profiles will be saved into mailbox.",
                    Constants.MaxCountWifiSettings));


                //For the case of there are existing wireless network profile in mailbox and its SSID is not in new profile list to add.
                //Then existing network profiles in mailbox will be added too.
                if (currentSettings?.Count > 0)
                {
                    foreach (WifiNetwork wifiMail in currentSettings)
                    {
                        WifiNetwork wifiNew = reservedWifiProfiles.FirstOrDefault(p => string.Equals(p.SSID, wifiMail?.SSID, StringComparison.Ordinal));
                        if (wifiNew == null)
                        {
                            // Stops appending stored profiles once the cap is reached; later
                            // stored entries are simply left out.
                            if (reservedWifiProfiles.Count >= Constants.MaxCountWifiSettings)
                            {
                                LogWrapper.Logger.Warn(String.Format("[Main Mailbox] WiFi profiles have reached the maximum permitted number {0}!!!!", Constants.MaxCountWifiSettings));
                                break;
                            }

                            reservedWifiProfiles.Add(wifiMail);
                            LogWrapper.Logger.Debug(string.Format("[Main Mailbox]Existing wireless network profile in mailbox: {0} is added to new list to get it reserved in mailbox.",
                            wifiMail?.SSID ?? string.Empty));
                        }
                        else
                        {
                            //For the case of there are existing wireless network profile in mailbox and its SSID is in new profile list to add.
                            //Then the auto connect setting of the existing wireless network profile will be handled. 
                            UpdateAutoConnectSetting(wifiNew, wifiMail.AutoConnect, overwriteAutoConnectSetting);
                        }
                    }
                }
            }

            lock (_syncObj)
            {
                ret = _mailbox.SetWifiNetworks(reservedWifiProfiles);
                if (ret == Results.Success)
                {
                    OnMailboxDataUpdated();
                }
            }
            return ret;
        }

        /// <summary>
        /// With overwriteAutoConnectSetting false, the stored flag is copied onto the new profile,
        /// so the stored choice wins. With it true, the new profile keeps its own flag, and the
        /// only difference between the two outcomes is which message is logged.
        /// </summary>
        private void UpdateAutoConnectSetting(WifiNetwork newAP, bool autoConnectValueInMailbox, bool overwriteAutoConnectSetting)
        {
            if (newAP == null)
            {
                return;
            }

            if (!overwriteAutoConnectSetting)
            {
                LogWrapper.Logger.Debug("[Main Mailbox]The previous value of auto connection flag in mailbox is kept for AP "
                    + Utils.ObfuscateMsg.ObfuscateAPname(newAP.SSID) + " regardless of new value.");
                newAP.AutoConnect = autoConnectValueInMailbox;
            }
            else
            {
                if (newAP.AutoConnect != autoConnectValueInMailbox)
                {
                    LogWrapper.Logger.Debug(string.Format(
                        "[Main Mailbox]The value of auto connection have been changed to {0} for AP {1}", newAP.AutoConnect,
                        Utils.ObfuscateMsg.ObfuscateAPname(newAP.SSID)));
                }
                else
                {
                    LogWrapper.Logger.Debug("[Main Mailbox]There is no change on the value of auto connection for AP " + 
                        Utils.ObfuscateMsg.ObfuscateAPname(newAP.SSID));
                }
            }
        }

        /// <summary>
        /// Returns the wrapped mailbox's list directly. AddWifiNetwork edits entries of this list
        /// in place before writing it back.
        /// </summary>
        public List<WifiNetwork> GetWifiNetworks()
        {
            List<WifiNetwork> ret = null;
            lock (_syncObj)
            {
                ret = _mailbox.GetWifiNetworks();
            }
            return ret;
        }

        private bool IsSameProxyServerList(List<ProxyConfiguration> lstA, List<ProxyConfiguration> lstB)
        {
            if (lstA == null && lstB == null)
                return true;
            if (lstA == null && lstB != null)
                return false;
            if (lstA != null && lstB == null)
                return false;

            if (lstA != null && lstB != null)
            {
                if (lstA.Any(e => (!lstB.Contains(e))) || lstB.Any(e => (!lstA.Contains(e))))
                    return false;
                else
                    return true;
            }
            return false;
        }

        /// <summary>
        /// settings.Equals is called on the argument, so a null settings throws
        /// NullReferenceException before anything is compared or written.
        /// </summary>
        public Results SetChatSettings( ChatSettings settings )
        {
            Results ret = Results.Failure;
            ChatSettings currentSettings = GetChatSettings();
            if (settings.Equals(currentSettings))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetChatSettings equal");
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetChatSettings(settings);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetChatSettings update ret:" + ret);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        /// <summary>
        /// Plain locked read of the wrapped mailbox value.
        /// </summary>
        public ChatSettings GetChatSettings()
        {
            ChatSettings ret = null;
            lock (_syncObj)
            {
                ret = _mailbox.GetChatSettings();
            }
            return ret;
        }

        /// <summary>
        /// A null argument returns BadParameter without touching the data. Otherwise the value is
        /// written only when Equals reports a difference from the stored one.
        /// </summary>
        public Results SetWinVersion(WindowsVersionInfo winVer)
        {
            Results ret = Results.Failure;
            if (winVer == null)
            {
                LogWrapper.Logger.Fatal("SetWinVersion winVer shouldn't be null!");
                ret = Results.BadParameter;
            }
            else if (winVer.Equals(GetWinVersion()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetWinVersion is equal " + winVer);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetWinVersion(winVer);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetWinVersion update ret:" + ret + ", WinVersion:" + winVer);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public WindowsVersionInfo GetWinVersion()
        {
            WindowsVersionInfo winVer = null;
            lock (_syncObj)
            {
                winVer = _mailbox.GetWinVersion();
            }
            LogWrapper.Logger.FatalIf(winVer != null, "GetWinVersion winVer shouldn't be null!");
            return winVer;
        }

        /// <summary>
        /// Same pattern as SetWinVersion: null returns BadParameter, an equal value returns Success
        /// without writing.
        /// </summary>
        public Results SetTimeZone(TimeZoneInfo timeZone)
        {
            Results ret = Results.Failure;
            if (timeZone == null)
            {
                LogWrapper.Logger.Fatal("SetTimeZone timeZone shouldn't be null!");
                ret = Results.BadParameter;
            }
            else if (timeZone.Equals(GetTimeZone()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetTimeZone is equal " + timeZone);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetTimeZone(timeZone);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetTimeZone update ret:" + ret + ", WinVersion:" + timeZone);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public TimeZoneInfo GetTimeZone()
        {
            TimeZoneInfo timeZone = null;
            lock (_syncObj)
            {
                timeZone = _mailbox.GetTimeZone();
            }
            LogWrapper.Logger.FatalIf(timeZone != null, "GetTimeZone timeZone shouldn't be null!");
            return timeZone;
        }

        /// <summary>
        /// Null becomes an empty string. The comparison uses the untrimmed value but the trimmed
        /// one is stored. Example: stored "pc1" and input " pc1 " compare unequal, so "pc1" is
        /// written again and the counter rises even though the data does not change.
        /// </summary>
        public Results SetHostName(string hostName)
        {
            Results ret = Results.Failure;
            if (hostName == null) {
                hostName = string.Empty;
            }

            if (hostName.Equals(GetHostName()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetHostName equal, hostname:" + hostName);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetHostName(hostName.Trim());
                    LogWrapper.Logger.Debug("MainMailBox Leave SetHostName update ret:" + ret + ", hostname:" + hostName);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public string GetHostName()
        {
            string hostName = null;
            lock (_syncObj)
            {
                hostName = _mailbox.GetHostName();
            }
            return hostName;
        }

        /// <summary>
        /// Value comparison on an int, so only a different locale causes a write.
        /// </summary>
        public Results SetLocale(int locale)
        {
            Results ret = Results.Failure;
            if (locale.Equals(GetLocale()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetLocale equal, locale:" + locale);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetLocale(locale);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetLocale update ret:" + ret + ", locale:" + locale);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public int GetLocale()
        {
            int locale;
            lock (_syncObj)
            {
                locale = _mailbox.GetLocale();
            }
            return locale;
        }

        /// <summary>
        /// Writes only when the flag differs from the stored one.
        /// </summary>
        public Results SetWinREDisabledByRepair(bool bByRepair)
        {
            Results ret = Results.Failure;
            if (bByRepair.Equals(this.IsWinREDisabledByRepair()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave Windows recovery disabled by repair equal, flag:" + bByRepair);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetWinREDisabledByRepair(bByRepair);
                    LogWrapper.Logger.Debug("MainMailBox Leave Windows recovery disabled by repair update ret:" + ret + ", flag:" + bByRepair);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public bool IsWinREDisabledByRepair()
        {
            bool bByRepair;
            lock (_syncObj)
            {
                bByRepair = _mailbox.IsWinREDisabledByRepair();
            }
            return bByRepair;
        }

        /// <summary>
        /// token.Equals is called on the argument, so a null token throws NullReferenceException.
        /// </summary>
        public Results SetMyAccountRefreshToken(string token)
        {
            Results ret = Results.Failure;
            if (token.Equals(GetMyAccountRefreshToken()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetLocale equal");
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetMyAccountRefreshToken(token);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetMyAccountRefreshToken update ret:" + ret);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public string GetMyAccountRefreshToken()
        {
            string token = null;
            lock (_syncObj)
            {
                token = _mailbox.GetMyAccountRefreshToken();
            }
            return token;
        }

        /// <summary>
        /// SequenceEqual is order-sensitive and throws ArgumentNullException if either list is
        /// null. Example: stored [x,y] and new [y,x] are not equal, so the new order is written.
        /// </summary>
        public Results SetDDVAlterCodes(IList<string> alerts)
        {
            Results ret = Results.Failure;
            List<string> codes = GetDDVAlterCodes();
            if (alerts.SequenceEqual(codes))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetDDVAlterCodes equal");
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetDDVAlterCodes(alerts);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetDDVAlterCodes update ret:" + ret);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public List<string> GetDDVAlterCodes()
        {
            List<string> codes = null;
            lock (_syncObj)
            {
                codes = _mailbox.GetDDVAlterCodes();
            }
            return codes;
        }

        /// <summary>
        /// Same order-sensitive SequenceEqual comparison as SetDDVAlterCodes, with the same
        /// exception for a null list.
        /// </summary>
        public Results SetSOSReasonCodes(IList<UInt32> codes)
        {
            Results ret = Results.Failure;
            List<UInt32> currentCodes = GetSOSReasonCodes();
            if (codes.SequenceEqual(currentCodes))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetSOSReasonCodes equal");
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetSOSReasonCodes(codes);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetSOSReasonCodes update ret:" + ret);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public List<UInt32> GetSOSReasonCodes()
        {
            List<uint> codes;
            lock (_syncObj)
            {
                codes = _mailbox.GetSOSReasonCodes();
            }
            return codes;
        }

        /// <summary>
        /// Writes only when the flag differs, so repeated calls with the same value never mark the
        /// data dirty.
        /// </summary>
        public Results SetRAIDEnabledFlag(bool flag)
        {
            Results ret = Results.Failure;

            if (flag == IsRAIDEnabled())
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetRAIDEnabledFlag equal");
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetRAIDEnabledFlag(flag);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetRAIDEnabledFlag update ret:" + ret);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }

            return ret;
        }

        public bool IsRAIDEnabled()
        {
            bool ret = false;
            lock (_syncObj)
            {
                ret = _mailbox.IsRAIDEnabled();
            }
            return ret;
        }

        /// <summary>
        /// Same compare-then-write pattern for the software encryption flag.
        /// </summary>
        public Results SetSoftwareBasedEncryptionFlag(bool flag)
        {
            Results ret = Results.Failure;

            if (flag == IsUsingSoftwareBasedEncryption())
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetSoftwareBasedEncryptionFlag equal, flag:" + flag);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetSoftwareBasedEncryptionFlag(flag);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetSoftwareBasedEncryptionFlag update ret:" + ret + ", flag:" + flag);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }

            return ret;
        }

        public bool IsUsingSoftwareBasedEncryption()
        {
            bool ret = false;
            lock (_syncObj)
            {
                ret = _mailbox.IsUsingSoftwareBasedEncryption();
            }
            return ret;
        }

        /// <summary>
        /// Writes only when the state value differs from the stored one.
        /// </summary>
        public Results SetDBarLastStatus(UInt32 state)
        {
            Results ret = Results.Failure;
            if (state.Equals(GetDBarLastStatus()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetDBarLastStatus equal, state:" + state);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetDBarLastStatus(state);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetDBarLastStatus update ret:" + ret + ", state:" + state);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public UInt32 GetDBarLastStatus()
        {
            UInt32 state;
            lock (_syncObj)
            {
                state= _mailbox.GetDBarLastStatus();
            }
            return state;
        }

        /// <summary>
        /// path.Equals is called on the argument, so a null path throws NullReferenceException.
        /// </summary>
        public Results SetUserActivityLogPath(string path)
        {
            Results ret = Results.Failure;
            if (path.Equals(GetUserActivityLogPath()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetUserActivityLogPath equal, path:" + path);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetUserActivityLogPath(path);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetUserActivityLogPath update ret:" + ret + ", path:" + path);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public string GetUserActivityLogPath()
        {
            string path = null;
            lock (_syncObj)
            {
                path = _mailbox.GetUserActivityLogPath();
            }
            return path;
        }
        
        /// <summary>
        /// A null url throws NullReferenceException for the same reason as SetUserActivityLogPath.
        /// </summary>
        public Results SetWebPortalURL(string url)
        {
            Results ret = Results.Failure;
            if (url.Equals(GetWebPortalURL()))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetWebPortalURL equal, url:" + url);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetWebPortalURL(url);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetWebPortalURL update ret:" + ret + ", url:" + url);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public string GetWebPortalURL()
        {
            string url = null;
            lock (_syncObj)
            {
                url = _mailbox.GetWebPortalURL();
            }
            return url;
        }

        /// <summary>
        /// Writes only when the EULA flag differs from the stored value.
        /// </summary>
        public Results SetHasUserAcceptedEULAFlag(bool flag)
        {
            Results ret = Results.Failure;

            if (flag == HasUserAcceptedEULA())
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetHasUserAcceptedEULAFlag equal, flag:" + flag);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetHasUserAcceptedEULAFlag(flag);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetHasUserAcceptedEULAFlag update ret:" + ret + ", flag:" + flag);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }

            return ret;
        }

        /// <summary>
        /// Same compare-then-write pattern as SetHasUserAcceptedEULAFlag for the second EULA flag.
        /// </summary>
        public Results SetIsSAEulaAcceptedFlag(bool flag)
        {
            Results ret = Results.Failure;

            if (flag == IsSAEulaAccepted())
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave IsSAEulaAccepted equal, flag:" + flag);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetIsSAEulaAcceptedFlag(flag);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetIsSAEulaAcceptedFlag update ret:" + ret + ", flag:" + flag);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }

            return ret;
        }

        public bool HasUserAcceptedEULA()
        {
            bool ret = false;
            lock (_syncObj)
            {
                ret = _mailbox.HasUserAcceptedEULA();
            }
            return ret;
        }

        public bool IsSAEulaAccepted()
        {
            bool ret = false;
            lock (_syncObj)
            {
                ret = _mailbox.IsSAEulaAccepted();
            }
            return ret;
        }

        public string GetHeartbeatMsgHash()
        {
            string ret;
            lock (_syncObj)
            {
                ret = _mailbox.GetHeartbeatMsgHash();
            }
            return ret;
        }

        /// <summary>
        /// Uses the == operator for strings, so null compares without throwing and a null stored
        /// value equals a null argument.
        /// </summary>
        public Results SetHeartbeatMsgHash(string heartbeatMsg)
        {
            Results ret = Results.Failure;

            if (heartbeatMsg == GetHeartbeatMsgHash())
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetHeartbeatMsgHash equal, heartbeatMsg:" + heartbeatMsg);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetHeartbeatMsgHash(heartbeatMsg);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetHeartbeatMsgHash update ret:" + ret + ", heartbeatMsg:" + heartbeatMsg);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }

            return ret;
        }

        public string GetDiagsLogNumber()
        {
            string ret;
            lock (_syncObj)
            {
                ret = _mailbox.GetDiagsLogNumber();
            }
            return ret;
        }

        /// <summary>
        /// Also compares with ==, so null arguments are allowed here.
        /// </summary>
        public Results SetDiagsLogNumber(string nr)
        {
            Results ret = Results.Failure;

            if (nr == GetDiagsLogNumber())
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetDiagsLogNumber equal, nr:" + nr);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetDiagsLogNumber(nr);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetDiagsLogNumber update ret:" + ret + ", nr:" + nr);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads _mailbox without the lock and returns null when there is no data.
        /// </summary>
        public override string ToString()
        {
            string ret = null;
            if (_mailbox != null)
            {
                ret = _mailbox.ToString();
            }
            return ret;
        }

        /// <summary>
        /// Marks the data dirty. Every caller shown holds _syncObj, which the increment depends on
        /// because ++ on a volatile field is not atomic. When the debug switch requests it, the
        /// data is written at once to the flush target, but the counter is not cleared, so the
        /// periodic thread writes it again later.
        /// </summary>
        private void OnMailboxDataUpdated()
        {

            _updateCounter++;

            if (ExcalDebugSwitcher.FlushMailboxDataAtOnceIfChanged(false))
            {
                bool ret = FlushData(_flushTargetStorage, _flushTargetFormatType);
                LogWrapper.Logger.Info("FlushMailboxDataAtOnceIfChanged is true, FlushData at once. Successful:" + ret);
                LogWrapper.Logger.ErrorIf(ret, "Failed to FlushData in OnMailboxDataUpdated");
            }
        }

        /// <summary>
        /// Frees space by removing exactly one entry: the last Wi-Fi profile if any exist,
        /// otherwise the last Windows user. It writes the shortened list back through the matching
        /// setter and returns false when both lists are empty, the mailbox is null or the setter
        /// fails. It relies on the getters returning lists that can be modified.
        /// </summary>
        private static bool shrinkMailboxData(IMailBox mailbox)
        {
            LogWrapper.Logger.Debug("shrinkMailboxData enter");

            bool isSuccessful = false;

            if (mailbox == null)
            {
                LogWrapper.Logger.Fatal("shrinkMailboxData mailbox is null!");
            }
            else
            {
                Results setRet;

                List<WifiNetwork> wifis = mailbox.GetWifiNetworks();
                if (wifis != null && 0 < wifis.Count)
                {
                    LogWrapper.Logger.Warn("WIFI will be removed to shrink size. current count:" + wifis.Count + ", Removed WIFI:" + wifis[wifis.Count - 1]);
                    wifis.RemoveAt(wifis.Count - 1);
                    setRet = mailbox.SetWifiNetworks(wifis);
                    isSuccessful = (setRet == Results.Success);
                }
                else
                {
                    List<WindowsUserSettings> users = mailbox.GetWindowsUsers();
                    if (users != null && 0 < users.Count)
                    {
                        LogWrapper.Logger.Warn("User will be removed to shrink size. current count:" + users.Count + ", Removed User:" + users[users.Count - 1]);
                        users.RemoveAt(users.Count - 1);
                        setRet = mailbox.SetWindowsUsers(users);
                        isSuccessful = (setRet == Results.Success);
                    }
                    else
                    {
                        LogWrapper.Logger.Fatal("Both WIFI and User is empty, can't be shrinked.");
                        isSuccessful = false;
                    }
                }
            }

            LogWrapper.Logger.Debug("shrinkMailboxData exit isSuccessful:" + isSuccessful);
            return isSuccessful;
        }

        public UInt32 GetSOSRepairSessionID()
        {
            uint sessionID;

            lock (_syncObj)
            {
                sessionID = _mailbox.GetSOSRepairSessionID();
            }

            return sessionID;
        }
        /// <summary>
        /// Unlike the setters above, this reads, compares and writes within one lock acquisition,
        /// so no other thread can change the value between the check and the write.
        /// </summary>
        public Results SetSOSRepairSessionID(UInt32 sessionID)
        {
            Results ret = Results.Failure;

            lock (_syncObj)
            {
                bool bEquality = false;

                if (_mailbox.GetSOSRepairSessionID() == sessionID)
                {
                    bEquality = true;
                }

                if (bEquality)
                {
                    ret = Results.Success;
                }
                else
                {
                    ret = _mailbox.SetSOSRepairSessionID(sessionID);

                    if (ret == Results.Success) 
                    { 
                        OnMailboxDataUpdated(); 
                    }
                }
            }
            return ret;
        }

        public Int64 GetSOSRepairTimeStamp()
        {
            Int64 sessionTimestamp;
            lock (_syncObj)
            {
                sessionTimestamp = _mailbox.GetSOSRepairTimeStamp();
            }

            return sessionTimestamp;
        }

        /// <summary>
        /// Same single-lock compare-and-write as SetSOSRepairSessionID, applied to a tick value.
        /// </summary>
        public Results SetSOSRepairTimeStamp(Int64 utcTimeTicks)
        {
            Results ret = Results.Failure;

            lock (_syncObj)
            {
                bool bEquality = false;
                if (_mailbox.GetSOSRepairTimeStamp() == utcTimeTicks)
                {
                    bEquality = true;
                }

                if (bEquality)
                {
                    ret = Results.Success;
                }
                else
                {
                    ret = _mailbox.SetSOSRepairTimeStamp(utcTimeTicks);

                    if (ret == Results.Success) 
                    { 
                        OnMailboxDataUpdated(); 
                    }
                }
            }
            return ret;
        }

        public UInt32 GetSOSRepairAttempts()
        {
            UInt32 attempt;
            lock (_syncObj)
            {
                attempt = _mailbox.GetSOSRepairAttempts();
            }

            return attempt;
        }

        /// <summary>
        /// Same single-lock pattern. Writing the current attempt count again returns Success
        /// without marking the data dirty.
        /// </summary>
        public Results SetSOSRepairAttempts(UInt32 attempt)
        {
            Results ret = Results.Failure;

            lock (_syncObj)
            {
                bool bEquality = false;

                if (_mailbox.GetSOSRepairAttempts() == attempt)
                {
                    bEquality = true;
                }

                if (bEquality)
                {
                    ret = Results.Success;
                }
                else
                {
                    ret = _mailbox.SetSOSRepairAttempts(attempt);

                    if (ret == Results.Success) 
                    { 
                        OnMailboxDataUpdated(); 
                    }
                }
            }
            return ret;
        }

        public SosRepairStatus GetSOSRepairStatus()
        {
            SosRepairStatus type;

            lock (_syncObj)
            {
                type = _mailbox.GetSOSRepairStatus();
            }

            return type;
        }
        /// <summary>
        /// Compares the enum values with == inside the lock and writes only on a difference.
        /// </summary>
        public Results SetSOSRepairStatus(SosRepairStatus type)
        {
            Results ret = Results.Failure;

            lock (_syncObj)
            {
                bool bEquality = false;

                if (_mailbox.GetSOSRepairStatus() == type)
                {
                    bEquality = true;
                }

                if (bEquality)
                {
                    ret = Results.Success;
                }
                else
                {
                    ret = _mailbox.SetSOSRepairStatus(type);

                    if (ret == Results.Success) 
                    { 
                        OnMailboxDataUpdated(); 
                    }
                }
            }
            return ret;
        }

        public UInt32 GetLastPassedRepairSessionID()
        {
            uint sessionID;

            lock (_syncObj)
            {
                sessionID = _mailbox.GetLastPassedRepairSessionID();
            }

            return sessionID;
        }
        /// <summary>
        /// Same single-lock compare-and-write as the other repair session setters.
        /// </summary>
        public Results SetLastPassedSOSRepairSessionID(UInt32 sessionID)
        {
            Results ret = Results.Failure;

            lock (_syncObj)
            {
                bool bEquality = false;

                if (_mailbox.GetLastPassedRepairSessionID() == sessionID)
                {
                    bEquality = true;
                }

                if (bEquality)
                {
                    ret = Results.Success;
                }
                else
                {
                    ret = _mailbox.SetLastPassedSOSRepairSessionID(sessionID);

                    if (ret == Results.Success) 
                    { 
                        OnMailboxDataUpdated(); 
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Stores the end time as the number of milliseconds between DateTime.MinValue and the end
        /// time, both converted to UTC, formatted as a double string in the current culture.
        /// Example: an end time 1000 ms after that base is stored as "1000". Returns false when
        /// SetWarrantyEndDate reports anything but Success.
        /// </summary>
        public Boolean SetWarrantyEndDateTime(DateTime endDateTime)
        {
            DateTime endUniversalTime = endDateTime.ToUniversalTime();

            double utcEndTime = (double)(endUniversalTime - DateTime.MinValue.ToUniversalTime()).TotalMilliseconds;

            string strEndTime = utcEndTime.ToString();

            if (SetWarrantyEndDate(strEndTime) != Results.Success)
            {
                return false;
            }

            return true;

        }

        /// <summary>
        /// Reverses SetWarrantyEndDateTime by parsing the stored string with the current culture
        /// and adding it to the same base. An empty or unparsable value returns the base itself.
        /// </summary>
        public DateTime  GetWarrantyEndDateTime()
        {
            double milli;
            if (double.TryParse(GetWarrantyEndDate(), out milli))
            {
                return DateTime.MinValue.ToUniversalTime().AddMilliseconds(milli);
            }
            else
            {
                return DateTime.MinValue.ToUniversalTime();
            }

        }

        /// <summary>
        /// The comparison ignores case, so stored and new strings that differ only in letter case
        /// are treated as equal and not rewritten.
        /// </summary>
        public Results SetWarrantyEndDate(string endDateTimeOffset)
        {
            Results ret = Results.Failure;
            if (string.Equals(endDateTimeOffset, GetWarrantyEndDate(), StringComparison.InvariantCultureIgnoreCase))
            {
                ret = Results.Success;
                LogWrapper.Logger.Debug("MainMailBox Leave SetWarrantyEndDate equal, endDateTimeOffset:" + endDateTimeOffset);
            }
            else
            {
                lock (_syncObj)
                {
                    ret = _mailbox.SetWarrantyEndDate(endDateTimeOffset);
                    LogWrapper.Logger.Debug("MainMailBox Leave SetWarrantyEndDate update ret:" + ret + ", endDateTimeOffset:" + endDateTimeOffset);
                    if (ret == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return ret;
        }

        public string GetWarrantyEndDate()
        {
            string strDateTime = string.Empty;
            lock (_syncObj)
            {
                strDateTime = _mailbox.GetWarrantyEndDate();
            }
            return strDateTime;
        }

        /// <summary>
        /// Static list helper that does not touch the mailbox. It removes an existing entry whose
        /// SSID matches ap case-insensitively, puts ap at the front and trims the list to
        /// MaxCountWifiSettings. Example: [A,B,C] with a new b gives [b,A,C]. A null list is
        /// replaced by a new one through the ref parameter, and a null ap leaves everything
        /// unchanged.
        /// </summary>
        public static void bindToWifiNetwork(WifiNetwork ap, ref List<WifiNetwork> wifiLst)
        {
            if (ap == null)
            {
                return;
            }

            if (wifiLst == null)
            {
                wifiLst = new List<WifiNetwork>();
            }

            int existingIndex = wifiLst.FindIndex(x => string.Compare(x.SSID, ap.SSID, true) == 0);

            if (existingIndex >= 0)
            {
                wifiLst.RemoveAt(existingIndex);
            }

            wifiLst.Insert(0, ap);

            int count = wifiLst.Count();

            if (count > Constants.MaxCountWifiSettings)
            {
                wifiLst.RemoveRange(Constants.MaxCountWifiSettings, count - Constants.MaxCountWifiSettings);
            }
        }

        /// <summary>
        /// Adds or updates one Wi-Fi profile under the lock. With overwriteAutoConnectSetting
        /// false, it returns early when the list already holds an equal profile, or one equal
        /// except for AutoConnect. A profile with a new SSID (ordinal match) is inserted at the
        /// front. An existing one has its fields updated in place and keeps its position, and its
        /// AutoConnect changes only when overwriting is allowed.
        /// </summary>
        public void AddWifiNetwork(WifiNetwork newWifiNetwork, bool overwriteAutoConnectSetting = true)
        {
            //Do not add a null reference of wireless network profile into mailbox.
            if (newWifiNetwork == null || string.IsNullOrWhiteSpace(newWifiNetwork.SSID))
            {
                LogWrapper.Logger.Error("[Main Mailbox]Cannot add a null reference of wireless network profile into mailbox!");
                return;
            }

            lock (_syncObj)
            {
                List<WifiNetwork> networkList = _mailbox.GetWifiNetworks();
                if (networkList == null)
                {
                    LogWrapper.Logger.Debug("There is no existing wireless network profiles in mail box.");
                    networkList = new List<WifiNetwork>();
                }
                if (!overwriteAutoConnectSetting)
                {
                    if (networkList.Find(p => p.Equals(newWifiNetwork)) != null)
                    {
                        //If it is same, no need to save it to mailbox again.
                        LogWrapper.Logger.Debug("MainMailBox Leave from AddWifiNetwork since the wireless network are same: " + newWifiNetwork.SSID);
                        return;
                    }
                    // temp refers to the caller's own object, so this flip temporarily changes the
                    // argument; the next lines search and then flip it back before any return.
                    WifiNetwork temp = newWifiNetwork;
                    temp.AutoConnect = !newWifiNetwork.AutoConnect;
                    bool isSameExceptAutoConnect = networkList.Find(p => p.Equals(temp)) != null;
                    temp.AutoConnect = !temp.AutoConnect;
                    if (isSameExceptAutoConnect)
                    {
                        //If it is same, no need to save it to mailbox again.
                        LogWrapper.Logger.Debug("MainMailBox Leave from AddWifiNetwork since the wireless network are same: " + newWifiNetwork.SSID);
                        return;
                    }
                }

                WifiNetwork oldWifiNetwork = networkList.Find(x => string.Equals(x?.SSID, newWifiNetwork.SSID, StringComparison.Ordinal));
                
                // If we need to add a brand new WiFi Profile in mailbox.
                if (oldWifiNetwork == null)
                {
                    LogWrapper.Logger.Debug("Will add the new wireless network profile '" + newWifiNetwork.SSID + "'");
                    
                    //Already reach the maximum network profile limit. Remove the oldest one.
                    if (networkList.Count >= Constants.MaxCountWifiSettings)
                    {                       
                        networkList.RemoveAt(11);
                    }

                    // New profiles go to the front, so the list is ordered by most recent
                    // addition.
                    networkList.Insert(0, newWifiNetwork);
                    LogWrapper.Logger.Debug("Will add the new wireless network profile '" + newWifiNetwork.SSID + "' at the first position.");
                }
                else
                {
                    LogWrapper.Logger.Debug("Will update the existing wireless network profile '" + newWifiNetwork.SSID + "'");
                    // These assignments change the object inside the list returned by the mailbox
                    // getter; SetWifiNetworks then writes that same list back.
                    oldWifiNetwork.Password = newWifiNetwork.Password;
                    oldWifiNetwork.Security = newWifiNetwork.Security;
                    oldWifiNetwork.User = newWifiNetwork.User;

                    if (overwriteAutoConnectSetting)
                    {
                        oldWifiNetwork.AutoConnect = newWifiNetwork.AutoConnect;
                        LogWrapper.Logger.Info("[Main Mailbox]The auto connect field of Wi-Fi profile " + Utils.ObfuscateMsg.ObfuscateAPname(oldWifiNetwork.SSID) + " will be updated, but not kept.");
                    }
                    else
                    {
                        LogWrapper.Logger.Info("[Main Mailbox]The auto connect field of Wi-Fi profile " + Utils.ObfuscateMsg.ObfuscateAPname(oldWifiNetwork.SSID) + " will be kept, but not overwritten.");
                    }
                    
                    oldWifiNetwork.IsHidden = newWifiNetwork.IsHidden;
                    oldWifiNetwork.WifiProxy = newWifiNetwork.WifiProxy;
                }
                // Written even when only fields of an existing entry changed, and the data is
                // marked dirty only on Success.
                Results ret = _mailbox.SetWifiNetworks(networkList);
                if (ret == Results.Success)
                {
                    LogWrapper.Logger.Info("Wireless network '" + (newWifiNetwork.SSID ?? string.Empty) + "' will be saved at the first position.");
                    OnMailboxDataUpdated();
                }
                else
                {
                    LogWrapper.Logger.Error("Failed to add wireless network '" + (newWifiNetwork.SSID ?? string.Empty) + "'.");
                }
                
            }
        }

        /// <summary>
        /// Empties the in-memory wired cache so AddWiredNetwork accepts new entries again after
        /// reaching the cap. It does not take the lock and does not change the mailbox data.
        /// </summary>
        public void CleanCachedWiredIPColloection()
        {
            _WiredIPCollection.Clear();
        }

        /// <summary>
        /// First records the network in the in-memory cache, then appends it to the stored IPv4
        /// list unless an equal entry is already there. When the list exceeds MaxCountIPv4Settings
        /// the first, oldest entry is dropped. Example with a cap of 2: [X,Y] plus Z becomes [Y,Z].
        /// </summary>
        public void AddWiredNetwork(IPV4Configuration argWiredNetwork)
        {
            lock (_syncObj)
            {
                if (argWiredNetwork == null) { return; }

                // Once the cache holds exactly MaxCountIPv4Settings entries, every further call
                // returns here without updating the mailbox, even for networks it already stores,
                // until the cache is cleared.
                if (_WiredIPCollection.Count == Constants.MaxCountIPv4Settings)
                {
                    LogWrapper.Logger.Debug("MainMailBox Leave from AddWiredNetwork since the IP count reach the Max count: " + argWiredNetwork.IP);
                    return;
                }

                if (_WiredIPCollection.Find(p => p.Equals(argWiredNetwork)) == null)
                {
                    _WiredIPCollection.Add(argWiredNetwork);
                }

                List<IPV4Configuration> networkList = _mailbox.GetIpv4Configurations();
                if (networkList == null) { networkList = new List<IPV4Configuration>(); }
                IPV4Configuration oldWiredNetwork = networkList.Find(p => p.Equals(argWiredNetwork));
                if (oldWiredNetwork != null)
                {
                    //No need to save it to mailbox again
                    LogWrapper.Logger.Debug("MainMailBox Leave from AddWiredNetwork since the wired network are same: " + oldWiredNetwork.IP);
                    return;
                }
                
                networkList.Add(argWiredNetwork);
                if (networkList.Count > Constants.MaxCountIPv4Settings)
                {
                    // Removes only one entry, which is enough because at most one is appended per
                    // call and the list was within the cap before.
                    networkList.Remove(networkList.First());
                }
                Results ret = _mailbox.SetIpv4Configurations(networkList);
                if (ret == Results.Success) { OnMailboxDataUpdated(); }
            }
        }

        /// <summary>
        /// Writes only when the required flag differs from the stored one.
        /// </summary>
        public Results SetRequireEnableBL(bool required)
        {
            var status = Results.Failure;
            if (this.GetRequireEnableBL() == required)
            {
                status = Results.Success;
            }
            else
            {
                lock (_syncObj)
                {
                    status = _mailbox.SetRequireEnableBL(required);
                    if (status == Results.Success) { this.OnMailboxDataUpdated(); }
                }
            }
            return status;
        }

        public bool GetRequireEnableBL()
        {
            var ret = false;
            lock (_syncObj)
            {
                ret = _mailbox.GetRequireEnableBL();
            }
            return ret;
        }

        /// <summary>
        /// Compares with ==, so null request IDs are handled without throwing.
        /// </summary>
        public Results SetRemoteLogRequestID(string requestID)
        {
            var status = Results.Failure;
            if (GetRemoteLogRequestID() == requestID)
            {
                status = Results.Success;
            }
            else
            {
                lock (_syncObj)
                {
                    status = _mailbox.SetRemoteLogRequestID(requestID);
                    if (status == Results.Success) { OnMailboxDataUpdated(); }
                }
            }
            return status;
        }

        public string GetRemoteLogRequestID()
        {
            string ret;
            lock (_syncObj)
            {
                ret = _mailbox.GetRemoteLogRequestID();
            }
            return ret;
        }
    }
}
