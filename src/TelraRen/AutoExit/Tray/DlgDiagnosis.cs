/*
 * Builds a read-only text report when the dialog is created: the tray port from the registry, the
 * server name and MAC address from WOL, and the power states that PowerManager reports. The values
 * are read once in the constructor and are not refreshed while the dialog is open.
 */
using System;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;

namespace TelraRen.AutoExit.Tray
{
    /// <summary>
    /// Shows, read-only, what the client works with: its port, the server and the MAC address that
    /// "Wake up server" uses, and the power states this machine supports.
    /// </summary>
    public class DlgDiagnosis : Form
    {
        private TextBox txtDiagnosis;
        private Button closeButton;

        public DlgDiagnosis()
        {
            InitializeComponent();
            int port = Utility.ReadIntFromRegistry(Utility.TelraRenKey, Utility.PortTrayValue, AEProtocol.PortTray);
            // A stored port outside 1–65535, such as 0 or 70000, is shown as PortTray instead.
            if ((port <= 0) || (port >= 65536))
                port = AEProtocol.PortTray;
            string server;
            string macaddress = WOL.GetServerMacAddress(out server);
            string setting = Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.MacAddressValue);
            // A MAC address stored in the settings takes the place of the one found for the
            // server; an empty setting keeps the found one.
            if (setting.Length > 0)
                macaddress = setting;
            PowerManager pwr = new PowerManager();
            txtDiagnosis.Text = string.Format("Listening on port: {0}\r\nServer: {1}\r\nMAC address: {2}\r\nHibernation supported: {3}\r\nSleep supported: {4}",
                port, server, macaddress, pwr.IsHibernationSupported(), pwr.IsSleepSupported());
        }

        private void InitializeComponent()
        {
            this.txtDiagnosis = new System.Windows.Forms.TextBox();
            this.closeButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // txtDiagnosis
            // 
            this.txtDiagnosis.Location = new System.Drawing.Point(12, 12);
            this.txtDiagnosis.Multiline = true;
            this.txtDiagnosis.Name = "txtDiagnosis";
            this.txtDiagnosis.ReadOnly = true;
            this.txtDiagnosis.Size = new System.Drawing.Size(336, 90);
            this.txtDiagnosis.TabIndex = 1;
            // 
            // closeButton
            // 
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.closeButton.Location = new System.Drawing.Point(273, 110);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 23);
            this.closeButton.TabIndex = 0;
            this.closeButton.Text = LanguageResources.GetString("OK", "OK");
            // 
            // DlgDiagnosis
            // 
            this.AcceptButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(360, 145);
            this.Controls.Add(this.txtDiagnosis);
            this.Controls.Add(this.closeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DlgDiagnosis";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Diagnose";
            this.ResumeLayout(false);
        }
    }
}
