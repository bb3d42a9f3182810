using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Deployer
{
    /// <summary>
    /// Progress of a deployment: the program being installed, the remaining time and at the end
    /// the result. Deploy calls it from its worker thread, so every public method hands its work
    /// to this window's dispatcher. In silent mode the window is never shown, and it closes itself at
    /// the end so the application can exit.
    /// </summary>
    public partial class UpdatingWindow : Window
    {
        private readonly WindowHelper _windowHelper;
        private readonly DispatcherTimer _countDownTimer;
        private bool _isSilentMode;
        private int _totalSeconds = 1;
        private int _remainingSeconds;
        private int _remainingSecondsAfterStage;

        public UpdatingWindow()
        {
            InitializeComponent();
            _windowHelper = new WindowHelper(this);
            this.FlowDirection = App.Direction;
            TitleLabel.Content = WindowHelper.GetWindowTitleString();
            NoticeUpdatingTB.Text = Resx.Resources.Updating_NoticeUpdatingTBText;
            UpdatingProgramLabel.Content = Resx.Resources.Updating_UpdatingProgramLabelContent;
            RemainedTimeTipLabel.Content = Resx.Resources.Updating_RemainedTimeTipLabelContent;
            UpdateResultNoticeOKBtn.Content = Resx.Resources.Result_UpdateResultNoticeOKBtnContent;
            _countDownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countDownTimer.Tick += OnCountDown;
        }

        /// <summary>
        /// Shows the window unless silent. Called on the UI thread before the worker starts.
        /// </summary>
        public void RunInSilentMode(bool isSilentMode)
        {
            _isSilentMode = isSilentMode;
            if (!_isSilentMode)
            {
                Show();
            }
        }

        /// <summary>
        /// A stage starts: totalSec is the whole estimate, remainingNow what is left of it now,
        /// and the countdown stops at remainingAfter, what is left once this stage is done.
        /// </summary>
        public void InstallationStart(string name, int totalSec, int remainingNow, int remainingAfter)
        {
            LogWrapper.Logger.Info(string.Format("UpdatingWindow.InstallationStart {0} total:{1} now:{2} after:{3}", name, totalSec, remainingNow, remainingAfter));
            RunOnUI(() =>
            {
                _totalSeconds = Math.Max(totalSec, 1);
                _remainingSeconds = Math.Max(remainingNow, 0);
                _remainingSecondsAfterStage = Math.Max(remainingAfter, 0);
                SetProgramLabel(name);
                ShowRemainingTime();
                _countDownTimer.Start();
            });
        }

        public void UpdateProgramLabelContent(string content)
        {
            RunOnUI(() => SetProgramLabel(content));
        }

        /// <summary>
        /// Shows the result and the OK button that closes the window; in silent mode closes it.
        /// </summary>
        public void InstallationEnd(bool success)
        {
            LogWrapper.Logger.Info("UpdatingWindow.InstallationEnd success:" + success);
            if (_isSilentMode)
            {
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }
            RunOnUI(() =>
            {
                _countDownTimer.Stop();
                if (success)
                {
                    _remainingSeconds = 0;
                    ShowRemainingTime();
                }
                ResultTextLabel.Text = success ? Resx.Resources.Result_ResultTextLabelTextSucceeded : Resx.Resources.Result_ResultTextLabelTextFailed;
                ResultTextLabel.Visibility = Visibility.Visible;
                UpdateResultNoticeOKBtn.Visibility = Visibility.Visible;
            });
        }

        private void RunOnUI(Action action)
        {
            if (_isSilentMode)
            {
                return;
            }
            Dispatcher.BeginInvoke(action);
        }

        private void SetProgramLabel(string content)
        {
            UpdatingProgramLabel.Content = Resx.Resources.Updating_UpdatingProgramLabelContent + " " + content;
        }

        private void OnCountDown(object sender, EventArgs e)
        {
            if (_remainingSeconds > _remainingSecondsAfterStage)
            {
                _remainingSeconds--;
                ShowRemainingTime();
            }
        }

        private void ShowRemainingTime()
        {
            RemainedTimeLabel.Content = string.Format("{0} {1} {2} {3}",
                _remainingSeconds / 60, Resx.Resources.Updating_RemainedTimeTipMinLabelContent,
                _remainingSeconds % 60, Resx.Resources.Updating_RemainedTimeTipSecondLabelContent);
            UpdatingProgressBar.Value = Math.Max(0, _totalSeconds - _remainingSeconds) * 100 / _totalSeconds;
        }

        private void OnResultOK(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnTitleMouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void OnTitleMouseUp(object sender, MouseButtonEventArgs e)
        {
            _windowHelper.OnDragMoveEnd();
        }
    }
}
