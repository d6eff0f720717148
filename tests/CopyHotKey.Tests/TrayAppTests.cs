/*
 * Starts and stops the real TrayAppContext on the UI thread and inspects its private state through
 * reflection. It covers start-up import of the clipboard, history saved at exit (encrypted or
 * plain), recovery of the start-with-Windows checkbox when writing settings fails, and cancelling
 * the snippet manager. Tests that change saved settings restore defaults in finally, so later
 * tests start from the same state.
 */
using System.Reflection;

namespace CopyHotKey.Tests;

/// <summary>
/// Through the program's own start-up and exit (TrayAppContext).
/// </summary>
public class TrayAppTests
{
    private static string HistoryPath => Path.Combine(Desktop.AppDataDir, "history.json");

    /// <summary>
    /// Pumps 200 ms so start-up work handled through messages can run before the callback, then
    /// exits. The returned store reflects the state after exit.
    /// </summary>
    private static HistoryStore RunApp(Action<HistoryStore>? whileRunning = null)
    {
        var app = new TrayAppContext();
        var history = Desktop.Field<HistoryStore>(app, "_history");
        Desktop.Pump(200);
        whileRunning?.Invoke(history);
        app.ExitThread();
        return history;
    }

    [Fact]
    public void Start_up_imports_the_text_on_the_os_clipboard() => Desktop.Run(() =>
    {
        Clipboard.SetText("on the clipboard before start");

        var history = RunApp();

        Assert.Equal("on the clipboard before start", history.GetNth(1)?.Text);
    });

    [Fact]
    public void History_is_saved_at_exit_encrypted_or_plain_and_loads_back_without_session_only_items() => Desktop.Run(() =>
    {
        // Settings are saved before the app starts so the app picks them up at start-up.
        new Settings { PersistHistory = true, EncryptHistoryAtRest = true }.Save();
        try
        {
            RunApp(h =>
            {
                h.Clear();
                h.AddText("kept across restarts", "test");
                h.AddSnapshot("session secret", null, null, null, null, "test", isSessionOnly: true);
            });
            var bytes = File.ReadAllBytes(HistoryPath);
            // The encrypted file begins with a 9-byte ASCII header line, and the plain text must
            // not appear anywhere in it.
            Assert.Equal("DPAPI-V1\n", System.Text.Encoding.ASCII.GetString(bytes, 0, 9));
            Assert.DoesNotContain("kept across restarts", System.Text.Encoding.UTF8.GetString(bytes));

            new Settings { PersistHistory = true, EncryptHistoryAtRest = false }.Save();
            // Loads the file written encrypted even though settings now say plain. Exiting
            // rewrites it plain, as the last assert checks.
            var loaded = RunApp();
            // Reads the oldest position, since start-up may put the current clipboard text on top.
            Assert.Equal("kept across restarts", loaded.GetNth(loaded.Count)!.Text);
            Assert.DoesNotContain(loaded.Items, i => i.Text == "session secret");
            Assert.Contains("kept across restarts", File.ReadAllText(HistoryPath));
        }
        finally
        {
            new Settings().Save();
            File.Delete(HistoryPath);
        }
    });

    [Fact]
    public void A_failed_start_with_windows_write_puts_the_checkbox_back_once() => Desktop.Run(() =>
    {
        var app = new TrayAppContext();
        var startupItem = Desktop.Field<ToolStripMenuItem>(app, "_startupItem");
        // A directory at the settings path makes writing settings fail.
        File.Delete(Settings.FilePath);
        Directory.CreateDirectory(Settings.FilePath);
        try
        {
            startupItem.Checked = true;
            // The test expects the failed write to put the checkbox back to unchecked.
            Assert.False(startupItem.Checked);
        }
        finally
        {
            Directory.Delete(Settings.FilePath);
            // With the path writable again, switching on then off leaves start-with-Windows off
            // for later tests.
            startupItem.Checked = true;
            startupItem.Checked = false;
            app.ExitThread();
        }
    });

    [Fact]
    public void Cancel_in_the_snippet_manager_keeps_the_snippets_as_they_were() => Desktop.Run(() =>
    {
        new Settings { Snippets = new[] { new Snippet("Greeting", "hello") } }.Save();
        var app = new TrayAppContext();
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Ticks only while messages are pumped on this thread. It finds the dialog by its title,
        // edits its first text box, clicks its cancel button and stops itself.
        timer.Tick += (_, __) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Manage Snippets");
            if (form == null) return;
            timer.Stop();
            form.Controls.OfType<TextBox>().First().Text = "Edited";
            form.CancelButton!.PerformClick();
        };
        try
        {
            timer.Start();
            // Calls the private method through reflection. The timer acts while the dialog is
            // open.
            typeof(TrayAppContext).GetMethod("ShowSnippetManager", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(app, null);
            Assert.Equal("Greeting", Desktop.Field<Settings>(app, "_settings").Snippets![0].Title);
        }
        finally
        {
            app.ExitThread();
            new Settings().Save();
        }
    });
}
