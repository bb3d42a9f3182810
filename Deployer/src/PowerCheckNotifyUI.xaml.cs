using System.Windows;

namespace Deployer
{
    /// <summary>
    /// Asks before updating on low battery. ShowDialog() is true only when the user continues;
    /// Cancel or closing the dialog gives false.
    /// </summary>
    public partial class PowerCheckNotifyUI : Window
    {
        public PowerCheckNotifyUI()
        {
            InitializeComponent();
            NoticeTB.Text = Resx.Resources.PowerCheck_NoticeTBText;
            ContinueBtn.Content = Resx.Resources.PowerCheck_ContinueBtnContent;
            CancelBtn.Content = Resx.Resources.PowerCheck_CancelBtnContent;
            Title = WindowHelper.GetWindowTitleString();
            this.FlowDirection = App.Direction;
        }

        private void OnContinue(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
