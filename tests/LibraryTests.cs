/*
 * Exercises the shared library on its own: Wake-on-LAN sending and MAC lookup with its registry
 * cache, the registry and string helpers, log writing, power-state detection and localized
 * strings. Registry keys are deleted before they are used, so each check starts from a known
 * state, and results are compared both as returned and as stored in the registry.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;
using Xunit;

public class LibraryTests
{
    /// <summary>
    /// Registry keys that the MAC lookup reads; the tests write and delete them to control what the
    /// lookup finds.
    /// </summary>
    const string Clients = @"SOFTWARE\Microsoft\Windows Home Server\Transport\Clients";
    const string Server = @"SOFTWARE\Microsoft\Windows Home Server\Transport\Server";

    [Fact]
    public void WOL_SendsOneMagicPacketPerMac_ThenThrowsOnAMalformedOne()
    {
        // Port 0 lets the system choose a free port, read on the next line.
        using (UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            int port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
            // The third address is malformed, so the call throws, yet the two valid ones before it
            // have already been sent and are read below.
            Assert.Throws<ArgumentException>(() => WOL.SendWOLPacket("127.0.0.1", "00:11:22:33:44:55,66-77-88-99-AA-BB,01:02", port));
            receiver.Client.ReceiveTimeout = 5000;
            IPEndPoint from = null;
            foreach (string mac in new[] { "001122334455", "66778899AABB" })
            {
                byte[] packet = receiver.Receive(ref from);
                // 102 bytes: 6 bytes of 0xFF followed by the 6-byte address repeated 16 times, 6 +
                // 96.
                Assert.Equal(102, packet.Length);
                // BitConverter gives "FF-FF-…", so the dashes are removed before comparing with
                // the hex string; either separator in the input yields the same bytes.
                Assert.Equal(new string('F', 12) + string.Concat(Enumerable.Repeat(mac, 16)), BitConverter.ToString(packet).Replace("-", ""));
            }
            // No third packet was sent.
            Assert.Equal(0, receiver.Available);
        }
    }

    [Fact]
    public void WOL_GetMacAddress_TriesTheCacheThenTheClientListThenTheNetwork_AndCaches()
    {
        string cache = Utility.TelraRenKey + @"\localhost";
        Helpers.DeleteKey(cache);
        Helpers.DeleteKey(Clients);
        // The client list is matched by machine name: "LOCALHOST" here is found for a lookup of
        // "localhost".
        Utility.WriteToRegistry(Clients + @"\1", "MachineName", "LOCALHOST", Microsoft.Win32.RegistryValueKind.String);
        Utility.WriteToRegistry(Clients + @"\1", "MACAddress", "00:11:22:33:44:55", Microsoft.Win32.RegistryValueKind.String);
        // Found in the client list and then stored under a per-host key below TelraRenKey.
        Assert.Equal("00:11:22:33:44:55", WOL.GetMacAddress("localhost"));
        Assert.Equal("00:11:22:33:44:55", Utility.ReadStringFromRegistry(cache, Utility.MacAddressValue));

        Helpers.DeleteKey(Clients);
        // With the client list gone, the cached value still answers.
        Assert.Equal("00:11:22:33:44:55", WOL.GetMacAddress("localhost"));

        // localhost is 127.0.0.1, held by the loopback interface, whose address is all zeros.
        Helpers.DeleteKey(cache);
        Assert.Equal("00-00-00-00-00-00", WOL.GetMacAddress("localhost"));
        Assert.Equal("00-00-00-00-00-00", Utility.ReadStringFromRegistry(cache, Utility.MacAddressValue));

        // No interface holds 127.0.0.2 and nothing answers ARP for it: nothing found, nothing cached.
        cache = Utility.TelraRenKey + @"\127.0.0.2";
        Helpers.DeleteKey(cache);
        // When nothing is found, the result uses colons, unlike the dash form of an address the
        // network gave.
        Assert.Equal("00:00:00:00:00:00", WOL.GetMacAddress("127.0.0.2"));
        Assert.Equal("", Utility.ReadStringFromRegistry(cache, Utility.MacAddressValue));
    }

    [Fact]
    public void WOL_GetServerMacAddress_NeedsTheServerName_AndStoresWhatTheNetworkFinds()
    {
        string server;
        string cache = Utility.TelraRenKey + @"\localhost";
        Helpers.DeleteKey(Server);
        // With no server key, the server name comes back as "SERVER" and no address is found.
        Assert.Equal("00:00:00:00:00:00", WOL.GetServerMacAddress(out server));
        Assert.Equal("SERVER", server);

        Utility.WriteToRegistry(Server, Utility.ServerName, "localhost", Microsoft.Win32.RegistryValueKind.String);
        // A cached colon form is returned as it is, while the network result, in dash form, is
        // written over it in the cache.
        Utility.WriteToRegistry(cache, Utility.MacAddressValue, "00:00:00:00:00:00", Microsoft.Win32.RegistryValueKind.String);
        Assert.Equal("00:00:00:00:00:00", WOL.GetServerMacAddress(out server));
        Assert.Equal("localhost", server);
        Assert.Equal("00-00-00-00-00-00", Utility.ReadStringFromRegistry(cache, Utility.MacAddressValue));

        Helpers.DeleteKey(cache);
        // With no cache, the network result is returned directly.
        Assert.Equal("00-00-00-00-00-00", WOL.GetServerMacAddress(out server));
        Helpers.DeleteKey(Server);
    }

    [Fact]
    public void Utility_RegistrySettings_ReadBackWithTheirDefaults()
    {
        string key = Utility.TelraRenKey + @"\test";
        Helpers.DeleteKey(key);
        Assert.Equal("", Utility.ReadStringFromRegistry(key, "Missing"));
        // A missing value gives "" for strings and the given default for numbers.
        Assert.Equal(7, Utility.ReadIntFromRegistry(key, "Missing", 7));
        Assert.True(Utility.WriteToRegistry(key, "Number", 42, Microsoft.Win32.RegistryValueKind.DWord));
        Assert.True(Utility.WriteToRegistry(key, "Text", "12", Microsoft.Win32.RegistryValueKind.String));
        Assert.True(Utility.WriteToRegistry(key, "Word", "twelve", Microsoft.Win32.RegistryValueKind.String));
        Assert.Equal(42, Utility.ReadIntFromRegistry(key, "Number", 7));
        // A string that parses as a number is read as that number; "twelve" does not parse, so the
        // default 7 comes back.
        Assert.Equal(12, Utility.ReadIntFromRegistry(key, "Text", 7));
        Assert.Equal(7, Utility.ReadIntFromRegistry(key, "Word", 7));
        Assert.Equal("twelve", Utility.ReadStringFromRegistry(key, "Word"));
        Helpers.DeleteKey(key);
    }

    [Fact]
    public void Utility_SplitString_KeepsEmptyFields()
    {
        // Adjacent and trailing separators each give an empty field, so "a<><>bc<>" gives four
        // fields.
        Assert.Equal(new[] { "a", "", "bc", "" }, Utility.SplitString("a<>" + "<>bc<>", "<>"));
        Assert.Equal(new[] { "abc" }, Utility.SplitString("abc", "<>"));
        // An empty string still gives one empty field, so callers can always read element 0.
        Assert.Equal(new[] { "" }, Utility.SplitString("", "<>"));
    }

    static string[] LogLines(string file)
    {
        // Log files are read from this fixed folder.
        file = @"c:\temp\" + file;
        return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
    }

    static void AssertLogged(string line, DateTime before, string function, string message)
    {
        // The line holds the time it was written; one of the seconds from before till now fits.
        bool found = false;
        // Log times have one-second resolution and the write may fall in the second before or
        // after `before`, so each second in that range is formatted and passed through
        // Utility.CString with true, the form the written line has.
        for (DateTime t = before.AddSeconds(-1); t <= DateTime.Now && !found; t = t.AddSeconds(1))
            found = line == Utility.CString(t.ToString("dd-MM-yyyy @ HH:mm:ss") + "\t>" + function + "\t>" + message, true);
        Assert.True(found);
    }

    [Fact]
    public void Utility_WriteToLog_AppendsOneScrambledLinePerCall()
    {
        // With level 1, both an Info and a Debug entry for this module are written to
        // aewhsserver.log.
        Helpers.Set(Utility.LoggingValue, 1);
        int count = LogLines("aewhsserver.log").Length;
        DateTime before = DateTime.Now;
        Utility.WriteToLog(LogType.Info, "aeserver", "Function", "first");
        Utility.WriteToLog(LogType.Debug, "aeserver", "Function", "second");
        string[] lines = LogLines("aewhsserver.log");
        // Counting from the length before the calls, so the test passes with an existing log file.
        Assert.Equal(count + 2, lines.Length);
        AssertLogged(lines[count], before, "Function", "first");
        AssertLogged(lines[count + 1], before, "Function", "second");
    }

    [Fact]
    public void Utility_WriteToLog_LevelPicksWhatIsWrittenAndWhere()
    {
        int receiver = LogLines("aewhsclient_receiver.log").Length, unknown = LogLines("aeunknown.log").Length;
        // At level 0 the Info entry is dropped and only the Error entry is written, into
        // aeunknown.log.
        Helpers.Set(Utility.LoggingValue, 0);
        Utility.WriteToLog(LogType.Info, "aereceiver", "F", "not written");
        Utility.WriteToLog(LogType.Error, "aereceiver", "F", "written");
        Assert.Equal(unknown + 1, LogLines("aeunknown.log").Length);
        // At level 2 this module's entries go to their own file.
        Helpers.Set(Utility.LoggingValue, 2);
        Utility.WriteToLog(LogType.Info, "aereceiver", "F", "own file");
        Assert.Equal(receiver + 1, LogLines("aewhsclient_receiver.log").Length);
        // At level 1 the same module writes to aeunknown.log again, so the count there is now two
        // above the start.
        Helpers.Set(Utility.LoggingValue, 1);
        Utility.WriteToLog(LogType.Info, "aereceiver", "F", "unknown");
        Assert.Equal(unknown + 2, LogLines("aeunknown.log").Length);
    }

    [Fact]
    public void PowerManager_AnswersFromTheKernelsSleepStates()
    {
        // Reads the kernel's list of supported sleep states; with no such file the list is empty
        // and both answers are expected to be false.
        string states = File.Exists("/sys/power/state") ? File.ReadAllText("/sys/power/state") : "";
        string[] words = states.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        PowerManager power = new PowerManager();
        // Soft-off is expected to be supported in any case.
        Assert.True(power.IsSoftOffSupported());
        Assert.Equal(words.Contains("disk"), power.IsHibernationSupported());
        // Sleep counts as supported when any of standby, freeze or mem appears.
        Assert.Equal(words.Intersect(new[] { "standby", "freeze", "mem" }).Any(), power.IsSleepSupported());
    }

    [Fact]
    public void LanguageResources_GivesTheCulturesTextOrTheDefault()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal("Abbrechen", LanguageResources.GetString("Cancel", "Cancel"));
            // For this id the English default is expected even in de-DE.
            Assert.Equal("Wake On Wan Details", LanguageResources.GetString("WakeOnWanDetails", "Wake On Wan Details"));
            Assert.Equal("default", LanguageResources.GetString("NoSuchId", "default"));
            Thread.CurrentThread.CurrentCulture = new CultureInfo("nl-NL");
            // A culture without these strings gives the default.
            Assert.Equal("Cancel", LanguageResources.GetString("Cancel", "Cancel"));
        }
        finally
        {
            // The thread's culture is restored so later tests on this thread are not affected.
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }
}
