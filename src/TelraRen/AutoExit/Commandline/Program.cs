using System;
using System.Windows.Forms;

namespace TelraRen.AutoExit.Commandline
{
	static class Program
	{
		/// <summary>
		/// Hands the arguments to Form1 through Tag; the exit code is the one Form1 sets.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Form1 form = new Form1();
			if (args.Length > 0) {
				form.Tag = args;
			}
			Application.Run(form);
		}
	}
}
