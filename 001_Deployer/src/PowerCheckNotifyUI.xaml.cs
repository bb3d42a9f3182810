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
            Title = WindowHelper.GetWindowTitleString();
            this.FlowDirection = App.Direction;
        }

        private void OnContinue(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
