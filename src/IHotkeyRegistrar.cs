namespace CopyHotKey;

public interface IHotkeyRegistrar
{
    bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);

    void UnregisterHotKey(nint hWnd, int id);
}
