/*
 * Periodically restores recovery WIM images that have gone missing. A single lazily created
 * instance reads the interval from settings and decides once which partitions to check. After
 * Start, its timer handler skips work while the check is disabled or a previous run is still in
 * progress. For each enabled partition that has a ready copy on disk, the check mounts the
 * partition at a shared recovery folder and copies the ready image in when the target image is
 * absent. It deletes the ready copy after a successful copy and attempts an unmount after each
 * check.
 */
using TorritixExcaliburShare;
using System;
using System.IO;
using System.Timers;
using utilities;

namespace PrisaRix
{
    public class WimHealthHelper : IDisposable
    {
        private static readonly object syncLock = new object();

        /// <summary>
        /// Both partitions mount at this same folder, but one handler run checks them one after the
        /// other.
        /// </summary>
        private static string wimRecoveryMP = Path.Combine(MainOSContents.ExcaliburDataFolder, "recovery");

        private static WimHealthHelper instance;

        /// <summary>
        /// Double-checked locking creates the instance once and takes the lock only while the
        /// instance is still null.
        /// </summary>
        public static WimHealthHelper GetInstance()
        {
            if (instance == null)
            {
                lock (syncLock)
                {
                    if (instance == null)
                        instance = new WimHealthHelper();
                }
            }
            return instance;
        }

        /// <summary>
        /// The default interval is 30 minutes (1,800,000 ms).
        /// </summary>
        private int interval = 1800000;

        private Timer _timer;

        private bool checkSos;

        private bool checkWre;

        /// <summary>
        /// The flags are ints so that Interlocked.Exchange can write them, and readers convert them
        /// to bool.
        /// </summary>
        private int _isDisabled = 0;

        private int _isInProgress = 0;

        private WimHealthHelper()
        {
            LoadConfiguration();
            _timer = new Timer();
            _timer.Interval = interval;
            _timer.Elapsed += _timer_Elapsed;
            // Partition presence is decided once here, so a partition that appears later is not
            // checked by this instance.
            checkSos = PartitionHelper.IsTorritixSupportPartitionExist(SOSProfile.dsp_wim_check_paths);
            checkWre = PartitionHelper.IsWinREPartitionExist(SOSProfile.wre_wim_check_paths);
            // The check starts enabled, but nothing runs until Start starts the timer.
            DisableWimHealthCheck(false);
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            bool curDisabled = Convert.ToBoolean(_isDisabled);
            bool curInProgress = Convert.ToBoolean(_isInProgress);
            if (curDisabled || curInProgress)
                return;

            try
            {
                // The in-progress mark makes a later Elapsed callback return early while this run
                // continues. The finally block clears it even if the check throws.
                System.Threading.Interlocked.Exchange(ref _isInProgress, 1);

                WimHealthCheck();
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Error(string.Format("_timer_Elapsed throw exception {0}", ex.Message));
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _isInProgress, 0);
            }
        }

        public void Start()
        {
            _timer.Start();
        }

        private void LoadConfiguration()
        {
            int intervalMin = SysWinSettingsParser.GetInstace().GetIntValue("wimhealthcheck.interval", -1);
            if (intervalMin > 0)
            {
                // A setting of 15 gives 900,000 ms. A missing value (-1) or any non-positive value
                // keeps the default.
                interval = intervalMin * 60 * 1000;//in ms
                LogWrapper.Logger.Info(string.Format("Loaded {0} interval value from setting for wim health check", intervalMin));
            }
        }

        private void WimHealthCheck()
        {
            if (checkSos)
                Check(WimScanner.SosWimReadyFullPath, PartitionHelper.CompID.SOS);
            if (checkWre)
                Check(WimScanner.WreWimReadyFullPath, PartitionHelper.CompID.WINRE);
        }

        private void Check(string readyPath, PartitionHelper.CompID partitionID)
        {
            string currentWimPath = string.Empty;
            try
            {
                // Without a ready copy there is nothing to restore, but the finally block still
                // attempts the unmount.
                if (!File.Exists(readyPath))
                    return;

                switch (partitionID)
                {
                    case PartitionHelper.CompID.SOS:
                        PartitionHelper.mount_dellsupport(wimRecoveryMP, null, true, SOSProfile.dsp_wim_check_paths);
                        currentWimPath = Path.Combine(wimRecoveryMP, WimScanner.SosWimRelPath);
                        break;
                    case PartitionHelper.CompID.WINRE:
                        PartitionHelper.mount_wre(wimRecoveryMP, SOSProfile.wre_wim_check_paths);
                        currentWimPath = Path.Combine(wimRecoveryMP, WimScanner.WreWimRelPath);
                        break;
                }

                // A target image that exists is left untouched; only a missing one is restored.
                if (!File.Exists(currentWimPath))
                {
                    if (File.Exists(readyPath))
                    {
                        if (!(FileUtils.CopyFileQuietly(readyPath, currentWimPath)))
                        {
                            LogWrapper.Logger.Warn(string.Format("Failed to recover target wim: {0}", currentWimPath));
                        }
                        else if (FileUtils.DeleteFileQuietly(readyPath))
                        {
                            LogWrapper.Logger.Info(string.Format("Recovered target wim: {0} and deleted ready wim {1}", currentWimPath, readyPath));
                        }
                    }
                    else
                    {
                        LogWrapper.Logger.Fatal(string.Format("No ready wim found to recovery: {0}", currentWimPath));
                    }

                }
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal(string.Format("Failed to run health check target wim {0} - {1}", currentWimPath, ex.Message));
            }
            finally
            {
                // This runs on every path, including the early return above.
                PartitionHelper.TryUnmountPartition(partitionID, wimRecoveryMP);
            }
        }

        public void DisableWimHealthCheck(bool disabled)
        {
            System.Threading.Interlocked.Exchange(ref _isDisabled, Convert.ToInt32(disabled));
            LogWrapper.Logger.Info(string.Format("wim health check is {0}", disabled ? "disabled" : "enabled"));
        }

        public bool IsInProgress()
        {
            return Convert.ToBoolean(_isInProgress);
        }

        /// <summary>
        /// The timer is stopped before it is disposed, and any exception is logged rather than
        /// thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _timer?.Stop();
                _timer?.Dispose();
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal("aborting wim health check exception" + ex.Message);
            }
        }
    }
}
