using CopyHotKey.Interop;

namespace CopyHotKey;

/// <summary>
/// Hidden top-level window that receives hotkeys, clipboard notices, the shell's TaskbarCreated
/// message and the second launch's ping. It is top-level, not message-only, so HWND_BROADCAST
/// reaches it.
/// </summary>
public sealed class NativeMessageWindow : NativeWindow, IDisposable
{
    private static readonly int WmTaskbarCreated = (int)User32.RegisterWindowMessage("TaskbarCreated");

    public event EventHandler<HotkeyEventArgs>? HotkeyPressed;
    public event EventHandler? TaskbarCreated;
    public event EventHandler? PingReceived;
    public event EventHandler? ClipboardUpdated;

    public NativeMessageWindow()
    {
        CreateHandle(new CreateParams { Caption = "CopyHotKey" });
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == NativeConstants.WM_HOTKEY) HotkeyPressed?.Invoke(this, new HotkeyEventArgs(m.WParam.ToInt32()));
        else if (m.Msg == NativeConstants.WM_CLIPBOARDUPDATE) ClipboardUpdated?.Invoke(this, EventArgs.Empty);
        else if (m.Msg == NativeConstants.WM_USER + 2) PingReceived?.Invoke(this, EventArgs.Empty);
        else if (WmTaskbarCreated != 0 && m.Msg == WmTaskbarCreated) TaskbarCreated?.Invoke(this, EventArgs.Empty);
        base.WndProc(ref m);
    }

    public void Dispose()
    {
        try
        {
            DestroyHandle();
        }
        catch (InvalidCastException)
        {
            // Mono's DestroyHandle only works for a Control's window; the handle is released
            // instead, so no message reaches this object any more.
            ReleaseHandle();
        }
    }
}
