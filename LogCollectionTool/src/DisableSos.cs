/*
 * Confirmation dialog for turning the SOS off. Disable, also reached with Enter through
 * AcceptButton, asks DiagDriverBridge to clear the setting, logs the answer and shows the matching
 * message. Cancel or Escape closes with DialogResult.Cancel and changes nothing.
 */
using System;
using System.Windows.Forms;
using LogWrapper;
using Mailbox;

namespace LogCollectionTool
{
    /// <summary>
    /// Asks for confirmation, turns the SOS off in the BIOS (DA token through DiagDriverBridge) and
    /// tells whether the BIOS accepted it.
    /// </summary>
    public class DisableSos : Form
    {
        private Label MessageLabel;
        private Button DisableBtn;
        private Button CancelBtn;

        public DisableSos()
        {
            InitializeComponent();
        }

        private void DisableBtn_Click(object sender, EventArgs e)
        {
            bool isDone = DiagDriverBridge.Instance.SetSosEnabled(false);
            Logger.Info("DisableSos SetSosEnabled(false) returned " + isDone);
            MessageBox.Show(LogExportForm.GetApplicationResource(isDone ? "DISABLE_SOS_DONE" : "DISABLE_SOS_FAILED"), this.Text);
            // After a failure the dialog stays open, so Disable can be tried again.
            if (isDone)
            {
                this.Close();
            }
        }

        private void InitializeComponent()
        {
            this.MessageLabel = new System.Windows.Forms.Label();
            this.DisableBtn = new System.Windows.Forms.Button();
            this.CancelBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // MessageLabel
            // 
            this.MessageLabel.Location = new System.Drawing.Point(12, 12);
            this.MessageLabel.Name = "MessageLabel";
            this.MessageLabel.Size = new System.Drawing.Size(336, 48);
            this.MessageLabel.Text = LogExportForm.GetApplicationResource("DISABLE_SOS_QUESTION");
            // 
            // DisableBtn
            // 
            this.DisableBtn.Location = new System.Drawing.Point(168, 72);
            this.DisableBtn.Name = "DisableBtn";
            this.DisableBtn.Size = new System.Drawing.Size(86, 28);
            this.DisableBtn.Text = LogExportForm.GetApplicationResource("DISABLE_SOS_BUTTON");
            this.DisableBtn.Click += new System.EventHandler(this.DisableBtn_Click);
            // 
            // CancelBtn
            // 
            this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelBtn.Location = new System.Drawing.Point(262, 72);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new System.Drawing.Size(86, 28);
            this.CancelBtn.Text = LogExportForm.GetApplicationResource("DISABLE_SOS_CANCEL");
            // 
            // DisableSos
            // 
            this.AcceptButton = this.DisableBtn;
            this.CancelButton = this.CancelBtn;
            this.ClientSize = new System.Drawing.Size(360, 112);
            this.Controls.Add(this.MessageLabel);
            this.Controls.Add(this.DisableBtn);
            this.Controls.Add(this.CancelBtn);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DisableSos";
            this.ShowInTaskbar = false;
            this.Text = LogExportForm.GetApplicationResource("DISABLE_SOS_TITLE");
            this.ResumeLayout(false);
        }
    }
}
