using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.AutoExit;
using Microsoft.Win32;
using Xunit;

static class Helpers
{
    /// <summary>Mono's registry sometimes refuses a write while another thread opens or closes the same key
    /// ("marked for deletion"); WriteToRegistry then gives false, and the write is tried again.</summary>
    public static void Set(string name, object value)
    {
        Assert.True(WaitFor(() => Utility.WriteToRegistry(Utility.TelraRenKey, name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String)));
    }

    public static void DeleteKey(string key)
    {
        Registry.LocalMachine.DeleteSubKeyTree(key, false);
    }

    public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > milliseconds)
                return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>Waits for an open form, on any thread, that matches.</summary>
    public static Form FindForm(Func<Form, bool> match)
    {
        Form found = null;
        WaitFor(() => (found = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && match(f))) != null);
        Assert.NotNull(found);
        return found;
    }

    /// <summary>Closes a message box with the given caption, clicking the button that gives result.</summary>
    public static void AnswerBox(string caption, DialogResult result = DialogResult.OK)
    {
        Form box = FindForm(f => f.Text == caption);
        box.Invoke(new MethodInvoker(() =>
        {
            Button button = Controls(box).OfType<Button>()
                .FirstOrDefault(b => b.DialogResult == result || b.Text.Replace("&", "") == result.ToString());
            if (button != null)
                button.PerformClick();
            else
                box.Close();
        }));
    }

    public static Control[] Controls(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c))).ToArray();
    }

    public static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(owner);
    }

    /// <summary>The lines that the engine's stand-in appended to sengcore.log.</summary>
    public static string[] EngineCalls()
    {
        return File.Exists("sengcore.log") ? File.ReadAllLines("sengcore.log") : new string[0];
    }
}
