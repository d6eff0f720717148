namespace CopyHotKey;

public sealed class HotkeyEventArgs : EventArgs
{
    public HotkeyEventArgs(int id)
    {
        Id = id;
    }

    public int Id { get; }
}
