/*
 * Runs the tray client end to end and checks what it does. Each test instance writes its settings
 * through Helpers, then starts a DlgClient on an STA thread with its own message loop. It drives
 * the client with raw TCP messages, engine sends, menu clicks and answered message boxes. Engine
 * effects are read from Helpers.EngineCalls, counting only entries added after the baseline taken
 * in the constructor. Wake-on-LAN tests catch the broadcast on a UDP socket bound before the
 * trigger. Dispose closes the form on its own thread and waits for it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;
using TelraRen.AutoExit.Tray;
using Xunit;

/// <summary>Each test runs a DlgClient as Program does: Application.Run on its own thread.</summary>
public class TrayTests : IDisposable
{
    /// <summary>
    /// Each new instance takes the next port, counting up from 8960, so no two instances in one run
    /// listen on the same port.
    /// </summary>
    static int nextPort = 8960;
    readonly int port = nextPort++;
    DlgClient client;
    Thread ui;
    /// <summary>
    /// Baseline count of engine calls made before this test; later checks skip these entries.
    /// </summary>
    readonly int calls;

    public TrayTests()
    {
        // Settings are written before StartClient so the client starts with them;
        // StartWithAutoWOL_WakesTheServer follows the same order.
        Helpers.Set(Utility.PortTrayValue, port);
        Helpers.Set(Utility.CancelShutdownEnabled, 1);
        Helpers.Set("AutoWOL", 0);
        calls = Helpers.EngineCalls().Length;
        StartClient();
    }

    void StartClient()
    {
        DlgClient created = null;
        // The form is created on the thread that runs its loop, so its handle belongs to that
        // thread and other threads reach it through Invoke or BeginInvoke.
        ui = new Thread(() =>
        {
            created = new DlgClient();
            Application.Run(created);
        });
        // Windows Forms needs a single-threaded apartment; as a background thread, a loop that
        // outlives its form cannot keep the test process running.
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        // Invoke and BeginInvoke need a created handle, so the client is only handed out once it
        // has one.
        Assert.True(Helpers.WaitFor(() => created != null && created.IsHandleCreated));
        client = created;
    }

    public void Dispose()
    {
        // Under Mono a message loop on a thread other than the first may outlive its closed form,
        // so the closing, not the thread's end, is awaited.
        if (!client.IsDisposed)
            client.Invoke(new MethodInvoker(client.Close));
        Assert.True(Helpers.WaitFor(() => client.IsDisposed));
    }

    /// <summary>A broadcast stays on this machine only inside an isolated network namespace (see README).</summary>
    static bool Isolated
    {
        // If any interface is not loopback, the Wake-on-LAN tests return early and pass without
        // checking anything.
        get { return NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback); }
    }

    static void AssertMagicPacket(UdpClient receiver)
    {
        // With the timeout set, Receive throws a SocketException after 5 s instead of blocking
        // forever when no packet arrives.
        receiver.Client.ReceiveTimeout = 5000;
        IPEndPoint from = null;
        byte[] packet = receiver.Receive(ref from);
        // A magic packet is six 0xFF bytes followed by 16 copies of the 6-byte MAC: 6 + 16 × 6 =
        // 102 bytes, and the last copy starts at offset 96.
        Assert.Equal(102, packet.Length);
        Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55 }, packet.Skip(96).ToArray());
    }

    static AutoExitShutdownInfo Info(ShutdownMethod method)
    {
        return new AutoExitShutdownInfo { Machine = "127.0.0.1", ShutdownMethod = method };
    }

    string[] NewEngineCalls(int count)
    {
        // After the expected count is reached, the short sleep lets any extra call arrive, so
        // asserts on the exact number of lines can catch it.
        Assert.True(Helpers.WaitFor(() => Helpers.EngineCalls().Length >= calls + count));
        Thread.Sleep(300);
        return Helpers.EngineCalls().Skip(calls).ToArray();
    }

    void Click(string item)
    {
        ToolStripMenuItem menuItem = Helpers.Field<ToolStripMenuItem>(client, item);
        // BeginInvoke returns at once; with Invoke, a click that opens a modal box would block the
        // test thread, which must answer that box itself.
        client.BeginInvoke(new MethodInvoker(menuItem.PerformClick));
    }

    void SendRaw(string text)
    {
        using (TcpClient sender = new TcpClient("127.0.0.1", port))
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            sender.GetStream().Write(data, 0, data.Length);
        }
    }

    [Fact]
    public void Action_ReachesTheEngineWithItsIdAndTheClampedDelay()
    {
        new AutoExitEngine().SendActionToClient(Info(ShutdownMethod.Reboot));
        SendRaw(AEProtocol.Compose(AEProtocol.Act, AEProtocol.Version, (int)ShutdownMethod.Shutdown, "pc", 200, 80040001, "Shutdown", "", "", 0, ""));
        SendRaw(AEProtocol.Compose(AEProtocol.Act, AEProtocol.Version, (int)ShutdownMethod.LogOff, "pc", 60, 80040001, "LogOff", "", "", 0, ""));
        // One action comes through the engine and two arrive as raw messages.
        string[] lines = NewEngineCalls(3);
        Assert.Equal(3, lines.Length);
        // Each connection is read on its own thread, so the calls may come in any order.
        Assert.Contains("AESystemCall2 shutdownType=4 messageText=" + Environment.MachineName + " messageTimeout=30 reasonCode=80040001 reasonText=Reboot", lines);
        // The requested delay of 200 shows up as messageTimeout=30, while the delay of 60 in the
        // next message is kept as 60.
        Assert.Contains(lines, l => l.Contains("shutdownType=2 messageText=pc messageTimeout=30 "));
        Assert.Contains(lines, l => l.Contains("shutdownType=0 messageText=pc messageTimeout=60 "));
    }

    [Fact]
    public void Message_OpensDlgMessageWithItsText()
    {
        new AutoExitEngine().SendMessageToClient(Info(ShutdownMethod.Message), "hi there");
        DlgMessage message = (DlgMessage)Helpers.FindForm(f => f is DlgMessage);
        Assert.Equal("hi there", message.WarningMessage);
        Helpers.AnswerBox(message.Text);
        Assert.True(Helpers.WaitFor(() => !message.Visible));
    }

    [Fact]
    public void OtherProtocolVersion_GetsAnErrReply()
    {
        using (TcpClient sender = new TcpClient("127.0.0.1", port))
        {
            // Version 99 differs from AEProtocol.Version, so the client sends back an Err reply
            // and passes nothing to the engine.
            byte[] data = Encoding.UTF8.GetBytes(AEProtocol.Compose(AEProtocol.Msg, 99, (int)ShutdownMethod.Message, "hi", 30, 80040001));
            sender.GetStream().Write(data, 0, data.Length);
            sender.ReceiveTimeout = 10000;
            byte[] reply = new byte[256];
            int count = sender.GetStream().Read(reply, 0, reply.Length);
            Assert.Equal("<Err>Incorrect version:99<Eot>", Encoding.UTF8.GetString(reply, 0, count));
        }
        Assert.Empty(Helpers.EngineCalls().Skip(calls));
    }

    [Fact]
    public void Hibernate_IsRefusedWhenUnsupported()
    {
        new AutoExitEngine().SendActionToClient(Info(ShutdownMethod.Hibernate));
        // The expected outcome depends on the host. With hibernation supported, the engine gets
        // type 8. Without it, an "Error" box is shown and answered, and no call is made.
        if (new PowerManager().IsHibernationSupported())
        {
            Assert.Contains("shutdownType=8 ", NewEngineCalls(1)[0]);
            return;
        }
        Helpers.AnswerBox("Error");
        Thread.Sleep(500);
        Assert.Empty(Helpers.EngineCalls().Skip(calls));
    }

    [Fact]
    public void CancelShutdown_CallsTheEngineWithType13()
    {
        // The item is available only because the constructor enabled CancelShutdownEnabled.
        Assert.True(Helpers.Field<ToolStripMenuItem>(client, "popCancelShutdownMenuItem").Available);
        Click("popCancelShutdownMenuItem");
        Assert.StartsWith("AESystemCall2 shutdownType=13 ", NewEngineCalls(1)[0]);
    }

    [Fact]
    public void WakeUpServerNow_BroadcastsTheMagicPacketToTheWOLPort()
    {
        if (!Isolated)
            return;
        Helpers.Set(Utility.MacAddressValue, "00:11:22:33:44:55");
        Helpers.Set(Utility.WOLPortValue, 8999);
        using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Any, 8999)))
        {
            Click("popWakeUpServerMenuItem");
            Helpers.AnswerBox("");
            AssertMagicPacket(receiver);
        }
    }

    [Fact]
    public void StartWithAutoWOL_WakesTheServer()
    {
        if (!Isolated)
            return;
        // The constructor's client is closed so that a new one starts with AutoWOL set to 1. The
        // receiver is bound before that start, so the broadcast sent at startup is not missed.
        Dispose();
        Helpers.Set("AutoWOL", 1);
        Helpers.Set(Utility.MacAddressValue, "00:11:22:33:44:55");
        Helpers.Set(Utility.WOLPortValue, 8999);
        using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Any, 8999)))
        {
            StartClient();
            AssertMagicPacket(receiver);
        }
        Assert.True(Helpers.Field<ToolStripMenuItem>(client, "popWakeUpServerAutomaticallyMenuItem").Checked);
    }

    [Fact]
    public void WakeUpServerAutomatically_WritesAutoWOL()
    {
        // The click is awaited and the setting read after it: Mono's registry may refuse a write while
        // another thread opens the same key.
        ToolStripMenuItem item = Helpers.Field<ToolStripMenuItem>(client, "popWakeUpServerAutomaticallyMenuItem");
        client.Invoke(new MethodInvoker(item.PerformClick));
        // Each click toggles the setting, 1 and then 0; the default of -1 would show that nothing
        // was written.
        Assert.Equal(1, Utility.ReadIntFromRegistry(Utility.TelraRenKey, "AutoWOL", -1));
        client.Invoke(new MethodInvoker(item.PerformClick));
        Assert.Equal(0, Utility.ReadIntFromRegistry(Utility.TelraRenKey, "AutoWOL", -1));
    }

    [Fact]
    public void Diagnose_ShowsThePortAndTheWakeUpMac()
    {
        Helpers.Set(Utility.MacAddressValue, "00:11:22:33:44:55");
        Click("popDiagnoseMenuitem");
        DlgDiagnosis diagnosis = (DlgDiagnosis)Helpers.FindForm(f => f is DlgDiagnosis);
        // The diagnosis dialog is expected to hold exactly one TextBox; Single throws otherwise.
        string text = Helpers.Controls(diagnosis).OfType<TextBox>().Single().Text;
        Assert.Contains("port: " + port, text);
        Assert.Contains("MAC address: 00:11:22:33:44:55", text);
        Helpers.AnswerBox(diagnosis.Text);
    }

    [Fact]
    public void Exit_AsksThenStopsListening()
    {
        Click("popExitMenuitem");
        // Answering No leaves the client open; the Yes below closes the form and its listener.
        Helpers.AnswerBox("Info", DialogResult.No);
        Thread.Sleep(500);
        Assert.False(client.IsDisposed);
        Click("popExitMenuitem");
        Helpers.AnswerBox("Info", DialogResult.Yes);
        Assert.True(Helpers.WaitFor(() => client.IsDisposed));
        // Once the listener is stopped, the connection is refused and the constructor throws.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
        // A shown icon would be taken out of the tray by the finalizer after the display is gone, and hang the process.
        Assert.False(Helpers.Field<NotifyIcon>(client, "notifyIcon1").Visible);
    }
}
