namespace Mailbox
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using utilities;
    using LogWrapper;
    using SystemHelper;
    using System.Linq;

    /// <summary>
    /// Mailbox.DiagDriverBridge class provides all interfaces of Diag driver to the upper layer.
    /// All functions provides in this class are atomic. (including WMI provides)
    /// </summary>
    public class DiagDriverBridge
    {
        /// <summary>
        /// Indicate the minimal mailbox storage capacity we can accept: 4KB.
        /// </summary>
        private const int min_mailbox_storage_bytes = 4096; // 4KB

        /// <summary>
        /// Diag driver bridge instance must be singleton and supports multiple threads.
        /// </summary>
        private static Mutex _mut = new Mutex(false, MutexGUID);
        private static DiagDriverBridge _instance = null;
        private static readonly object _instanceLock = new object();
        // This variable indicates whether the class instance has been initialized.
        private static bool _initialized = false;

        // This variable indicates where WMI is used.
        private static bool _supportWMI = true;

        /// <summary>
        /// The mutex is named with this fixed string, so every process on the machine opens the
        /// same system-wide mutex, and all the firmware calls below are serialized across
        /// processes, not only across threads.
        /// </summary>
        private const string MutexGUID = "{67798495-57AF-4399-9E11-816916690FED}";
        private SystemHelperFactory factory;

        /// <summary>
        /// Sets the SupportWMI flag use in DiagdriverBridge.
        /// </summary>
        public static void SetSupportWMI(bool supported)
        {
            // This flag is only read by Initialize, so changing it has no effect once
            // initialization has succeeded; ResetSupportWMI must be used afterwards.
            _supportWMI = supported;
        }

        /// <summary>
        /// To reset the SupportWMI flag.
        /// </summary>
        /// <param name="supportWMI">support WMI.</param>
        /// <returns></returns>
        public bool ResetSupportWMI(bool supportWMI)
        {
            LogWrapper.Logger.Debug("DiagDriverBridge.ResetSupportWmi enter");
            // When factory is null this does nothing and still returns true.
            factory?.InitWmiInterop(supportWMI);
            return true;
        }

        /// <summary>
        /// Reflects only whether Initialize has succeeded at least once in this process.
        /// </summary>
        public bool Initialized
        {
            get { return _initialized; }
        }

        // Prohibit instantiation without parameter from outside of this class.
        protected DiagDriverBridge()
        {
            factory = SystemHelperFactory.Instance;
        }

        /// <summary>
        /// Instance property.
        /// </summary>
        public static DiagDriverBridge Instance
        {
            get
            {
                LogWrapper.Logger.Debug("DiagDriverBridge.Instance enter");

                if (null == _instance)
                {
                    // The second null check inside the lock stops two threads that both passed the
                    // outer check from each creating an instance.
                    lock (_instanceLock)
                    {
                        if (null == _instance)
                        {
                            LogWrapper.Logger.Debug("DiagDriverBridge.Instance before new DiagDriverBridge()");
                            DiagDriverBridge instance = new DiagDriverBridge();

                            LogWrapper.Logger.Debug("DiagDriverBridge.Instance before Initialize");
                            instance.Initialize();
                            _instance = instance;
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Initialize.
        /// </summary>
        /// <returns>Return if DiagDriverBridge has been initialized.</returns>
        public bool Initialize()
        {
            LogWrapper.Logger.Debug("DiagDriverBridge.Initialize enter. Initialized:" + Initialized.ToString() + ", supportWMI:" + _supportWMI.ToString());

            // Only a successful run sets _initialized, so after a failure the next call tries
            // again.
            if (Initialized == true)
            {
                return true;
            }

            bool isSuccess = false;

            // The mutex is held while the factory initializes, so two processes never run firmware
            // setup at the same time.
            _mut.WaitOne();

            LogWrapper.Logger.Debug("DiagDriverBridge.Initialize after _mut.WaitOne()");

            try
            {
                factory.Initializer(_supportWMI);
                LogWrapper.Logger.Debug("DiagDriverBridge.Initialize after factory.Initializer()");
                isSuccess = true;
            }
            catch (Exception exception)
            {
                LogWrapper.Logger.Error(string.Format("DATokenViewer Main Exception: '{0}'", exception.ToString()));
            }
            finally
            {
                // Set in finally so that an exception from the factory leaves the flag false
                // rather than stale.
                _initialized = isSuccess;
                _mut.ReleaseMutex();
            }
            LogWrapper.Logger.Debug("Dump Logger. for SystemHelperFactory: " + SystemHelper.SystemHelperFactory.GetLogMsg());
            LogWrapper.Logger.Debug("DiagDriverBridge.Initialize leave isSuccess:" + isSuccess.ToString());

            return isSuccess;
        }

        /// <summary>
        /// Cleanup.
        /// </summary>
        public void Cleanup()
        {
            // Current no need to cleanup.
        }

        /// <summary>
        /// Get mailbox size. Gets the size of the allocation for the security mailbox.
        /// </summary>
        /// <param name="size">[out] the output value indicates the mailbox size.</param>
        /// <returns>
        /// The operation return type indicates if the function runs successfully.
        /// It returns true on success, false on failure.
        /// </returns>
        public bool GetMailboxSize(out int size)
        {
            // init output parameter first whatever the execution result.
            size = 0;
            bool isSuccess = false;

            SystemHelper.TorritixBiosInterop dbInterop = factory.BiosInterop;
            int mailBoxSize = 0;

            // On this path size stays 0 and the method returns false.
            if (dbInterop == null)
            {
                // should never be here.
                LogWrapper.Logger.Fatal("GetMailboxSize failed since DBInterop is null!");
            }
            else
            {
                // Capacity is page size times page count; for example 512 × 8 = 4096 bytes passes
                // the minimum, while 512 × 4 = 2048 is rejected and size stays 0.
                mailBoxSize = dbInterop.SOSPageSize * dbInterop.SOSNumPages;
                if (min_mailbox_storage_bytes > mailBoxSize)
                {
                    // should never happen now!
                    LogWrapper.Logger.Fatal("GetMailboxSize failed for illegal size info: page size:" + dbInterop.SOSPageSize + ". num of pages:" + dbInterop.SOSNumPages);
                }
                else
                {
                    // Success!
                    size = mailBoxSize;
                    isSuccess = true;
                    LogWrapper.Logger.Debug("GetMailboxSize succeeded! Size:" + mailBoxSize);
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Reads and copies the data stored in BIOS mailbox which input by user.
        /// </summary>
        /// <returns>NOT null if succeeded; null if exeption occurs.</returns>
        public byte[] ReadMailboxFromFlash()
        {
            byte[] buffer = null;
            SystemHelper.TorritixBiosInterop dbInterop = factory.BiosInterop;

            _mut.WaitOne();

            try
            {
                // The capacity is only an initial hint; for 512-byte pages and 8 pages it reserves
                // 8192 bytes, and the stream grows if more is written.
                using (MemoryStream ms = new MemoryStream(dbInterop.SOSPageSize * dbInterop.SOSNumPages * 2))
                {
                    for (ushort pageIndex = dbInterop.SOSPageIdxMin; pageIndex < dbInterop.SOSPageIdxMin + dbInterop.SOSNumPages; pageIndex++)
                    {
                        byte[] item = null;
                        item = dbInterop.GetSOSMailboxPage(pageIndex);
                        //If item is not null, then write this item in MemoryStream
                        if ((item != null) && (item.Length != 0))
                        {
                            ms.Write(item, 0, item.Length);
                        }
                    }

                    //Get the array of bytes from current MemoryStream
                    buffer = ms.ToArray();
                }
            }
            catch (Exception exception)
            {
                // Callers get null on any failure and an array (possibly empty) on success.
                buffer = null;
                LogWrapper.Logger.Error(string.Format("ReadMailboxFromFlash: Exception occurs while Reading Mailbox. Detail:" + exception.ToString()));
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return buffer;
        }

        /// <summary>
        /// Store the data into the BIOS mailbox input by user. If the buffer is smaller than the mailbox size, it is padded.
        /// </summary>
        /// <param name="data">the data to be stored.</param>
        /// <returns>
        /// The opertion return type indicates if the function is successful.
        /// It returns true on success, false on failure.
        /// </returns>
        public bool DumpMailboxToFlash(byte[] data)
        {
            LogWrapper.Logger.Debug("DumpMailboxToFlash: Begin to verify mailbox data and prepare makeup data to dump.");

            TorritixBiosInterop dbInterop = factory.BiosInterop;

            int mailboxSize = dbInterop.SOSPageSize * dbInterop.SOSNumPages;

            // Rejects null, empty, and anything larger than the mailbox; data equal to the
            // capacity is accepted unchanged.
            if ((data == null) || (data.Count() <= 0) || (data.Count() > mailboxSize))
            {
                LogWrapper.Logger.Error("DumpMailboxToFlash: Invalid 'data' parameter");
                return false;
            }

            // To avoid keeping the remained part no changed.
            byte[] buffer = data;
            int dataSize = data.Count();
            // When the data is shorter than the mailbox it is copied into a zeroed full-size
            // buffer; for example 100 bytes into a 4096-byte mailbox gives a 4096-byte buffer
            // whose last 3996 bytes are zero.
            if ((mailboxSize - dataSize) != 0)
            {
                buffer = new byte[mailboxSize];
                data.CopyTo(buffer, 0);
            }

            //Calculate how many pages need to be written to the flash storage
            int pageCount = (int)(Math.Ceiling(((double)buffer.Length) / ((double)dbInterop.SOSPageSize)));

            LogWrapper.Logger.Debug("DumpMailboxToFlash: Completed verification and preparation on mailbox data to dump.");

            _mut.WaitOne();

            try
            {
                LogWrapper.Logger.Info(string.Format("DumpMailboxToFlash: Begin to dump mailbox data: {0} bytes, target flash storage capacity: {1} bytes.", buffer.Length, mailboxSize));

                using (MemoryStream ms = new MemoryStream(buffer))
                {
                    UInt16 pageIndex = dbInterop.SOSPageIdxMin;
                    byte[] pageData = new byte[dbInterop.SOSPageSize];
                    do
                    {
                        //Clear the buffer, preapred for the page data writing into the buffer
                        Array.Clear(pageData, 0, pageData.Length);

                        // Ends the loop early once the stream has no bytes left.
                        if (ms.Read(pageData, 0, dbInterop.SOSPageSize) == 0)
                        {
                            break;
                        }

                        // Every write is a full page, even when the last read filled only part of
                        // it.
                        dbInterop.SetSOSMailboxPage(pageIndex, pageData);
                        pageIndex++;
                    }
                    while (pageIndex != (dbInterop.SOSPageIdxMin + pageCount));
                }

                LogWrapper.Logger.Info(string.Format("DumpMailboxToFlash: Completed flushing mailbox data successfully: {0} bytes, target flash storage capacity: {1} bytes.", buffer.Length, mailboxSize));
            }
            catch (Exception exception)
            {
                LogWrapper.Logger.Error("DumpMailboxToFlash: Exception occurs while dump to flash. Detail: " + exception);
                // The finally block still releases the mutex on this early return.
                return false;
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return true;
        }


        /// <summary>
        /// Attempt to flush the changed pages of the mailbox input by user in flash storage.
        /// </summary>
        /// <param name="data">the data to be stored.</param>
        /// <returns>
        /// The opertion return type indicates if the function is successful.
        /// It returns true on success, false on failure.
        /// </returns>
        public bool TryDumpMailboxToFlash(byte[] data)
        {
            bool isSuccess = false;

            try
            {
                LogWrapper.Logger.Debug("TryDumpMailboxToFlash: Begin to verify mailbox data and prepare paged data to dump.");

                // Empty or null input is refused before the firmware is read.
                if (null == data || 0 == data.Length)
                {
                    LogWrapper.Logger.Warn("TryDumpMailboxToFlash: no data to dump (data is empty or null)!");
                    return false;
                }

                TorritixBiosInterop dbInterop = factory.BiosInterop;

                int mailboxSize = dbInterop.SOSPageSize * dbInterop.SOSNumPages;

                if (data.Length > mailboxSize)
                {
                    LogWrapper.Logger.Error(string.Format("TryDumpMailboxToFlash: Too much mailbox data to dump (exceeding the capacity {0} bytes)!", mailboxSize));
                    return false;
                }

                // Goes through the singleton, which takes and releases the mutex itself; this
                // happens before this method takes the mutex for writing.
                byte[] oldmailboxdata = DiagDriverBridge.Instance.ReadMailboxFromFlash();

                // To avoid keeping the remained part no changed.
                byte[] buffer = data;

                // Padding to full size only happens when the current content could not be read or
                // was empty; otherwise the data is compared against what is stored as is.
                if (oldmailboxdata == null || oldmailboxdata.Length == 0)
                {
                    if ((mailboxSize - data.Length) > 0)
                    {
                        buffer = new byte[mailboxSize];
                        data.CopyTo(buffer, 0);
                    }
                }

                // Pages are compared in units of SOSPageSize and the keys are page numbers counted
                // from zero, so only pages that differ are written.
                SortedDictionary<int, List<byte>> modifiedPages = utilities.Utils.GetModifiedBytePages(buffer, oldmailboxdata, dbInterop.SOSPageSize, 0x0);

                if (null == modifiedPages || modifiedPages.Count <= 0)
                {
                    LogWrapper.Logger.Error("TryDumpMailboxToFlash: There is no modified mailbox data to dump to flash storage!");
                    return false;
                }

                // More changed pages than the mailbox holds means the page split does not match
                // the firmware layout, so nothing is written.
                if (modifiedPages.Count > dbInterop.SOSNumPages)
                {
                    LogWrapper.Logger.Error(string.Format("TryDumpMailboxToFlash: too many modified mailbox data to dump to flash storage(maximum permitted is {0}) pages, actual data is {1} pages!",
                                                     dbInterop.SOSNumPages, modifiedPages.Count));
                    return false;
                }

                LogWrapper.Logger.Debug("TryDumpMailboxToFlash: Completed verification and paging on mailbox data to dump.");

                // Unlike the other methods, the write waits at most one minute for the mutex and
                // fails instead of blocking without limit.
                var mailboxWritetimeout = TimeSpan.FromMinutes(1);
                isSuccess = _mut.WaitOne(mailboxWritetimeout);

                try
                {
                    if (isSuccess)
                    {
                        LogWrapper.Logger.Info(string.Format("TryDumpMailboxToFlash: Begin to dump paged mailbox data: {0} pages, {1} bytes, target flash storage capacity is {2} bytes.", modifiedPages.Count, modifiedPages.Count * dbInterop.SOSPageSize, mailboxSize));

                        foreach (KeyValuePair<int, List<byte>> page in modifiedPages)
                        {
                            // The dictionary key is relative, so the firmware page number is the
                            // key plus SOSPageIdxMin; for example key 3 with a minimum index of 1
                            // writes page 4.
                            int index = dbInterop.SOSPageIdxMin + page.Key;

                            // The index must fit in a UInt16 for SetSOSMailboxPage and lie inside
                            // the mailbox range; returning here leaves pages already written in
                            // this loop in place, and the finally still releases the mutex.
                            if ((index < 0) || (index > UInt16.MaxValue) || (index > (dbInterop.SOSPageIdxMin + dbInterop.SOSNumPages)) || (index < dbInterop.SOSPageIdxMin))
                            {
                                LogWrapper.Logger.Error(string.Format("TryDumpMailboxToFlash: page index {0} out of range(valid range is from {1} to {2})!", index, dbInterop.SOSPageIdxMin, (dbInterop.SOSPageIdxMin + dbInterop.SOSNumPages - 1)));
                                return false;
                            }

                            byte[] pageData = page.Value.ToArray();
                            dbInterop.SetSOSMailboxPage((UInt16)index, pageData);

                            LogWrapper.Logger.Debug(string.Format("TryDumpMailboxToFlash: mailbox data on page {0} in flash storage has been updated successfully.", index));
                        }

                        LogWrapper.Logger.Info(string.Format("TryDumpMailboxToFlash: Completed flushing mailbox data successfully: {0} pages, {1} bytes, target flash storage capacity is {2} bytes.", modifiedPages.Count, modifiedPages.Count * dbInterop.SOSPageSize, mailboxSize));
                    }
                    else
                    {
                        LogWrapper.Logger.Error(string.Format("TryDumpMailboxToFlash: Failed to wait the signal to write mailbox within {0} seconds!", mailboxWritetimeout.TotalSeconds));
                    }
                }
                finally
                {
                    // The mutex is released only when WaitOne returned true, because releasing a
                    // mutex this thread does not own throws ApplicationException.
                    if (isSuccess)
                    {
                        _mut.ReleaseMutex();
                    }
                }
            }
            catch (Exception exception)
            {
                LogWrapper.Logger.Error("TryDumpMailboxToFlash: Exception occurs while dumping mailbox data to flash storage, details:" + exception);
                // Any exception, including one thrown while reading or paging, turns into a false
                // result.
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Fills all the parts of the mailbox storage with the ZERO value.
        /// </summary>
        /// <returns>
        /// The working result type indicates if the function is successful.
        /// It returns true on success, false on failure.
        /// </returns>
        public bool ResetFlashMailbox()
        {
            bool isSuccess = false;
            int mailboxSize = 0;
            byte[] buffer = null;

            // Clearing depends on GetMailboxSize, so a mailbox smaller than 4096 bytes is never
            // cleared.
            isSuccess = GetMailboxSize(out mailboxSize);

            if (!isSuccess)
            {
                // should never happen.
                LogWrapper.Logger.Fatal("ResetFlashMailbox failed since failed to get mailbox size!");
            }
            else
            {
                // Fill the buffer of the mailbox size with zero value.
                buffer = Enumerable.Repeat<byte>(0, mailboxSize).ToArray<byte>();

                // Dump to mailbox.
                isSuccess = DumpMailboxToFlash(buffer);

                LogWrapper.Logger.Info("ResetFlashMailbox succeeded!");
            }

            return isSuccess;
        }

        /// <summary>
        /// Executes the necessary steps to allow booting to the SOS in OTNB situation.
        /// 
        /// Note: Not implemented, because current BIOS will not use so many types.
        ///       We leave it to reserve this API to be used in the future.
        /// </summary>
        /// <returns>
        /// The operation return type indicates if the function completes successfully.
        /// It returns true on success, false on failure.
        /// </returns>
        public bool SetOneTimeNextBoot()
        {
            // Always reports success without touching the firmware.
            return true;
        }

        /// <summary>
        /// Using WMI interface to get the service tag of the target system.
        /// </summary>
        /// <returns>
        /// The string value indicates the system service tag.
        /// It is empty if the operation failed.
        /// </returns>
        public string GetServiceTag()
        {
            string srvTag = string.Empty;

            try
            {
                _mut.WaitOne();
                // Null-conditional access yields null when factory or SystemInfo is null.
                srvTag = factory?.SystemInfo?.GetServiceTag();
            }
            catch(AbandonedMutexException e)
            {
               LogWrapper.Logger.Error("DiagDriveBridge.GetServiceTag(): abandonedMutex exception: " + e);
            }
            catch (Exception exception)
            {
                srvTag = string.Empty;
                LogWrapper.Logger.Error(string.Format("DiagDriveBridge.GetServiceTag(): Exception occurs while get service tag. Detail:" + exception.ToString()));
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return srvTag;
        }

        /// <summary>
        /// Checks whether True OTB has been enabled.
        /// </summary>
        /// <returns>
        /// Return type indicates if the function completes successfully.
        /// </returns>
        public bool IsSosEnabled()
        {
            bool isEnabled = false;

            try
            {
                _mut.WaitOne();

                // A null factory or interop yields false rather than an exception.
                isEnabled = factory?.BiosInterop?.IsSosEnabled() ?? false;
            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.IsSosEnabled(): abandonedMutex exception: " + e);
            }
            catch(Exception exception)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.IsSosEnabled() Exception occurs: " + exception);
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return isEnabled;
        }

        /// <summary>
        /// Sets whether to enabled or disable the True OTB.
        /// </summary>
        /// <param name="enabled">Indicates whether to enabled or disable True OTB.</param>
        /// <returns>
        /// Return type indicates if the function completes successfully.
        /// </returns>
        public bool SetSosEnabled(bool enabled)
        {
            bool isEnabled = false;

            try
            {
                _mut.WaitOne();

                // The result is what the firmware call reports, not the requested value; false
                // when the factory or interop is null.
                isEnabled = factory?.BiosInterop?.SetSosEnabled(enabled) ?? false;
                LogWrapper.Logger.Info("Sos status is set to:" + enabled.ToString());

            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.SetSosEnabled(): abandonedMutex exception: " + e);
            }
            catch(Exception exception)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.SetSosEnabled() Exception occurs: " + exception);
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return isEnabled;
        }

        /// <summary>
        /// Checks whether BIOS Connect has been enabled.
        /// </summary>
        /// <returns>
        /// Return type indicates if the function completes successfully.
        /// </returns>
        public bool IsBIOSConnectEnabled()
        {
            bool isEnabled = false;

            try
            {
                _mut.WaitOne();

                // False when the factory or interop is null.
                isEnabled = factory?.BiosInterop?.IsBiosConnectedEnabled() ?? false;

            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.IsBIOSConnectEnabled(): abandonedMutex exception: " + e);
            }
            catch(Exception exception)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.IsBIOSConnectEnabled() Exception occurs: " + exception);
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            LogWrapper.Logger.Info("BiosConnected status is set to:" + isEnabled.ToString());

            return isEnabled;
        }

        /// <summary>
        /// Sets whether to enabled or disable the BIOS Connect environment.
        /// </summary>
        /// <param name="enabled">Indicates whether to enabled or disable BoisConnect.</param>
        /// <returns>
        /// Return type indicates if the function completes successfully.
        /// </returns>
        public bool EanbleBIOSConnected(bool enabled)
        {
            bool isEnabled = false;

            try
            {
                _mut.WaitOne();

                // The setter's result is only logged here; the value returned comes from the next
                // line.
                isEnabled = factory?.BiosInterop?.SetBiosConnectedEnabled(enabled) ?? false;

                LogWrapper.Logger.Debug(isEnabled ? "SetBiosConnectedEnabled success" : "SetBiosConnectedEnabled failure");

                isEnabled = factory?.BiosInterop?.IsBiosConnectedEnabled() ?? false;

                LogWrapper.Logger.Info("BiosConnected status is set to:" + enabled.ToString());

            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.EanbleBIOSConnected(): abandonedMutex exception: " + e);
            }
            catch(Exception exception)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.EanbleBIOSConnected() Exception occurs: " + exception);
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return isEnabled;
        }

        /// <summary>
        ///  The Launchpad/Full BC activation state.
        /// </summary>
        public enum BCActivateState : int
        {
            /// <summary>
            /// These numbers are cast directly to and from SystemHelper.BCActivateState, so they
            /// must match that enum value for value.
            /// </summary>
            DEACTIVATE = 0,
            LAUNCHPAD = 1,
            FULL = 2,
        }

        /// <summary>
        /// To get the Launcpad/Full BC state.
        /// </summary>
        /// <returns>
        /// return the BC state: DEACTIVATE/LAUNCHPAD/FULL
        /// </returns>
        public BCActivateState GetBCActivateState()
        {
            BCActivateState bcState = BCActivateState.DEACTIVATE;

            try
            {
                _mut.WaitOne();

                SystemHelper.BCActivateState? actState = factory?.BiosInterop?.GetBCActivateState();

                // When the nullable is empty, .Value throws InvalidOperationException, which is
                // caught below and leaves DEACTIVATE as the result.
                bcState = (BCActivateState)actState.Value;
            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.GetBCActivateState(): abandonedMutex exception: " + e);
            }
            catch(Exception exception)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.GetBCActivateState(): Exception occurs: " + exception);
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return bcState;
        }

        /// <summary>
        /// To set the Launcpad/Full BC state.
        /// </summary>
        /// <param name="state">set the state: DEACTIVATE/LAUNCHPAD/FULL</param>
        public void SetBCActivateState(BCActivateState state)
        {
            try
            {
                _mut.WaitOne();

                // The cast relies on the two enums sharing numeric values.
                factory?.BiosInterop?.SetBCActivateState((SystemHelper.BCActivateState)state);
            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.SetBCActivateState(): abandonedMutex exception: " + e);
            }
            catch(Exception exception)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.SetBCActivateState(): Exception occurs: " + exception);
            }
            finally
            {
                _mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// Using WMI interface to get the BIOS version.
        /// </summary>
        /// <returns>
        /// The string value indicates the BIOS version.
        /// It is empty if the operation failed.
        /// </returns>
        public string GetBiosVersion()
        {
            string biosVersion = string.Empty;

            try
            {
                _mut.WaitOne();

                biosVersion = factory?.SystemInfo?.GetBiosVersion();
            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.GetBiosVersion(): abandonedMutex exception: " + e);
            }
            catch (Exception exception)
            {
                biosVersion = string.Empty;
                // Only the exception message is logged here, not the stack trace.
                LogWrapper.Logger.Error(string.Format("DiagDriveBridge.GetBiosVersion(): Exception occurs while get bios version. Detail:" + exception.Message));
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return biosVersion;
        }

        /// <summary>
        /// Using WMI interface to get the SystemID.
        /// </summary>
        /// <returns>
        /// The string value indicates the system ID.
        /// It is empty if the operation failed.
        /// </returns>
        public string GetSystemID()
        {
            string sysId = string.Empty;

            try
            {
                _mut.WaitOne();

                sysId = factory?.SystemInfo?.GetBiosPlatformID();
            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.GetSystemID(): abandonedMutex exception: " + e);
            }
            catch (Exception exception)
            {
                sysId = string.Empty;
                LogWrapper.Logger.Error(string.Format("DiagDriveBridge.GetSystemID(): Exception occurs while get system ID. Detail:" + exception.ToString()));
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return sysId;
        }

        /// <summary>
        /// Using WMI interface to get the MotherboardPPID.
        /// </summary>
        /// <returns>
        /// The string value indicates the Motherboard PPID.
        /// It is empty if the operation failed.
        /// </returns>
        public string GetMotherboardPPID()
        {
            string motherboardPPID = string.Empty;

            try
            {
                _mut.WaitOne();

                // Null-conditional access yields null when factory or SystemInfo is null.
                motherboardPPID = factory?.SystemInfo?.GetMotherboardPPID();
            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.GetMotherboardPPID(): abandonedMutex exception: " + e);
            }
            catch (Exception exception)
            {
                motherboardPPID = string.Empty;
                LogWrapper.Logger.Error(string.Format("DiagDriveBridge.GetMotherboardPPID(): Exception occurs while get motherboard PPID. Detail:" + exception.ToString()));
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return motherboardPPID;
        }

        /// <summary>
        ///  To indicate the level of BIOS support.
        /// </summary>
        public enum BiosCapsLevel : int
        {
            /// <summary>
            /// Values rise with capability, and GetBiosCapsLevel checks the highest level first so
            /// a BIOS supporting both reports SupportBootToSOS.
            /// </summary>
            UnsupportedPrebootFlows = 0, // old BIOS, no support
            SupportPrebootFlows,     // BIOS support preboot flows(SecureMode, FullBootCampMode...)
            SupportBootToSOS,    // BIOS support boot to SOS
        }

        /// <summary>
        /// Query the BIOS support level.
        /// </summary>
        /// <returns>The BiosCapsLevel value</returns>
        public BiosCapsLevel GetBiosCapsLevel()
        {
            // Stays at the lowest level when neither check succeeds or any exception is thrown.
            BiosCapsLevel capsLevel = BiosCapsLevel.UnsupportedPrebootFlows;

            try
            {
                _mut.WaitOne();

                // Comparing with true treats a null result, from a missing factory or interop, as
                // unsupported.
                if(factory?.BiosInterop?.IsSupportBootToSOS() == true)
                {
                    capsLevel = BiosCapsLevel.SupportBootToSOS;
                }
                else if(factory?.BiosInterop?.IsSupportExcaliburPreboot() == true)
                {
                    capsLevel = BiosCapsLevel.SupportPrebootFlows;
                }

            }
            catch(AbandonedMutexException e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.GetBiosCapsLevel(): abandonedMutex exception: " + e);
            }
            catch(Exception e)
            {
                LogWrapper.Logger.Error("DiagDriveBridge.GetBiosCapsLevel(): " + e);
            }
            finally
            {
                _mut.ReleaseMutex();
            }

            return capsLevel;
        }

    }

    /// <summary>
    /// Indicate that an exception occurs when operationg on SecureNo.
    /// </summary>
    public class InvalidSecureNoException : Exception
    {
        /// <summary>
        /// Parameterless form for callers that have no message.
        /// </summary>
        public InvalidSecureNoException()
        {
        }

        public InvalidSecureNoException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying exception as InnerException.
        /// </summary>
        public InvalidSecureNoException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
