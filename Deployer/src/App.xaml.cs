/*
 * Starts the deployer. The constructor takes the resource culture from the current thread, starts
 * logging (debug output unless the build is a release build) and records right-to-left layout for
 * windows to read. On startup, handlers for unhandled exceptions are hooked first. A process
 * without administrator rights then relaunches itself through the shell's elevation prompt with
 * its arguments re-quoted, waits for that copy and exits with its exit code. An elevated process
 * may attach a debugger and then goes on with normal WPF startup. Startup errors are logged, not
 * rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;

using utilities;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using TorritixExcaliburShare;

namespace Deployer
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Built once when the class is first used, so the constructor's Logger.Init always writes
        /// under the MainOS log folder.
        /// </summary>
        internal static readonly string DeployerLogFileName = Path.Combine(MainOSContents.MainOSLogDir, "Deployer.log");

        /// <summary>
        /// Static so windows can read it; MainWindow copies it into its own FlowDirection, so this
        /// constructor has to set it before any window is built.
        /// </summary>
        internal static FlowDirection Direction = FlowDirection.LeftToRight;
        public App()
        {
            // Set before any Resx string is read, so every lookup in the process follows the
            // thread's culture.
            Resx.Resources.Culture = System.Threading.Thread.CurrentThread.CurrentCulture;

            bool debugMode = !Utils.IsReleaseBuild();
            LogWrapper.Logger.Init(DeployerLogFileName, null, debugMode);
            LogWrapper.Logger.Debug(System.Threading.Thread.CurrentThread.CurrentCulture.ToString());
            if (Resx.Resources.Culture.TextInfo.IsRightToLeft)
            {
                Direction = FlowDirection.RightToLeft;
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Used only for the log line below; arguments are joined with spaces and not quoted,
            // unlike the relaunch in ElevatePrivilege.
            StringBuilder arguments = new StringBuilder(" ");
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(ExceptionHelper.GlobalExceptionHandler);
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(ExceptionHelper.App_DispatcherUnhandledException);

            if (e.Args != null)
            {
                foreach (String arg in e.Args)
                {
                    arguments.Append(" "+arg);
                }
            }
            bool isAdmin = Utils.IsAdministrator();
            LogWrapper.Logger.Info("OnStartup() isAdmin:" + isAdmin.ToString() + ", Param:" + arguments.ToString());
            try
            {
                if (!isAdmin)
                {
                    // ElevatePrivilege ends the process with Environment.Exit, so base.OnStartup
                    // never runs in this instance and it shows no window.
                    ElevatePrivilege(e);
                }
                else
                {
                    ExcalDebugSwitcher.AttachToDebugger(
                        UpdaterUtils.ShouldDeployerAttachToDebugger());

                    base.OnStartup(e);
                }
            }
            catch(Exception ex)
            {
                LogWrapper.Logger.Error("Deployer App run error: " + ex);
            }
        }

        static private void ElevatePrivilege(StartupEventArgs e)
        {
            ProcessStartInfo start = new ProcessStartInfo();
            start.UseShellExecute = true;
            start.WorkingDirectory = Environment.CurrentDirectory;
            start.FileName = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            StringBuilder arguments = new StringBuilder(" ");
            foreach (string s in e.Args)
            {
                string argument;
                // An empty argument, or one with a space, tab, newline or quote, is quoted to stay one
                // argument, by the Windows rules: backslashes before a quote or before the closing
                // quote are doubled and a quote is escaped; a b\ becomes "a b\\", a"b becomes "a\"b".
                if(s.Length == 0 || s.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) >= 0)
                {
                    argument = "\"" + Regex.Replace(Regex.Replace(s, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", @"$1$1") + "\"";
                }
                else
                {
                    argument = s;
                }
                arguments.Append(" " + argument);
            }
            start.Arguments = arguments.ToString();
            // The runas verb works only with UseShellExecute set, and makes Windows ask for
            // elevation before starting the copy.
            start.Verb = "runas";

            Process myProcess = null;
            // Stays the authority error when Process.Start returns null and no exit code can be
            // read.
            int exitCode = (int)xmlhelper.Result.InstallResultCode.FAIL_AUTHORITY_ERROR;
            try
            {
                myProcess = Process.Start(start);
                if (myProcess != null)
                {
                    myProcess.WaitForExit();
                    exitCode = myProcess.ExitCode;
                }
            }
            catch (System.ComponentModel.Win32Exception w32ex)
            {
                // User denied to elevate
                LogWrapper.Logger.Warn(" Win32Exception:" + w32ex);
                exitCode = (int)xmlhelper.Result.InstallResultCode.FAIL_AUTHORITY_ERROR;
            }
            catch (Exception ex)
            {
                LogWrapper.Logger.Fatal(" Fail to elevate privileg! Exception=" + ex);
                exitCode = (int)xmlhelper.Result.InstallResultCode.FAIL_UNKNOWN;
            }

            LogWrapper.Logger.Info("ElevatePrivilege() exit: " + exitCode);
            // Ends the process at once with the elevated copy's exit code, or with the failure
            // code set above.
            Environment.Exit(exitCode);
        }
    }
}
