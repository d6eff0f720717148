namespace CopyHotKey.Interop;

internal static class NativeConstants
{
    public static readonly IntPtr HWND_BROADCAST = new(0xFFFF);
    public const int WM_USER = 0x0400;
    public const int WM_HOTKEY = 0x0312;
    public const int WM_CLIPBOARDUPDATE = 0x031D;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    public const byte VK_SHIFT = 0x10;
    public const byte VK_CONTROL = 0x11;
    public const byte VK_MENU = 0x12;
    public const byte VK_LWIN = 0x5B;
    public const byte VK_V = 0x56;
}
