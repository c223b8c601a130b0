/*
 * Sends one action or message to a machine's tray client: it builds the text with
 * AEProtocol.Compose, connects over TCP to the port stored in the registry (PortTray when none is
 * stored), writes the bytes and closes the connection.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
    /// <summary>
    /// Sends an action or a message to the tray client of a machine, on the PortTray port
    /// </summary>
    public class AutoExitEngine
    {
        public void SendActionToClient(AutoExitShutdownInfo info)
        {
            // Ten fields in the order AEProtocol lists for an action; the action id is the
            // method's numeric value, and the last four fields are sent empty or zero.
            _Send(info.Machine, AEProtocol.Compose(AEProtocol.Act, AEProtocol.Version, (int)info.ShutdownMethod,
                Environment.MachineName, 30, 80040001, info.ShutdownMethod, "", "", 0, ""));
        }

        public void SendMessageToClient(AutoExitShutdownInfo info, string text)
        {
            // Five fields, in the order AEProtocol lists for a message, with the text third.
            _Send(info.Machine, AEProtocol.Compose(AEProtocol.Msg, AEProtocol.Version, (int)ShutdownMethod.Message,
                text, 30, 80040001));
        }

        private static void _Send(string machine, string text)
        {
            int port = Utility.ReadIntFromRegistry(Utility.TelraRenKey, Utility.PortTrayValue, AEProtocol.PortTray);
            using (TcpClient client = new TcpClient())
            {
                client.Connect(machine, port);
                byte[] data = Encoding.UTF8.GetBytes(text);
                // Nothing is read back; disposing the client closes the connection right after the
                // write.
                client.GetStream().Write(data, 0, data.Length);
            }
        }
    }
}
