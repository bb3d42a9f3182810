/*
 * Runs once as a console tool that posts a single uninstall telemetry event and, for the agent
 * event, also uninstalls Instant Restore. Main calls the steps in a fixed order: Parse fills the
 * static option fields, Init mounts the requested partitions and starts the telemetry service,
 * TrySend posts the event, CleanInstantRestore removes snapshots, and TearDown unmounts. The
 * static fields carry state between these steps, and Init sets a mount field back to null when
 * mounting fails, so later steps fall back to local folders and skip the unmount.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

using LogWrapper;
using utilities;

using SOSDataContract;
using SOSDataContract.CommonEvent;

using TelemetryWrapper;

using TorritixExcaliburShare;

using CryptoUtilities;


namespace Excal
{
    public class PostOnce
    {
        /// <summary>
        /// Leading characters stripped from each argument, so "/d", "//d" and "d" all select the
        /// same option.
        /// </summary>
        protected static char[] _opt_delim = new char[] { '/' };

        /// <summary>
        /// Mount point given with /d; it stays null when the option is absent, has no value or
        /// fails to mount in Init.
        /// </summary>
        protected static string _ds_mp = null;
        protected static string _esp_mp = null;
        /// <summary>
        /// Event name from /v, compared case-sensitively in TrySend and CleanInstantRestore.
        /// </summary>
        protected static string _event = null;

        public static string usages_info = @"
        /d        TorritixSupport partition mount point
        /e        ESP mount point
        /v        Torritix SupportAssist Remediation event to send
        Supported events:
        RMAGENT   Uninstall agent
        RMPLUGIN  Uninstall plugin
         ";

        /// <summary>
        /// parses arguments used to start the app
        /// </summary>
        /// <param name="args"> the arguments with which to start the app
        /// </param>
        private static bool Parse(string[] args)
        {
            // With no arguments the usage text is printed and Logger is never initialized, so
            // nothing in this run may log.
            if (args == null || args.Length == 0)
            {
                Console.WriteLine("Usages:");
                Console.WriteLine(usages_info);
                return false;
            }

            try
            {
                string log_file = Path.Combine(MainOSContents.MainOSLogDir, "PostOnce.log");
                bool logDebug = !utilities.Utils.IsReleaseBuild();
                Logger.Init(log_file, null, logDebug);

                // Each option consumes the following argument as its value; an unknown option
                // consumes only itself, so its value is then read as an option. Example:
                // {"/D","X:\mnt","/v","RMAGENT"} sets _ds_mp to "X:\mnt" and _event to "RMAGENT".
                IEnumerator enumerator = args.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string s = Convert.ToString(enumerator.Current).TrimStart(_opt_delim);
                    switch (s.ToLower())
                    {
                        case "d":
                            // An option given as the last argument has no value, so its field
                            // stays null.
                            if (!enumerator.MoveNext()) break;
                            _ds_mp = Convert.ToString(enumerator.Current);
                            break;
                        case "e":
                            if (!enumerator.MoveNext()) break;
                            _esp_mp = Convert.ToString(enumerator.Current);
                            break;
                        case "v":
                            if (!enumerator.MoveNext()) break;
                            _event = Convert.ToString(enumerator.Current);
                            break;
                        default:
                            Logger.Debug(string.Format("Unknown option:{0}",s));
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Exception={0}",ex));
                return false;
            }

            // Returns true even when no event was given; TrySend then only logs an unknown event.
            return true;
        }

        private static void Init()
        {
            string ds_path=null;
            string bu_path = null;
            // Mounting is attempted only when the path is not an existing directory; an existing
            // path is kept as is and is still unmounted in TearDown.
            if (_ds_mp != null && !Directory.Exists(_ds_mp)) 
            {
                // Only the parent directory is created, leaving the mount point itself to the
                // mount call.
                Directory.CreateDirectory(Path.GetDirectoryName(_ds_mp));
                try
                {
                    PartitionHelper.mount_dellsupport(_ds_mp, null, true, null);
                }
                catch (Exception ex)
                {
                    Logger.Fatal(string.Format("Exception on mounting TorritixSupport {0} error: {1}", _ds_mp, ex.Message));
                    // Clearing the field makes the event and telemetry paths below use the local
                    // main OS folder and keeps TearDown from unmounting it.
                    _ds_mp = null;
                }
            }

            if (_esp_mp != null && !Directory.Exists(_esp_mp))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_esp_mp));
                try
                {
                    PartitionHelper.mount_esp(_esp_mp);
                }
                catch (Exception ex)
                {
                    Logger.Fatal(string.Format("Exception on mounting Esp {0} error: {1}", _esp_mp, ex.Message));
                    _esp_mp = null;
                }
            }

            //setup event path
            if (_ds_mp == null)
            {
                // ds_path and bu_path here are only logged; ds_path is overwritten below with the
                // telemetry folder.
                ds_path = Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, "telemetry\\events.xml");
            }
            else
            {
                ds_path = Path.Combine(_ds_mp, "telemetry\\events.xml");
            }
            bu_path = Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, "telemetry\\events.xml");

            Logger.Info(string.Format("Eventpath:{0}, EventBackuppath:{1},laststatus:{2},esp:{3}", ds_path, bu_path, TelemetryPathInfo.last_Event_fullpath_mainos, _esp_mp));

            //setup telemetry service
            if (_ds_mp == null)
            {
                ds_path = TelemetryPathInfo.TelemetryFolderInMainOS;
            }
            else
            {
                ds_path = Path.Combine(_ds_mp, "telemetry");
            }

            var configinfo = ConfigurationData.GetConfigData(CoreData.AppEnum.FIVEENHANCED, ds_path, Path.Combine(TelemetryPathInfo.LocalTelemetryFolderInMainOS, "logs\\Last_Posted.xml"));

            // The telemetry service must be initialized here before TrySend posts any event.
            TelemetryService.Instance.Init(TelemetryBackend.AgentEnum.FIVEENHANCED, configinfo);
        }

        private static void TrySend()
        {
            try
            {
                //post the event
                switch (_event)
                {
                    case "RMAGENT":
                        {
                            var ae = new AgentOperation(AppOperationBaseEvent.Operation.SELF_UNINSTALL);
                            ae.PostEvent();
                        }
                        break;
                    case "RMPLUGIN":
                        {
                            var ae = new PluginOperation(AppOperationBaseEvent.Operation.SELF_UNINSTALL);
                            ae.PostEvent();
                        }
                        break;
                    case "RMHELPAPP":
                        {
                            var ae = new HelpToolOperation(AppOperationBaseEvent.Operation.SELF_UNINSTALL);
                            ae.PostEvent();
                        }
                        break;
                    default:
                        Logger.Debug(string.Format("Unknown event={0}",_event));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so Main still goes on to
                // CleanInstantRestore.
                Logger.Error(string.Format("Exception={0}",ex));
            }
        }

        private static void TearDown()
        {
            //umount
            try
            {
                if (_ds_mp!=null)
                    PartitionHelper.umount_dellsupport(_ds_mp);
            }
            catch(Exception ex)
            {
                Logger.Error(string.Format("Exception={0}", ex));
            }
            try
            {
                if (_esp_mp != null)
                    PartitionHelper.umount_esp(_esp_mp);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Exception={0}", ex));
            }
        }

        private static void CleanInstantRestore()
        {
            // Snapshots are removed only for the agent uninstall event.
            if ("RMAGENT" != _event)
                return;

            //remove instant restore snapshots
            if(!UninstallInstantRestore())
            {
                Logger.Error("Failed to uninstall Instant Restore.");
            }
            
        }

        private static SmartRepairToolsWrapper.InstantRestoreWrapper InitInstantRestoreEngine()
        {
            // Replaces the first character of the full path with the drive letter. Example: drive
            // "D:\" and path "C:\Data\Config" give "D:\Data\Config"; a null drive drops the letter
            // entirely.
            string UpdateDriveLetter(string driveLetter, string currentPath)
            {
                return $"{driveLetter?.Substring(0,1) ?? string.Empty}{Path.GetFullPath(currentPath)?.Substring(1) ?? string.Empty}";
            }

            //log path
            var configPath = InstantRestore.InstantRestoreConfig.CONFIG_PATH;
            var logPath = InstantRestore.InstantRestoreConfig.LOG_PATH;
            // Root of the running Windows folder, so the configured paths are moved onto the
            // current system drive.
            var currentWindowsDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            configPath = UpdateDriveLetter(currentWindowsDrive, configPath);
            logPath = UpdateDriveLetter(currentWindowsDrive, logPath);

            if (!Directory.Exists(configPath)) Directory.CreateDirectory(configPath);
            if (!Directory.Exists(logPath)) Directory.CreateDirectory(logPath);

            var wrapper = SmartRepairToolsWrapper.InstantRestoreWrapper.GetInstance;
            wrapper.Setup(new InstantRestore.InstantRestoreLogger(logPath));
            var status = wrapper.SetupConfig(configPath);
            // On failure the method returns null, which UninstallInstantRestore treats as a failed
            // uninstall.
            if (status != SmartRepairToolsWrapper.SdsResults.Success)
            {
                Logger.Error($"Instant Restore: Failed to setup log for Instant Restore due to error: {status}");
                wrapper = null;
            }
            
            return wrapper;
        }

        /// <summary>
        /// Returns true only when the engine reports success for the uninstall; a missing install,
        /// a failed setup or an exception all give false.
        /// </summary>
        private static bool UninstallInstantRestore(bool force = true)
        {
            var retn = false;
            try
            {
                var wrapper = InitInstantRestoreEngine();

                if (wrapper == null)
                    return false;

                if (!wrapper.IsInstalled())
                {
                    Logger.Warn("Instant Restore: Needs not to uninstall because it is not installed!");
                    return retn;
                }

                // Only the root of the snapshots location is passed on, e.g. "D:\" for a location
                // under D:.
                var loc = Path.GetPathRoot(SmartRepairToolsWrapper.InstantRestoreWrapper.GetInstance.GetSnapshotsLocation());
                var status = wrapper.InitSnapshotsManagement(loc);
                if (status != SmartRepairToolsWrapper.SdsResults.Success)
                {
                    Logger.Error($"Instant Restore: Failed to init managment engine for Instant Restore due to error: {status}!");
                    return false;
                }

                status = wrapper.Uninstall(loc, force);
                retn = (status == SmartRepairToolsWrapper.SdsResults.Success);

                Logger.Info($"Instant Restore: uninstallation returned: {status}.");
            }
            catch (Exception ex)
            {
                Logger.Error("Instant Restore: Failed to uninstall Instant Restore due to error: " + ex);
            }
            return retn;
        }

        /// <summary>
        /// Parse returning false exits before TearDown, which is harmless because nothing has been
        /// mounted yet. Any other exception is logged and TearDown still runs.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                if (!Parse(args))
                    return;

                // TLS defaults are set before Init so the telemetry service starts with them.
                CryptoUtils.SetupDefaultTLSConfiguration();

                Init();

                TrySend();

                CleanInstantRestore();
            }
            catch(Exception ex)
            {
                Logger.Error(string.Format("Exception={0}", ex));
            }
            TearDown();
        }
    }
}
