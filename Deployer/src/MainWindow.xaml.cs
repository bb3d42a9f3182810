/*
 * Shows the welcome window that offers to deploy the update now or postpone it, and drives a
 * Deploy object built from the process command line. The constructor fills localised labels, the
 * estimated time in minutes and the postpone choices; a silent or no-UI run deploys at once.
 * Deploying hides the window, detaches the cancel handler, runs Deploy.ExecuteDeploy and closes.
 * Postponing maps the chosen period to a retry code, hands it to
 * Deploy.CreateRetryUpdateConfigResult and closes. Any other close calls Deploy.OnCancel, because
 * the Closing handler is removed only on the deploy and postpone paths.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Timers;

using utilities;

namespace Deployer
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps each localised postpone label to its period in milliseconds; the keys are what the
        /// combo box lists.
        /// </summary>
        Dictionary<String, int> _postponePeriods;
        private const int WRONG_PARAMETER_MESSAGE_TIMEOUT_MS = 10000;
        private System.Timers.Timer _postponeDeployTimer;
        private WindowHelper _windowHelper;
        private Deploy _deploy;
        private object _lock = new object();

        /// <summary>
        /// A silent or no-UI run deploys straight from the constructor; otherwise the window waits
        /// for the user to update now or postpone. A WrongParameterException from Deploy
        /// reports an abort code, shows an error box that closes itself after 10 seconds, and
        /// closes the window.
        /// </summary>
        public MainWindow()
        {
            // Unlike StartupEventArgs.Args, this array also holds the executable path as its first
            // element.
            String[] args = Environment.GetCommandLineArgs();
            try
            {
                InitializeComponent();
                ActionExplainLabel.IsReadOnly = true;
                _windowHelper = new WindowHelper(this);

                // Built before LoadLocalResouce, which reads the whole deployment time from it.
                _deploy = new Deploy(args);
                LoadLocalResouce();	

                this.FlowDirection = App.Direction;				
                // Any close while this handler is attached is reported to Deploy as a cancel.
                this.Closing += new System.ComponentModel.CancelEventHandler(OnUserCancel);

                if (_deploy.IsSilentMode() || _deploy.IsNoUIMode())
                {
                    executeDeploy();
                }
            }
            catch (WrongParameterException ex)
            {
                // OnCancel
                xmlhelper.Result.InstallResultCode code = xmlhelper.Result.InstallResultCode.WINDOWS_RECEIVED_CALL_TO_ABORT;

                WindowHelper.NotifyError(code);
                
                WindowHelper.ShowAutoCloseMessageBox(ex.Message, "Wrong parameter", WRONG_PARAMETER_MESSAGE_TIMEOUT_MS, NativeWrapper.WinAPI.MsgBoxStyle.MB_ICONERROR);

                // If Deploy's constructor threw, the Closing handler is not attached yet, so this
                // Close does not reach OnCancel.
                Close();
            }
        }

        private void LoadLocalResouce()
        {			
            String welcome_buttonLabel_UpdateNow = Resx.Resources.Welcom_UpdateNowBtnLabel;
            String welcome_buttonLabel_OrUpdateLater = Resx.Resources.Welcom_OrUpdateLaterLableContent;
            String welcome_buttonLabel_UpdateLater = Resx.Resources.Welcom_PostponeUpdateBtnLabel;
            String title = WindowHelper.GetWindowTitleString();

            UpdateNowBtn.Content = welcome_buttonLabel_UpdateNow;
            OrUpdateLaterLable.Content = welcome_buttonLabel_OrUpdateLater;
            PostponeUpdateBtn.Content = welcome_buttonLabel_UpdateLater;
            TitleLabel.Content = title;
            			
            int whole_deployment_time_seconds = 0;
            _deploy.GetWholeDeploymentTimeSeconds(out whole_deployment_time_seconds);
            // Rounds up to whole minutes: 61 seconds gives (61 + 59) / 60 = 2, 60 gives 1, and 0
            // gives 0.
            int whole_deployment_time_minutes = (whole_deployment_time_seconds + 59) / 60;
            String strActionExplainLabel = String.Format(Resx.Resources.Welcom_ActionExplainLabelContent, whole_deployment_time_minutes);
            ActionExplainLabel.Text = strActionExplainLabel;

            String welcome_PostponePeriod30min = Resx.Resources.Welcom_period_30mins;
            String welcome_PostponePeriod1Hour = Resx.Resources.Welcom_period_1hour;
            String welcome_PostponePeriod2Hour = Resx.Resources.Welcom_period_2hours;

            // The values are 30, 60 and 120 minutes in milliseconds. Because the keys are
            // localised text, two translations that matched would make the initializer's Add throw
            // an ArgumentException.
            _postponePeriods = new Dictionary<string, int> {{ welcome_PostponePeriod30min, 1800000 },  
		                                             {  welcome_PostponePeriod1Hour, 3600000 },
		                                             {  welcome_PostponePeriod2Hour, 3600000*2 }};
            foreach(KeyValuePair<String, int> item in _postponePeriods)
            {
                PostponePeriodCombo.Items.Add(item.Key);
            }
            // Selecting the first entry keeps SelectedItem set when the user postpones without
            // choosing a period.
            PostponePeriodCombo.SelectedIndex = 0;			
        }

        private const String _period30min = "Welcom_period_30mins";
        private const String _period60min = "Welcom_period_1hour";
        private const String _period2hour = "Welcom_period_2hours";
        private void OnUserCancel(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _deploy.OnCancel();
        }
        private void executeDeploy()
        {
            // Hidden for the whole deployment. OnUserCancel is removed before Close so a finished
            // deployment is not reported as a cancel; a new delegate removes the attached one
            // because delegates with the same target and method compare equal.
            Hide();
            this.Closing -= new System.ComponentModel.CancelEventHandler(OnUserCancel);
            _deploy.ExecuteDeploy();
            Close();
        }        

        private void OnStartDeploy(object sender, RoutedEventArgs e)
        {
            executeDeploy();            
        }

        private void OnPostponeDeployment(object sender, RoutedEventArgs e)
        {
            // The chosen label is mapped to a retry code by comparing it with the current
            // localised strings. 30 minutes gives RETRY_AFTER_30M, one hour
            // RETRY_AFTER_60M, two hours RETRY_AFTER_120M. Any other text
            // keeps RETRY_AFTER_120M.
            String strPostpone = (String)PostponePeriodCombo.SelectedItem;
            xmlhelper.Result.InstallResultCode code = xmlhelper.Result.InstallResultCode.RETRY_AFTER_120M;

            LogWrapper.Logger.Info("user delay :" + strPostpone);
            // Detached before Close so that postponing is not also reported to Deploy as a cancel.
            this.Closing -= new System.ComponentModel.CancelEventHandler(OnUserCancel);
            if (strPostpone == Resx.Resources.Welcom_period_30mins)
            {
                code = xmlhelper.Result.InstallResultCode.RETRY_AFTER_30M;
            }
            else if (strPostpone == Resx.Resources.Welcom_period_1hour)
            {
                code = xmlhelper.Result.InstallResultCode.RETRY_AFTER_60M;
            }
            else if (strPostpone == Resx.Resources.Welcom_period_2hours)
            {
                code = xmlhelper.Result.InstallResultCode.RETRY_AFTER_120M;
            }
            else
            {
                LogWrapper.Logger.Fatal("invalide retryCode.");
            }            
            // The enum name, such as RETRY_AFTER_30M, is passed as text; a failure is only logged
            // and the window closes anyway.
            if(!_deploy.CreateRetryUpdateConfigResult(code.ToString()))
            {
                LogWrapper.Logger.Info("build deploy result for retry update fail.");
            }
            Close();
        }

        private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
        {
             // DragMove needs the left mouse button held down and throws InvalidOperationException
             // otherwise.
             DragMove();
        }

        private void OnTitleMouseUp(object sender, MouseButtonEventArgs e)
        {
            _windowHelper.OnDragMoveEnd();
        }
    }
}
