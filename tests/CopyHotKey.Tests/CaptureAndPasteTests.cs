/*
 * Drives the clipboard monitor, the paster, the hotkey manager and the hidden message window
 * against the real clipboard and message loop. Each test runs on the shared UI thread through
 * Desktop.Run. Changes are made through the Clipboard class or keybd_event and then awaited with
 * Desktop.Pump, because capture, hotkeys and pings arrive as window messages that only get handled
 * while messages are pumped. In these tests position 1 of a history is its newest item.
 */
using CopyHotKey.Interop;
using Microsoft.Extensions.Logging.Abstractions;

namespace CopyHotKey.Tests;

/// <summary>
/// Through the program's window, monitor, paster and hotkeys on the X server, with the user32
/// stand-in.
/// </summary>
public class CaptureAndPasteTests
{
    [Fact]
    public void Clipboard_changes_reach_history_unless_paused_blacklisted_or_marked_session_only() => Desktop.Run(() =>
    {
        // Under the pointer, this window is the foreground app: the test itself.
        using var app = new Form { StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.Bounds, TopMost = true };
        app.Show();
        using var window = new NativeMessageWindow();
        var history = new HistoryStore(20, 100_000);
        using var monitor = new ClipboardMonitor(window, history, new Settings(), NullLogger.Instance);
        // The monitor records nothing until Start is called.
        monitor.Start();

        Clipboard.SetText("first capture");
        // Pump returns false if the text has not arrived within its default 5 seconds, which fails
        // the assert.
        Assert.True(Desktop.Pump(() => history.GetNth(1)?.Text == "first capture"));
        Assert.False(history.GetNth(1)!.IsSessionOnly);

        monitor.SetPaused(true);
        Clipboard.SetText("while paused");
        // Waits the full 500 ms, since nothing should arrive. The newest item must still be the
        // earlier capture.
        Desktop.Pump(500);
        Assert.Equal("first capture", history.GetNth(1)!.Text);
        monitor.SetPaused(false);

        var secret = new DataObject();
        secret.SetData(DataFormats.UnicodeText, "secret");
        // A zero 4-byte value in this clipboard format asks for the data to be kept out of
        // clipboard history. The test expects the monitor to store such an item but flag it
        // session-only.
        secret.SetData("CanIncludeInClipboardHistory", new MemoryStream(BitConverter.GetBytes(0)));
        // Passing true keeps the data on the clipboard after this call returns.
        Clipboard.SetDataObject(secret, true);
        Assert.True(Desktop.Pump(() => history.GetNth(1)?.Text == "secret"));
        Assert.True(history.GetNth(1)!.IsSessionOnly);

        var source = history.GetNth(1)!.SourceExe;
        Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().ProcessName, source);
        // The entry is the process name upper-cased with ".exe" added, so the test expects
        // blacklist matching to ignore case and the extension.
        monitor.SetBlacklist(new[] { "other", source.ToUpperInvariant() + ".exe" });
        Clipboard.SetText("from a blacklisted app");
        Desktop.Pump(500);
        Assert.Equal("secret", history.GetNth(1)!.Text);
    });

    [Fact]
    public void Paste_puts_the_nth_item_on_the_clipboard_and_out_of_range_changes_nothing() => Desktop.Run(() =>
    {
        var history = Desktop.History("newest", "second", "third");
        var paster = Desktop.Paster(history);

        // Positions are counted from the newest: position 3 of ("newest", "second", "third") is
        // "third".
        paster.PasteNth(3);
        Assert.Equal("third", Clipboard.GetText());
        paster.PastePrevious();
        Assert.Equal("second", Clipboard.GetText());
        // Only three items exist, so position 4 must leave the clipboard still holding "second".
        paster.PasteNth(4);
        Assert.Equal("second", Clipboard.GetText());
        paster.PasteText("snippet body");
        Assert.Equal("snippet body", Clipboard.GetText());
    });

    [Fact]
    public void A_key_press_reaches_its_hotkey_handler_and_a_taken_combination_is_refused() => Desktop.Run(() =>
    {
        using var window = new NativeMessageWindow();
        var history = Desktop.History("newest", "second");
        var settings = new Settings { HelpHotkey = "Ctrl+Shift+F7" };
        using var hotkeys = new HotkeyManager(window, settings, Desktop.Paster(history), history);
        int helpShown = 0;
        // The second callback is the one counted as the help handler.
        hotkeys.RegisterFromSettings(() => { }, () => helpShown++);

        // Presses the keys down in order and releases them in reverse below, so the full
        // combination is held when the last key goes down.
        foreach (var vk in new byte[] { NativeConstants.VK_CONTROL, NativeConstants.VK_SHIFT, 0x76 }) User32.keybd_event(vk, 0, 0, UIntPtr.Zero);
        foreach (var vk in new byte[] { 0x76, NativeConstants.VK_SHIFT, NativeConstants.VK_CONTROL }) User32.keybd_event(vk, 0, NativeConstants.KEYEVENTF_KEYUP, UIntPtr.Zero);
        Assert.True(Desktop.Pump(() => helpShown == 1));

        var registrar = new User32HotkeyRegistrar();
        // The test expects F7 with these modifiers to be refused while the manager's registration
        // holds it. F8 with the same modifiers is accepted and is released again under id 99.
        Assert.False(registrar.RegisterHotKey(window.Handle, 99, 0x4006, (uint)Keys.F7));
        Assert.True(registrar.RegisterHotKey(window.Handle, 99, 0x4006, (uint)Keys.F8));
        registrar.UnregisterHotKey(window.Handle, 99);
    });

    [Fact]
    public void A_broadcast_ping_reaches_the_hidden_window() => Desktop.Run(() =>
    {
        using var window = new NativeMessageWindow();
        int pings = 0;
        window.PingReceived += (_, __) => pings++;

        // A broadcast reaches every top-level window, the hidden one included.
        NativeMethods.PostMessage(NativeConstants.HWND_BROADCAST, NativeConstants.WM_USER + 2, IntPtr.Zero, IntPtr.Zero);

        Assert.True(Desktop.Pump(() => pings == 1));
    });
}
