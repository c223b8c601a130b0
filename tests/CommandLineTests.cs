/*
 * Runs the built command-line program under mono and checks the result the way a user sees it:
 * successful sends are caught by a TCP listener on loopback and parsed with
 * AEProtocol.GetMessageType, and failures are checked by answering the box the program shows and
 * reading its exit code. Each run first writes the test port into the registry so the program
 * connects to the listener here.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;
using Xunit;

/// <summary>Runs the built command-line utility as a user does; its exit code is the result.</summary>
public class CommandLineTests
{
    /// <summary>
    /// Stored in the registry as the tray port so the program under test connects to this test's
    /// listener.
    /// </summary>
    const int Port = 8951;

    static Process Start(string arguments)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelraRenAutoExitCommandline.exe");
        // The exe path is quoted so a build directory containing spaces stays a single argument.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        return Process.Start(info);
    }

    static string Run(string program, string arguments)
    {
        ProcessStartInfo info = new ProcessStartInfo(program, arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    /// <summary>Presses Enter on the box with this title until the program ends; gives its exit code.</summary>
    static int AnswerBoxAndExit(Process process, string title)
    {
        Assert.True(Helpers.WaitFor(() =>
        {
            // Searches for windows whose name is exactly the title and presses Return in each one
            // found.
            foreach (string id in Run("xdotool", "search --name ^" + title + "$").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                Run("xdotool", "windowfocus " + id + " key Return");
            // Waits 200 ms for the exit before trying again, so a box that appears late is still
            // answered within 30 seconds.
            return process.WaitForExit(200);
        }, 30000));
        return process.ExitCode;
    }

    /// <summary>Runs the utility against a listener on 127.0.0.1 and gives what it received.</summary>
    static string[] Receive(string arguments, MessageType expected)
    {
        // The tray port is read from the registry, so it has to be set before the program is
        // started.
        Helpers.Set(Utility.PortTrayValue, Port);
        TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
        listener.Start();
        try
        {
            using (Process process = Start(arguments))
            {
                // The listener was started before the program, so a connection that arrives first
                // waits in the backlog until it is accepted here.
                Task<TcpClient> accept = listener.AcceptTcpClientAsync();
                Assert.True(accept.Wait(30000));
                string text;
                using (StreamReader reader = new StreamReader(accept.Result.GetStream(), Encoding.UTF8))
                    text = reader.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
                Assert.Equal(0, process.ExitCode);
                string[] values;
                Assert.Equal(expected, AEProtocol.GetMessageType(text, out values));
                // No second connection is waiting, so the program made exactly one.
                Assert.False(listener.Pending());
                return values;
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public void Reboot_DeliversTheActionAndExits0()
    {
        string[] values = Receive("127.0.0.1 /reboot", MessageType.AAction);
        // An action has ten fields; field 1 is the action id, 4 for a reboot.
        Assert.Equal(10, values.Length);
        Assert.Equal("4", values[1]);
    }

    [Fact]
    public void Message_DeliversTheText()
    {
        string[] values = Receive("127.0.0.1 /message \"hi there\"", MessageType.AMessage);
        // A message has five fields, with the text at index 2 and its quotes removed by the shell.
        Assert.Equal(5, values.Length);
        Assert.Equal("hi there", values[2]);
    }

    [Fact]
    public void NoClientListening_ShowsTheErrorAndExits666()
    {
        // Nothing listens on the port, so the connection fails; only the low 8 bits of an exit
        // code reach the parent on Unix-like systems, so 666 is checked as 154.
        Helpers.Set(Utility.PortTrayValue, Port);
        using (Process process = Start("127.0.0.1 /shutdown"))
            Assert.Equal(666 & 0xFF, AnswerBoxAndExit(process, "Error"));
    }

    [Fact]
    public void BadArguments_ShowTheHelpAndExit911_MessageWithoutText912()
    {
        // An unknown switch exits with 911, seen as 143; /message without text exits with 912,
        // seen as 144.
        using (Process process = Start("127.0.0.1 /explode"))
            Assert.Equal(911 & 0xFF, AnswerBoxAndExit(process, "Help"));
        using (Process process = Start("127.0.0.1 /message"))
            Assert.Equal(912 & 0xFF, AnswerBoxAndExit(process, "Help"));
    }
}
