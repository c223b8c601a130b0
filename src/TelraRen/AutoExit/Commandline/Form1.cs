/*
 * Acts as a command-line front end on a hidden form. When the form loads, it reads the argument
 * array from its Tag and maps the option switch to a shutdown method. An AutoExitEngine then sends
 * either that action or a text message to the named machine. Bad or missing arguments show help in
 * a message box. Every path ends in _ExitApplication, which sets the process exit code and exits
 * the application.
 */
using System;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;
using System.Threading;
using System.Drawing;
namespace TelraRen.AutoExit.Commandline
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		 
		public Form1()
		{
			// InitializeComponent runs afterwards and replaces this with (-200, -200), keeping the
			// form off screen.
			this.Location = new System.Drawing.Point(-100, -100);
			this.Visible = false;
			InitializeComponent();
		}
		private void Form1_Load(object sender, System.EventArgs e)
		{
			// A null Tag shows help and exits with 911. A non-array Tag fails this cast outside
			// the try block, so the catch below does not handle it.
			string[] parms = (string[])this.Tag;
			if (parms == null) {
				_ShowHelp();
				_ExitApplication(911);
				return;
			}
			try {
				Console.WriteLine("TelraRen AutoExit For Windows Home Server Commandline Utility");
				int pcount = parms.GetLength(0);
				// Only two or three arguments are accepted, as in "host /reboot" or "host /message
				// \"hi\"". A "/?" in the first position also shows help.
				if (pcount < 2 || pcount > 3 || parms[0].Equals("/?")) {
					_ShowHelp();
					_ExitApplication(911);
					return;
				}
				string machinename = parms[0];
				// Lowercasing lets "/REBOOT" match the "/reboot" case.
				string option = parms[1].ToLower();
				string msg = string.Empty;
				if (pcount == 3) {
					// Quote characters become spaces and are then trimmed, so "\"hi\"" becomes
					// "hi". Options other than /message ignore this text.
					msg = parms[2].Replace('"', ' ').Trim();
				}
				//Process current parameters
				var aeg = new AutoExitEngine();
				var info = new AutoExitShutdownInfo();
				info.Machine = machinename;
				switch (option) {
					case "/logoff":
						info.ShutdownMethod = ShutdownMethod.LogOff;
						break;
					case "/logoffforce":
						info.ShutdownMethod = ShutdownMethod.LogOffForce;
						break;
					case "/shutdown":
						info.ShutdownMethod = ShutdownMethod.Shutdown;
						break;
					case "/shutdownforce":
						info.ShutdownMethod = ShutdownMethod.ShutdownForce;
						break;
					case "/reboot":
						info.ShutdownMethod = ShutdownMethod.Reboot;
						break;
					case "/rebootforce":
						info.ShutdownMethod = ShutdownMethod.RebootForce;
						break;
					case "/hibernate":
						info.ShutdownMethod = ShutdownMethod.Hibernate;
						break;
					case "/hibernateforce":
						info.ShutdownMethod = ShutdownMethod.HibernateForce;
						break;
					case "/suspend":
						info.ShutdownMethod = ShutdownMethod.Suspend;
						break;
					case "/suspendforce":
						info.ShutdownMethod = ShutdownMethod.SuspendForce;
						break;
					case "/lockworkstation":
						info.ShutdownMethod = ShutdownMethod.LockWorkstation;
						break;
					case "/message":
						// /message needs the third argument; without it the exit code is 912.
						if (pcount < 3) {
							_ShowHelp();
							_ExitApplication(912);
							return;
						}
						info.ShutdownMethod = ShutdownMethod.Message;
						// The message path exits here, so it skips SendActionToClient.
						aeg.SendMessageToClient(info, msg);
						_ExitApplication(0);
						return;
					default:
						_ShowHelp();
						_ExitApplication(911);
						return;
				}
				aeg.SendActionToClient(info);
			} catch (Exception ex) {
				// Any exception thrown by the engine or the parsing ends with exit code 666.
				MessageBox.Show(string.Format("A MAJOR FAILURE OCCURED:{0}", ex.Message), "Error");
				_ExitApplication(666);
				return;
			}
			_ExitApplication(0);
		}
		private void _ShowHelp()
		{
			string msg = "Syntax: ipaddress /option\r";
			msg = msg + "Machinename : IP address of the remote machine that you want to execute the action on\r";
			msg= msg + "\rOptions\r";
			msg= msg + " /logoff :Log off the current user\r";
			msg = msg + " /logoffforce :Log off the current user with force\r";
			msg = msg + " /shutdown :Shut down the machine\r";
			msg = msg + " /shutdownforce :Shut down the machine with force\r";
			msg = msg + " /reboot :Reboot the machine\r";
			msg = msg + " /rebootforce :Reboot the machine with force\r";
			msg = msg + " /hibernate :Put the machine into hibernation mode\r";
			msg = msg + " /hibernateforce :Put the machine into hibernation mode with force\r";
			msg = msg + " /suspend :Put the machine into suspend mode\r";
			msg = msg + " /suspendforce :Put the machine into suspend mode with force\r";
			msg = msg + " /lockworkstation :Lock the machine\r";
			msg = msg + " /message :Send a message to the machine\r";
			msg = msg + "  When specifying /message, the syntax is: machine /message \"your message\"\r";
			MessageBox.Show(msg, "Help");
		}
		
		private void _ExitApplication(int exitCode)
		{
			if (exitCode==0) {
				// Only successful runs wait ten seconds before exiting; error codes exit at once.
				Thread.Sleep(10000);
			}
			Environment.ExitCode = exitCode;
			// Each caller returns right after this call, so nothing else in Form1_Load runs.
			Application.Exit();
		}
		
	}
}
