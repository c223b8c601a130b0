/*
 * A modal WinForms dialog that collects either a short message or a list of MAC addresses, plus a
 * host name and port in wake-up mode. The caller sets Mode, and MacAddress for Mac mode, before
 * showing it; DlgInput_Load then sizes and labels the form and shows or hides the host and port
 * controls to suit that mode. btnOK_Click validates the MAC list and copies the box values into
 * the fields read back through the properties. It writes the host and MAC list to the registry
 * through Utility and closes with OK. A failed check shows a message box and leaves the dialog
 * open.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using Microsoft.Win32;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// Chooses both the layout in DlgInput_Load and the checks in btnOK_Click: Normal is a plain
    /// message, Mac is a MAC list only, and MacIpPort adds the host name and port.
    /// </summary>
    public enum InputMode
    {
        Normal = 0,
        Mac = 1,
        MacIpPort = 2
    }

    public class DlgInput : Form
    {
        private string machine = string.Empty;
        /// <summary>
        /// Matches the starting value of WOLPortNumericUpDown; btnOK_Click overwrites it on a
        /// successful OK in every mode.
        /// </summary>
        private int wolPort = 9;
        private string message;
        /// <summary>
        /// In Mac mode the caller's value fills the text box; after a successful OK in either MAC
        /// mode it holds the checked text with one trailing comma removed.
        /// </summary>
        private string macAddress;
        private InputMode mode;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private TextBox MessageTextbox;
        private Label lblLabelText;
        private Button CancelationButton;
        private Button okButton;
        private Label HelpLabel;
        private Label FQDNLabel;
        private Label WOLPortLabel;
        private NumericUpDown WOLPortNumericUpDown;
        private TextBox FQDNTextBox;

        public DlgInput()
        {
            //
            // Required for Windows Form Designer support
            //

            InitializeComponent();
            okButton.Text = LanguageResources.GetString("OK", "OK");
            CancelationButton.Text = LanguageResources.GetString("Cancel", "Cancel");
            // The help text is set for every mode, but DlgInput_Load makes it visible only in the
            // two MAC modes.
            HelpLabel.Text = LanguageResources.GetString("IllegalMac2", "MAC should have this format 00:00:00:00:00:00 Use , as separator");
        }

        public string Message
        {
            get { return message; }
        }

        public string Machine
        {
            get { return machine; }
        }

        public int WOLPort
        {
            get { return wolPort; }
        }

        public string MacAddress
        {
            get { return macAddress; }
            set { macAddress = value; }
        }

        public InputMode Mode
        {
            set { mode = value; }
            get { return mode; }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            #region Validate MAC address
            if (mode == InputMode.Mac || mode == InputMode.MacIpPort)
            {

                // An empty MAC box counts as a cancel: message is cleared, the result is Cancel
                // and nothing is written to the registry.
                if (MessageTextbox.Text.Length == 0)
                {
                    message = string.Empty;
                    DialogResult = DialogResult.Cancel;
                    return;
                }

                // One MAC such as 00:00:00:00:00:00 is 17 characters, so anything longer must use
                // commas to separate entries; for example, 18 characters with no comma are
                // rejected.
                if (MessageTextbox.Text.Length > 17 && (MessageTextbox.Text.Contains(",") == false))
                {
                    MessageBox.Show(LanguageResources.GetString("IllegalMac2", "MAC should have this format 00:00:00:00:00:00 Use , as separator"), LanguageResources.GetString("Error", "Error"));
                    return;
                }

                // Only one trailing comma is dropped, so "a,b," splits into two entries rather
                // than leaving an empty third that would fail the six-part check.
                if (MessageTextbox.Text.EndsWith(","))
                {
                    MessageTextbox.Text = MessageTextbox.Text.Substring(0, MessageTextbox.Text.Length - 1);
                }

                // Each entry must split into exactly six parts on ':' or, failing that, on '-';
                // only the part count is checked. For example, "00-11-22-33-44-55" gives one part
                // on ':' and then six on '-', so it passes.
                foreach (string mac in MessageTextbox.Text.Split(new[] { ',' }))
                {
                    string[] bytes = mac.Split(new[] { ':' });
                    if (bytes.Length != 6)
                    {
                        bytes = mac.Split(new[] { '-' });
                        if (bytes.Length != 6)
                        {
                            MessageBox.Show(LanguageResources.GetString("IllegalMac",
                                "Illegal MAC Address format! Should be:xx:xx:xx:xx:xx:xx"),
                                LanguageResources.GetString("Error", "Error"));
                            return;
                        }
                    }
                }

                macAddress = MessageTextbox.Text;
            }

            // The host name is checked only after the MAC list, so a bad MAC is reported first.
            if (mode == InputMode.MacIpPort && FQDNTextBox.Text.Length == 0)
            {
                MessageBox.Show(LanguageResources.GetString("MsgNoFQDN", "Please fill in a fully qualified domain name!"),
                    LanguageResources.GetString("Warning", "Warning"), MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            #endregion

            machine = FQDNTextBox.Text;
            // The control caps the value at 49151. The port is read in every mode, though its
            // control is visible only in MacIpPort, and this method does not write it to the
            // registry.
            wolPort = Convert.ToInt32(WOLPortNumericUpDown.Value);
            message = MessageTextbox.Text;

            // The host name is saved only in wake-up mode, where its box is shown, and the MAC list
            // only in the two MAC modes, so a Normal message leaves the wake-up settings alone.
            if (mode == InputMode.MacIpPort)
            {
                Utility.WriteToRegistry(Utility.TelraRenKey, Utility.WOWFqdn, machine, RegistryValueKind.String);
            }
            if (mode != InputMode.Normal)
            {
                Utility.WriteToRegistry(Utility.TelraRenKey, Utility.WOWMac, message, RegistryValueKind.String);
            }
            // Setting DialogResult closes the modal dialog; the earlier returns leave it open for
            // correction.
            DialogResult = DialogResult.OK;
        }

        private void DlgInput_Load(object sender, EventArgs e)
        {
            // Mac mode fills the box from the MacAddress property, while MacIpPort reads the saved
            // list from the registry.
            if (mode == InputMode.Mac)
            {
                Height = 134;
                Text = LanguageResources.GetString("EditMacAddress", "Edit Mac address");
                lblLabelText.Text = LanguageResources.GetString("HeaderMACaddress", "MAC address");
                // 17 * 20 + 19 = 359 characters: room for twenty 17-character MACs joined by 19
                // commas.
                MessageTextbox.MaxLength = 17 * 20 + 19;
                MessageTextbox.Text = macAddress;
                HelpLabel.Visible = true;
                FQDNLabel.Visible = false;
                FQDNTextBox.Visible = false;
                WOLPortLabel.Visible = false;
                WOLPortNumericUpDown.Visible = false;
                return;
            }
            if (mode == InputMode.MacIpPort)
            {
                // The taller height makes room for the host name and port rows that the other
                // modes hide.
                Height = 181;
                Text = LanguageResources.GetString("WakeOnWanDetails", "Wake On Wan Details");
                lblLabelText.Text = LanguageResources.GetString("HeaderMACaddress", "MAC address");

                string mac =
                    Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.WOWMac);
                MessageTextbox.MaxLength = 17 * 20 + 19;
                // A blank registry value is shown as a zeroed address so the expected format is
                // visible.
                if (mac.Length == 0)
                {
                    MessageTextbox.Text = @"00:00:00:00:00:00";
                }
                else
                {
                    MessageTextbox.Text = mac;
                }
                HelpLabel.Visible = true;
                FQDNLabel.Visible = true;
                FQDNLabel.Text = LanguageResources.GetString("FQDN", "Fully Qualified Domain Name:");
                FQDNTextBox.Visible = true;
                FQDNTextBox.Text = Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.WOWFqdn);
                WOLPortLabel.Visible = true;
                WOLPortLabel.Text = LanguageResources.GetString("Port", "Port:");
                WOLPortNumericUpDown.Visible = true;
                return;
            }
            if (mode == InputMode.Normal)
            {
                Height = 134;
                Text = LanguageResources.GetString("Send_Message", "Send message");
                lblLabelText.Text = LanguageResources.GetString("Message", "Message:");
                // Normal messages are limited to 50 characters, always start empty and get no
                // format check on OK.
                MessageTextbox.MaxLength = 50;
                MessageTextbox.Text = string.Empty;
                HelpLabel.Visible = false;
                FQDNLabel.Visible = false;
                FQDNTextBox.Visible = false;
                WOLPortLabel.Visible = false;
                WOLPortNumericUpDown.Visible = false;
                return;
            }
        }
            /// <summary>
            /// Clean up any resources being used.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                // components holds the designer-created components and is released only on an
                // explicit Dispose, not from a finalizer.
                if (disposing && components != null)
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }

			#region Windows Form Designer generated code
            /// <summary>
            /// Required method for Designer support - do not modify
            /// the contents of this method with the code editor.
            /// </summary>
            private void InitializeComponent()
            {
                ComponentResourceManager resources = new ComponentResourceManager(typeof(DlgInput));
                MessageTextbox = new TextBox();
                lblLabelText = new Label();
                okButton = new Button();
                HelpLabel = new Label();
                FQDNLabel = new Label();
                WOLPortLabel = new Label();
                WOLPortNumericUpDown = new NumericUpDown();
                FQDNTextBox = new TextBox();
                CancelationButton = new Button();
                ((ISupportInitialize)(WOLPortNumericUpDown)).BeginInit();
                SuspendLayout();
                // 
                // MessageTextbox
                // 
                resources.ApplyResources(MessageTextbox, "MessageTextbox");
                MessageTextbox.BackColor = Color.FromArgb(255, 255, 255);
                MessageTextbox.ForeColor = SystemColors.WindowText;
                MessageTextbox.Name = "MessageTextbox";
                // 
                // lblLabelText
                // 
                resources.ApplyResources(lblLabelText, "lblLabelText");
                lblLabelText.Name = "lblLabelText";
                // 
                // okButton
                // 
                resources.ApplyResources(okButton, "okButton");
                okButton.BackColor = Color.AliceBlue;
                okButton.FlatAppearance.BorderSize = 0;
                okButton.FlatAppearance.MouseDownBackColor = Color.Transparent;
                okButton.FlatAppearance.MouseOverBackColor = Color.Transparent;
                okButton.ForeColor = SystemColors.ControlText;
                okButton.Name = "okButton";
                okButton.UseVisualStyleBackColor = true;
                okButton.Click += new EventHandler(btnOK_Click);
                // 
                // HelpLabel
                // 
                resources.ApplyResources(HelpLabel, "HelpLabel");
                HelpLabel.Name = "HelpLabel";
                // 
                // FQDNLabel
                // 
                resources.ApplyResources(FQDNLabel, "FQDNLabel");
                FQDNLabel.Name = "FQDNLabel";
                // 
                // WOLPortLabel
                // 
                resources.ApplyResources(WOLPortLabel, "WOLPortLabel");
                WOLPortLabel.Name = "WOLPortLabel";
                // 
                // WOLPortNumericUpDown
                // 
                resources.ApplyResources(WOLPortNumericUpDown, "WOLPortNumericUpDown");
                WOLPortNumericUpDown.Maximum = new decimal(new[] {49151, 0, 0, 0});
                WOLPortNumericUpDown.Name = "WOLPortNumericUpDown";
                WOLPortNumericUpDown.Value = new decimal(new[] {9, 0, 0, 0});
                // 
                // FQDNTextBox
                // 
                resources.ApplyResources(FQDNTextBox, "FQDNTextBox");
                FQDNTextBox.BackColor = Color.FromArgb(255, 255, 255);
                FQDNTextBox.ForeColor = SystemColors.WindowText;
                FQDNTextBox.Name = "FQDNTextBox";
                // 
                // CancelationButton
                // 
                resources.ApplyResources(CancelationButton, "CancelationButton");
                CancelationButton.DialogResult = DialogResult.Cancel;
                CancelationButton.Name = "CancelationButton";
                CancelationButton.UseVisualStyleBackColor = true;
                // 
                // DlgInput
                // 
                AcceptButton = okButton;
                resources.ApplyResources(this, "$this");
                AutoScaleMode = AutoScaleMode.Font;
                BackColor = Color.AliceBlue;
                Controls.Add(FQDNTextBox);
                Controls.Add(WOLPortNumericUpDown);
                Controls.Add(WOLPortLabel);
                Controls.Add(FQDNLabel);
                Controls.Add(HelpLabel);
                Controls.Add(MessageTextbox);
                Controls.Add(lblLabelText);
                Controls.Add(CancelationButton);
                Controls.Add(okButton);
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                Name = "DlgInput";
                ShowInTaskbar = false;
                Load += new EventHandler(DlgInput_Load);
                ((ISupportInitialize)(WOLPortNumericUpDown)).EndInit();
                ResumeLayout(false);
                PerformLayout();
            }
            #endregion
	}
}
