/*
 * Dialog that shows the text set through WarningMessage in a fixed label; its OK button, also the
 * accept button, closes it with DialogResult.OK.
 */
using System;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;

namespace TelraRen.AutoExit.Tray
{
    /// <summary>
    /// Shows a message that was sent to this client
    /// </summary>
    public class DlgMessage : Form
    {
        private Label lblMessage;
        private Button okButton;

        public DlgMessage()
        {
            InitializeComponent();
        }

        public string WarningMessage
        {
            get { return lblMessage.Text; }
            set { lblMessage.Text = value; }
        }

        private void InitializeComponent()
        {
            this.lblMessage = new System.Windows.Forms.Label();
            this.okButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new System.Drawing.Point(12, 12);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new System.Drawing.Size(336, 60);
            this.lblMessage.TabIndex = 0;
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(273, 80);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 1;
            this.okButton.Text = LanguageResources.GetString("OK", "OK");
            // 
            // DlgMessage
            // 
            this.AcceptButton = this.okButton;
            this.ClientSize = new System.Drawing.Size(360, 115);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgMessage";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = LanguageResources.GetString("Message", "Message:");
            this.ResumeLayout(false);
        }
    }
}
