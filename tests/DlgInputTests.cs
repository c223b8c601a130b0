/*
 * Drives DlgInput through its real ShowDialog: a Shown handler fills the private text boxes by
 * reflection and clicks OK, and the tests then check the dialog's properties and the wake-up
 * settings saved in the registry. Registry values set before each dialog serve both as the values
 * it shows and as a check on what OK saves or leaves alone.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;
using Xunit;

public class DlgInputTests
{
    /// <summary>Shows the dialog as a caller does; once it is shown, fills it in and clicks OK.</summary>
    static DialogResult Show(DlgInput dialog, Action<DlgInput> fill)
    {
        // The handler runs only once the dialog is shown, so the controls already hold what the
        // dialog loaded and can be read before they are overwritten.
        dialog.Shown += (s, e) =>
        {
            fill(dialog);
            Helpers.Field<Button>(dialog, "okButton").PerformClick();
        };
        // Returns after OK is handled, with the result the dialog set, or with Cancel if the
        // dialog closed itself.
        return dialog.ShowDialog();
    }

    static TextBox Box(DlgInput dialog, string name)
    {
        return Helpers.Field<TextBox>(dialog, name);
    }

    [Fact]
    public void MacMode_AcceptsMacAddressesWithEitherSeparator()
    {
        Helpers.Set(Utility.WOWFqdn, "wake.example");
        // The MacAddress set here is what the box shows first, as checked on the next lines.
        using (DlgInput dialog = new DlgInput { Mode = InputMode.Mac, MacAddress = "00:00:00:00:00:01" })
        {
            string shown = null;
            DialogResult result = Show(dialog, d =>
            {
                shown = Box(d, "MessageTextbox").Text;
                // Two addresses, one with colons and one with dashes, plus a trailing comma that
                // the dialog drops from MacAddress.
                Box(d, "MessageTextbox").Text = "00:11:22:33:44:55,66-77-88-99-AA-BB,";
            });
            Assert.Equal("00:00:00:00:00:01", shown);
            Assert.Equal(DialogResult.OK, result);
            Assert.Equal("00:11:22:33:44:55,66-77-88-99-AA-BB", dialog.MacAddress);
        }
        // Mac mode must not touch the saved server name.
        Assert.Equal("wake.example", Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.WOWFqdn));
    }

    [Fact]
    public void MacMode_EmptyBoxClosesAsCancel_WithoutSaving()
    {
        Helpers.Set(Utility.WOWMac, "00:11:22:33:44:55");
        using (DlgInput dialog = new DlgInput { Mode = InputMode.Mac })
        {
            // An empty box closes the dialog as Cancel, MacAddress stays null, and the saved MAC
            // address keeps its old value.
            Assert.Equal(DialogResult.Cancel, Show(dialog, d => Box(d, "MessageTextbox").Text = ""));
            Assert.Null(dialog.MacAddress);
        }
        Assert.Equal("00:11:22:33:44:55", Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.WOWMac));
    }

    [Fact]
    public void MalformedMacOrMissingName_ShowsTheErrorAndKeepsTheDialogOpen()
    {
        // An empty saved server name makes the otherwise valid address fail with a Warning rather
        // than an Error.
        Helpers.Set(Utility.WOWFqdn, "");
        using (DlgInput dialog = new DlgInput { Mode = InputMode.MacIpPort })
        {
            dialog.Shown += (s, e) =>
            {
                Button ok = Helpers.Field<Button>(dialog, "okButton");
                // Seven groups and an 18-digit string are malformed and raise an Error box; the
                // 17-character address is well formed and raises a Warning because no name is
                // given.
                foreach (string text in new[] { "00:11:22:33:44:55:66", "001122334455667788", "00:11:22:33:44:55" })
                {
                    Box(dialog, "MessageTextbox").Text = text;
                    // Started before the click because PerformClick blocks on the modal box until
                    // the answering task closes it from another thread.
                    var answer = System.Threading.Tasks.Task.Run(() => Helpers.AnswerBox(text.Length == 17 ? "Warning" : "Error"));
                    ok.PerformClick();
                    answer.Wait();
                    // DialogResult stays None after each box, so the dialog stays open for the
                    // next attempt.
                    Assert.Equal(DialogResult.None, dialog.DialogResult);
                }
                dialog.Close();
            };
            dialog.ShowDialog();
            // After the Warning, MacAddress still holds the last well-formed address.
            Assert.Equal("00:11:22:33:44:55", dialog.MacAddress);
        }
    }

    [Fact]
    public void MacIpPortMode_ShowsTheSavedValues_AndSavesWhatOkConfirms()
    {
        Helpers.Set(Utility.WOWMac, "00:11:22:33:44:55");
        Helpers.Set(Utility.WOWFqdn, "old.example");
        using (DlgInput dialog = new DlgInput { Mode = InputMode.MacIpPort })
        {
            string[] shown = null;
            DialogResult result = Show(dialog, d =>
            {
                // The dialog shows the saved MAC address and server name before anything is typed.
                shown = new[] { Box(d, "MessageTextbox").Text, Box(d, "FQDNTextBox").Text };
                Box(d, "MessageTextbox").Text = "66-77-88-99-AA-BB";
                Box(d, "FQDNTextBox").Text = "new.example";
                // Sets the wake-up port that WOLPort gives back after OK.
                Helpers.Field<NumericUpDown>(d, "WOLPortNumericUpDown").Value = 7;
            });
            Assert.Equal(new[] { "00:11:22:33:44:55", "old.example" }, shown);
            Assert.Equal(DialogResult.OK, result);
            Assert.Equal("new.example", dialog.Machine);
            Assert.Equal(7, dialog.WOLPort);
        }
        // OK saves both the new MAC address and the new name into the registry.
        Assert.Equal("66-77-88-99-AA-BB", Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.WOWMac));
        Assert.Equal("new.example", Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.WOWFqdn));
    }

    [Fact]
    public void NormalMode_GivesBackTheMessage_AndKeepsTheWakeUpSettings()
    {
        Helpers.Set(Utility.WOWMac, "00:11:22:33:44:55");
        Helpers.Set(Utility.WOWFqdn, "wake.example");
        using (DlgInput dialog = new DlgInput { Mode = InputMode.Normal })
        {
            Assert.Equal(DialogResult.OK, Show(dialog, d => Box(d, "MessageTextbox").Text = "Back in five minutes"));
            // Normal mode gives back the typed text as Message.
            Assert.Equal("Back in five minutes", dialog.Message);
        }
        // Normal mode leaves both saved wake-up values as they were.
        Assert.Equal("00:11:22:33:44:55", Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.WOWMac));
        Assert.Equal("wake.example", Utility.ReadStringFromRegistry(Utility.TelraRenKey, Utility.WOWFqdn));
    }
}
