/*
 * Starts the tray client with DlgClient as the main form.
 */
using System;
using System.Windows.Forms;

namespace TelraRen.AutoExit.Tray
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new DlgClient());
        }
    }
}
