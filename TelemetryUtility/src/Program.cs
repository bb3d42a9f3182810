/*
 * Runs one telemetry session, but only when the Windows service named by
 * MainOSContents.WinServiceAppName is uninstalled or has its start mode set to Disabled, and when
 * posting is not turned off. Main sets up logging, TLS and a global exception handler, then exits
 * early if another copy from the same executable path is already running. It takes the name and
 * version from the entry assembly or from the arguments, then calls ProcessTelemetry.
 * ProcessTelemetry initializes TelemetryService, runs the common event and blocks until the
 * service stops. A background TelemetrySendTimes thread can force that stop, using the static
 * maxSendTimes that Main sets before the thread starts.
 */
namespace TelemetryUtility
{
    using LogWrapper;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Threading;
    using TorritixExcaliburShare;
    using SOSDataContract;
    using TelemetryWrapper;
    using utilities;
    using CryptoUtilities;
    class Program
    {
        private static readonly string LogFileName = Path.Combine(MainOSContents.MainOSLogDir, "TelemetryUtility.log");
        static TelemetryService telemetryservice = null;
        /// <summary>
        /// Send cap read by the background TelemetrySendTimes thread; zero or a negative value
        /// means no cap.
        /// </summary>
        private static int maxSendTimes = 0;
        private static String _name = "TelemetryUtilityTest";
        private static String _version = "3.0";
        static void Main(string[] args)
        {
            // The last argument is true only for non-release builds.
            Logger.Init(LogFileName, null,(!Utils.IsReleaseBuild()));
            CryptoUtils.SetupDefaultTLSConfiguration();

            //Setup unhandled exception catch
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHelper.GlobalExceptionHandler);

            //Check the running times
            // A count above 1 means another copy from the same path is already running. This one
            // exits with a distinct code after a short pause.
            if (getLauchedTimes() > 1)
            {               
                Console.WriteLine("TelemetryUtility second exit");                
                Thread.Sleep(3000);
                Environment.Exit(-123002);                
                return;
            }

            // The assembly's name and version are the defaults, and they are replaced only when at
            // least three arguments are given.
            AssemblyName an = Assembly.GetEntryAssembly().GetName();
            _name =  an.Name;
            _version = an.Version.ToString();

            Console.WriteLine("TelemetryUtility start");
            Logger.Info("TelemetryUtility start");

            if (args.Length != 0)
            {
                try
                {
                    // For example, the arguments "Agent 1.2 5" give name Agent, version 1.2 and a
                    // cap of 5 sends; one or two arguments are ignored apart from the log line.
                    if (args.Length >= 3)
                    {
                        _name = args[0];
                        _version = args[1];
                        // If parsing fails, maxSendTimes is set to 0, which turns the send cap off.
                        // Name and version are still replaced even then.
                        int.TryParse(args[2], out maxSendTimes);

                    }
                    else
                    {
                        Logger.Info(string.Format("TelemetryUtility args Pars Error, Use default values"));
                    }
                }
                catch (Exception e )
                {
                    Logger.Error(string.Format("TelemetryUtility args Pars Error:{0}", e.Message));
                }                             
            }


            ProcessTelemetry();

        }

        public static void ProcessTelemetry()
        {
            ServiceController sc = null;
            bool bTelemetryEnabled = false;
            // Telemetry is enabled only if the service is missing or its StartMode is exactly
            // "Disabled"; any other start mode skips the whole session.
            if (ServiceHelper.GetService(MainOSContents.WinServiceAppName,out sc))
            {
                // StartMode is read through the WMI Win32_Service class, using the service name in
                // the object path.
                ManagementObject service = new ManagementObject(string.Format("Win32_Service.Name='{0}'", MainOSContents.WinServiceAppName));
                // This is an exact, case-sensitive comparison with the WMI string value.
                if ("Disabled".Equals(service.GetPropertyValue("StartMode")))
                {
                    bTelemetryEnabled = true;
                    Logger.Info(string.Format("{0} is Disable start Telemetry",MainOSContents.WinServiceAppName));
                }
                else
                {
                    Logger.Info(string.Format("{0} is not Disable start Telemetry", MainOSContents.WinServiceAppName));
                }
            }
            else
            {
                bTelemetryEnabled = true;
                Logger.Info(string.Format("{0} is Uninstalled, start Telemetry",MainOSContents.WinServiceAppName));
            }

            if (bTelemetryEnabled)
            {
                Logger.Info(string.Format("{0} is enable ",MainOSContents.WinServiceAppName));

                if (!Utils.ShouldDisableTelemetryPosting())
                {

                    Logger.Info("StartPlatinumService");


                    TelemetryUtils telemetryutil = Singleton<TelemetryUtils>.Instance;
                    string event_path = telemetryutil.GetEventPath();
                    try
                    {
                        // The event folder is created before the configuration is built from that
                        // path.
                        if (!Directory.Exists(event_path))
                        {
                            Directory.CreateDirectory(event_path);
                            Logger.Info("create folder for telemetry: " + event_path);
                        }

                        IDictionary<string, string> data = ConfigurationData.GetConfigData(CoreData.AppEnum.SupportAssist,
                                    event_path, TelemetryPathInfo.last_Event_fullpath_mainos);

                        TelemetryService.Instance.Init(TelemetryBackend.AgentEnum.Support_Assist,
                                               data);                        
                        
                        Thread.Sleep(1000);

                        telemetryutil.RunCommonEvent();

                        // As a background thread, it does not keep the process alive once
                        // WaitToStop returns.
                        Thread checkstop = new Thread(TelemetrySendTimes);
                        checkstop.IsBackground = true;
                        checkstop.Start();

                        Logger.Info("TelemetryUtility wait to stop");
                        Console.WriteLine("TelemetryUtility wait to stop");
                        // Blocks until the telemetry service stops, either by itself or through
                        // Stop called from TelemetrySendTimes.
                        TelemetryWrapper.TelemetryService.Instance.WaitToStop(true);                        
                    }
                    catch (Exception ex)
                    {                        
                        Logger.Error("TelemetryUtility error: " + ex);
                    }
                    // Reached both after a normal return and after a caught exception, so
                    // StopFromUtility runs in either case.
                    telemetryutil.StopFromUtility();
                }
            }
            else
            {
                Logger.Info(string.Format("Skip TelemetryUtility", MainOSContents.WinServiceAppName));
            }
               
        }


        /// <summary>
        /// Polls the service's send count once a second and stops the service when the count goes
        /// strictly above the cap. With a cap of 5, Stop is called once GetSendTime returns 6. The
        /// loop never runs when the cap is zero or negative. Because the cap is not changed inside
        /// the loop, it ends only through the break or when the process exits.
        /// </summary>
        public static void TelemetrySendTimes()
        {

            while (maxSendTimes > 0)
            {
                if (TelemetryWrapper.TelemetryService.Instance.GetSendTime() > maxSendTimes)
                {
                    TelemetryWrapper.TelemetryService.Instance.Stop();
                    Logger.Info("DUPlugin Telemetry tries to max time " + maxSendTimes);
                    break;
                }
                Thread.Sleep(1000);
            }
            

        }

        /// <summary>
        /// Counts the running processes with this process's name whose main module path matches
        /// this executable, ignoring case. The current process is included, so a lone instance
        /// returns 1.
        /// </summary>
        private static int getLauchedTimes()
        {
            Process[] pArray = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
            string me_exe = System.Windows.Forms.Application.ExecutablePath;
            int me_process = 0;
            foreach (Process p in pArray)
            {
                // A process whose MainModule cannot be read throws here; it is skipped and not
                // counted.
                try
                {                                        
                    if (Utils.isStringEqualIgoreCase(me_exe,p.MainModule.FileName))
                    {
                        me_process++;
                    }                    
                }
                catch (Exception){}
            }
            Logger.Debug(String.Format("{0} Lauched times:{1}, Exe:{2}", Process.GetCurrentProcess().ProcessName, me_process, me_exe));

            return me_process;
        }

    }
}
