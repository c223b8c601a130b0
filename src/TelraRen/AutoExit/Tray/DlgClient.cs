/*
 * A hidden tray form listens on a TCP port for requests and carries them out on this machine. The
 * constructor builds the tray menu and then calls Start. Start applies registry settings, may send
 * a wake-on-LAN packet, and creates one AEReceiver whose events all feed into the handlers below.
 * AEProtocol classifies each received string. Actions are checked for hibernation support and then
 * passed to NativeDll.AESystemCall2, while message text is shown in a dialog on its own thread.
 * The tray menu and form closing act on the same registry key and the shared tcpListener field.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
#region TelraRen using
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;
#endregion
namespace TelraRen.AutoExit.Tray
{
     public partial class DlgClient : Form
    {
        #region Flash window framework
        /// <summary>
        /// Win32 FlashWindowEx takes the FLASHWINFO structure by reference; the struct's cbSize
        /// field must hold the structure's size for the call to accept it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int FlashWindowEx(ref FLASHWINFO pwfi); // Flash The Window!!

        /// <summary>
        /// Sequential layout keeps the fields in declared order so they marshal to the native
        /// FLASHWINFO structure; reordering or adding fields would break the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            public UInt32 cbSize; // Specifies the size of the structure.
            public IntPtr hwnd; // Handle to the window to be flashed. The window can be either opened or minimized.
            public Int32 dwFlags; // Specifies the flash status.
            public UInt32 uCount; // Specifies the number of times to flash the window.
            public Int32 dwTimeout; // Specifies the rate at which the window is to be flashed, in milliseconds.
        }
        public const int FLASHW_STOP = 0; // Stop flashing. 
        public const int FLASHW_CAPTION = 1; // Flash the title.
        public const int FLASHW_TRAY = 2; // Flash the Task bar"s button.
        /// <summary>
        /// Equals FLASHW_CAPTION | FLASHW_TRAY (1 | 2).
        /// </summary>
        public const int FLASHW_ALL = 3; // Flash both.
        public const int FLASHW_TIMER = 4; // Flash continuously.
        public const int FLASHW_TIMERNOFG = 12; // This flash the Task bar button.
        #endregion 
        #region Globals
        /// <summary>
        /// Module name passed to every Utility.WriteToLog call in this class, so all of its entries
        /// share one source tag.
        /// </summary>
        const string module = "aewhsclient";
        /// <summary>
        /// Registry key for every setting this form reads or writes: cancel-shutdown visibility,
        /// AutoWOL, MAC address, WOL port and tray port.
        /// </summary>
        const string registrykey = "SOFTWARE\\TelraRen\\AutoExit";
        /// <summary>
        /// The single listener shared by Start, the receive handlers and FormClosing; null means
        /// not started or already stopped.
        /// </summary>
        private AEReceiver tcpListener = null;
        #endregion 

        #region Init

        public DlgClient()
        {
            InitializeComponent();
            // Start runs after InitializeComponent because it sets menu item visibility and
            // Checked state, which needs those items to exist.
            Start();
        }
        #endregion

        #region AutoExit events

        #region connection error handling
        /// <summary>
        /// Resolves the socket to a sender id and then to a machine name for the log. Lookup
        /// failures are only logged, so a failed lookup never stops the connection from being
        /// handled.
        /// </summary>
        void tcpListener_OnConnect(System.Net.Sockets.Socket socket)
        {
            try
            {
                int Id = tcpListener.GetSenderId(socket);
                Utility.WriteToLog(LogType.Info, module, "OnConnect", string.Format("Connected to '{0}'", tcpListener.GetSenderMachinename(Id)));
            }
            catch (Exception ex)
            {
                Utility.WriteToLog(LogType.Error, module, "OnConnect", string.Format("Error occured in OnConnect:'{0}'", ex.Message));
            }
        }

        void tcpListener_OnDisconnect(System.Net.Sockets.Socket socket)
        {
            try
            {
                // A null socket gives no log entry and no error.
                if (socket != null)
                {
                    Utility.WriteToLog(LogType.Info, module, "OnDisconnect", "Disconnected...");
                }
            }
            catch (Exception ex)
            {
                Utility.WriteToLog(LogType.Error, module, "OnDisconnect", string.Format("Error occured in OnDisconnect:'{0}'", ex.Message));
            }
        }

        void tcpListener_OnError(string errorMessage, System.Net.Sockets.Socket socket, int errorCode)
        {
            Utility.WriteToLog(LogType.Error, module, "OnError", string.Format("AN ERROR OCCURED:'{0}' ({1})", errorMessage, errorCode));
        }

        void tcpListener_OnStartListening()
        {
            Utility.WriteToLog(LogType.Info, module, "OnStartListening", "Start listening...");
        }

        void tcpListener_OnReceived(System.Net.Sockets.Socket socket)
        {
            #region handle exceptions
            try
            {
                string data = tcpListener.DataReceived;
                Utility.WriteToLog(LogType.Info, module, "OnReceived", string.Format("Received:'{0}'", data));
                string[] msgvalues;
                // Splits the received text into its fields through msgvalues; the branches below
                // index into that array by position.
                MessageType amsgtype = AEProtocol.GetMessageType(data, out msgvalues);
                if (amsgtype == MessageType.AProtocolIncorrect)
                {
                    // Replies only to the sending socket, with the version field it sent, framed
                    // by the protocol's Err prefix and Eot terminator, then stops without running
                    // anything.
                    tcpListener.SendData(tcpListener.GetSenderId(socket), string.Format("{0}Incorrect version:{1}{2}", AEProtocol.Err, msgvalues[0], AEProtocol.Eot));
                    return;
                }
                #region Action
                // Actions are picked out by the Act prefix on the raw data, not by amsgtype.
                if (data.StartsWith(AEProtocol.Act))
                {
                    Utility.WriteToLog(LogType.Info, module, "OnReceived", "Decoding action");
                    int version = 0, actionid = 0, delay = 60, forcetimeout = 80040001, sessionid = 0;
                    string actionname = "ActionName", source = "";
                    string amountof = "", todo = "", issuespending;
                    long filesize;
                    version = Convert.ToInt32(msgvalues[0]);
                    actionid = Convert.ToInt32(msgvalues[1]);
                    source = msgvalues[2];
                    // int.TryParse writes 0 when it fails, so a bad field ends up as 0 here and
                    // then as 30 below. A valid 150 also becomes 30, while 60 is kept.
                    int.TryParse(msgvalues[3], out delay);
                    if ((delay < 20) || (delay > 120))
                        delay = 30;
                    // TryParse always overwrites the initial 80040001: the parsed value on
                    // success, 0 on failure.
                    int.TryParse(msgvalues[4], out forcetimeout);
                    actionname = msgvalues[5];
                    amountof = msgvalues[6];
                    todo = msgvalues[7];
                    long.TryParse(msgvalues[8], out filesize);
                    issuespending = msgvalues[9];
                    int res = 0;
                    string msg = string.Empty;
                    int pipetimeout = 764;
                    Utility.WriteToLog(LogType.Info, module, "OnReceived", "Message decoded, calling the engine");

                    #region Hibernate check
                    try
                    {
                        PowerManager pwr = new PowerManager();
                        // An unsupported hibernate request shows a box and returns with no reply
                        // to the sender. Any other action, or an exception from PowerManager,
                        // falls through to the engine call.
                        if ((!pwr.IsHibernationSupported()) && (actionid == (int)ShutdownMethod.Hibernate))
                        {
                            Utility.WriteToLog(LogType.Info, module, "OnReceived", "Hibernation is not enabled!");
                            MessageBox.Show("Hibernation is not enabled on your system, canceling the action!", "Error");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.WriteToLog(LogType.Error, module, "OnReceived", string.Format("Problem with the power manager,IsHibernationSupported:{0}", ex.Message));
                    }
                    #endregion
                    // The call gets the action id, source, clamped delay, force timeout and action
                    // name. Its result is only logged and not sent back over the socket.
                    res = NativeDll.AESystemCall2(pipetimeout, actionid, source, delay, forcetimeout, actionname, sessionid, msg);
                    Utility.WriteToLog(LogType.Info, module, "OnReceived", string.Format("Finished>Action result:'{0}'", res));

                }
                #endregion
                #region message
                else if (amsgtype == MessageType.AMessage)
                {
                    Utility.WriteToLog(LogType.Info, module, "OnReceived", "Decoding message");
                    int version, messageid;
                    version = Convert.ToInt32(msgvalues[0]);
                    messageid = Convert.ToInt32(msgvalues[1]);
                    string messagetext = msgvalues[2];
                    int delay;
                    // Same clamp as for actions: values outside 20 to 120, including a failed
                    // parse giving 0, become 30.
                    int.TryParse(msgvalues[3], out delay);
                    if ((delay < 20) || (delay > 120))
                        delay = 30;
                    long forcetimeout;
                    long.TryParse(msgvalues[4], out forcetimeout);
                    // Only the message text reaches the new thread. ShowDialog there runs its own
                    // message loop, so OnReceived returns without waiting for the user.
                    Thread t = new Thread(_ShowMessage);
                    t.Name = "_ShowMessage";
                    t.Start(messagetext);
                }
                #endregion
            }
            catch (Exception ex)
            {
                Utility.WriteToLog(LogType.Error, module, "OnReceived", string.Format("Error occured in OnReceived:'{0}'", ex.Message));
            }
            #endregion
        }

        void tcpListener_OnSent(System.Net.Sockets.Socket socket)
        {
            Utility.WriteToLog(LogType.Info, module, "OnSent", string.Format("Sent:'{0}'", tcpListener.DataSent));
        }
        #endregion

        #endregion

        #region Service events

        /// <summary>
        /// Runs on the thread started in OnReceived. messageText is cast to string, so only a
        /// string argument works. The using block disposes the dialog once it closes.
        /// </summary>
        void _ShowMessage(object messageText)
        {
            try
            {
                using (DlgMessage f = new DlgMessage())
                {
                    f.WarningMessage = (string)messageText;
                    f.ShowDialog();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(string.Format("There was a problem showing the message:{0}", ex.Message));
            }
        }

        public void Start()
        {
            #region start the listener
            try
            {
                Utility.WriteToLog(LogType.Info, module, "Start", "===================================================");
                Utility.WriteToLog(LogType.Info, module, "Start", "Client loaded");
                #region Cancel shutdown
                // CancelShutdownEnabled defaults to 1, so the cancel item and its separator are
                // shown unless the registry holds another value.
                int csenabled = Utility.ReadIntFromRegistry(registrykey, Utility.CancelShutdownEnabled, 1);
                if (csenabled == 1)
                {
                    popCancelShutdownMenuItem.Visible = true;
                    toolStripMenuItem2.Visible = true;
                }
                else
                {
                    popCancelShutdownMenuItem.Visible = false;
                    toolStripMenuItem2.Visible = false;
                }
                #endregion 
                #region Auto WOL feature
                // AutoWOL defaults to 0. Setting Checked to true here raises the CheckedChanged
                // handler already wired in InitializeComponent, which writes 1 back to the same
                // value.
                int wol = Utility.ReadIntFromRegistry(registrykey, "AutoWOL", 0);
                if (wol == 0)
                {
                    popWakeUpServerAutomaticallyMenuItem.Checked = false;
                }
                else
                {
                    popWakeUpServerAutomaticallyMenuItem.Checked = true;
                    try
                    {
                        string wserver = string.Empty;
                        string macaddress = Utility.ReadStringFromRegistry(registrykey, Utility.MacAddressValue);
                        // An empty stored MAC is looked up through WOL.GetServerMacAddress. Only
                        // that path fills wserver, so a MAC taken from the registry logs an empty
                        // server name.
                        if (macaddress.Length == 0)
                            macaddress = WOL.GetServerMacAddress(out wserver);
                        // The WOL port defaults to 9 when no registry value exists. A failure here
                        // is logged and does not stop the listener from starting.
                        WOL.SendWOLPacket(macaddress, Utility.ReadIntFromRegistry(registrykey, Utility.WOLPortValue, 9));
                        Utility.WriteToLog(LogType.Info, module, "Start", string.Format("Auto wake up message was sent to '{0}', Mac Address '{1}'!", wserver, macaddress));
                    }
                    catch (Exception ex)
                    {
                        Utility.WriteToLog(LogType.Error, module, "Start", string.Format("OnStart>EXCEPTION IN WOL:{0}", ex.Message));
                    }
                }
                #endregion
                #region TCP listener                
                // The null check keeps a second Start call from creating another listener on the
                // same port.
                if (tcpListener == null)
                {
                    int port = Utility.ReadIntFromRegistry(registrykey, Utility.PortTrayValue, AEProtocol.PortTray);
                    // Out-of-range ports fall back to AEProtocol.PortTray; for example 0 or 70000
                    // becomes PortTray, while 65535 is kept.
                    if ((port <= 0) || (port >= 65536))
                        port = AEProtocol.PortTray;
                    Utility.WriteToLog(LogType.Info, module, "Start", string.Format("Start listening on port:{0}", port));
                    tcpListener = new AEReceiver(port);
                    #region attach events
                    // Handlers are attached before StartListening so no connect or receive event
                    // is raised without a handler.
                    tcpListener.OnConnect += new AEReceiver.ConnectionDelegateEventHandler(tcpListener_OnConnect);
                    tcpListener.OnDisconnect += new AEReceiver.ConnectionDelegateEventHandler(tcpListener_OnDisconnect);
                    tcpListener.OnError += new AEReceiver.ErrorDelegateEventHandler(tcpListener_OnError);
                    tcpListener.OnStartListening += new AEReceiver.ListenDelegateEventHandler(tcpListener_OnStartListening);
                    tcpListener.OnReceived += new AEReceiver.ConnectionDelegateEventHandler(tcpListener_OnReceived);
                    tcpListener.OnSent += new AEReceiver.ConnectionDelegateEventHandler(tcpListener_OnSent);
                    #endregion
                    // A failed start is only logged. tcpListener stays set, so a later Start call
                    // logs "Already connected!" instead of trying again.
                    if (!tcpListener.StartListening())
                    {
                        Utility.WriteToLog(LogType.Info, module, "Start", "Could not start listener");
                    }
                }
                else
                {
                    Utility.WriteToLog(LogType.Info, module, "Start", "Already connected!");
                }
                #endregion
            }
            catch (Exception ex)
            {
                Utility.WriteToLog(LogType.Error, module, "Start", string.Format("OnStart>EXCEPTION:{0}", ex.Message));
            }
            #endregion
        }

        #endregion

        private void DlgClient_Load(object sender, EventArgs e)
        {
            // Together with ShowInTaskbar false and the minimized window state, the form never
            // appears; the tray icon and its menu are the only interface.
            this.Hide();
        }

        private void popExitMenuitem_Click(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show("Are you sure that you want to close the client?", "Info", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
                Application.Exit();
        }

        private void DlgClient_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Hiding the icon first keeps it from lingering in the tray after the process ends.
            notifyIcon1.Visible = false;
            try
            {
                if (tcpListener != null)
                {
                    // The connection is closed before listening stops, and the field is set to
                    // null even if StopListening reports failure.
                    tcpListener.CloseConnection(0);
                    if (!tcpListener.StopListening())
                    {
                        Utility.WriteToLog(LogType.Info, module, "FormClosing", "Could not stop listener! (Just ignore)");
                    }
                    tcpListener = null;
                }
                Utility.WriteToLog(LogType.Info, module, "FormClosing", "Client stopping...");
            }
            catch (Exception ex)
            {
                
                Utility.WriteToLog(LogType.Error, module, "FormClosing", string.Format("OnStop>EXCEPTION:{0}", ex.Message));
            }
        }

        private void popDiagnoseMenuitem_Click(object sender, EventArgs e)
        {
            using(DlgDiagnosis f = new DlgDiagnosis())
            {
                f.ShowDialog();
            }
        }

        private void popCancelShutdownMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                int pipetimeout = 764;
                // The CancelShutdown value fills both the action and the delay arguments, and the
                // other arguments are empty or 0. Any exception is reported in a message box.
                NativeDll.AESystemCall2(pipetimeout, (int)ShutdownMethod.CancelShutdown, string.Empty, (int)ShutdownMethod.CancelShutdown, 80040001, string.Empty, 0, string.Empty);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Cancelation failed, error:{0}", ex.Message), "Error");
            }
        }

        private void popWakeUpServerMenuItem_Click(object sender, EventArgs e)
        {
            string wserver;
            // Uses the same MAC lookup order as Start: the stored registry value first, discovery
            // only when it is empty. The discovered server name is not used here.
            string macaddress = Utility.ReadStringFromRegistry(registrykey, Utility.MacAddressValue);
            if (macaddress.Length == 0)
                macaddress = WOL.GetServerMacAddress(out wserver);
            WOL.SendWOLPacket(macaddress, Utility.ReadIntFromRegistry(registrykey, Utility.WOLPortValue, 9));
            MessageBox.Show(string.Format("Wake up message was sent to the server! Mac address:{0}", macaddress));
        }
        /// <summary>
        /// Saves the checked state as a DWord of 1 or 0 under AutoWOL, which Start reads on the
        /// next launch to decide whether to send a wake-up packet.
        /// </summary>
        private void popWakeUpServerAutomaticallyMenuItem_CheckedChanged(object sender, EventArgs e)
        {
            if (popWakeUpServerAutomaticallyMenuItem.Checked)
            {
                Utility.WriteToRegistry(registrykey, "AutoWOL", 1, Microsoft.Win32.RegistryValueKind.DWord);
            }
            else
            {
                Utility.WriteToRegistry(registrykey, "AutoWOL", 0, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Opens the same diagnosis dialog as the Diagnose menu item, modal and disposed when
        /// closed.
        /// </summary>
        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            using (DlgDiagnosis f = new DlgDiagnosis())
            {
                f.ShowDialog();
            }
        }
    }
}
