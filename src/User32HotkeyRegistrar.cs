/*
 * Passes hotkey registration and release straight to the User32 interop calls, returning the
 * registration result unchanged.
 */
using System;
using CopyHotKey.Interop;

namespace CopyHotKey;

internal sealed class User32HotkeyRegistrar : IHotkeyRegistrar
{
    public bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk)
    {
        return User32.RegisterHotKey(hWnd, id, modifiers, vk);
    }

    public void UnregisterHotKey(nint hWnd, int id)
    {
        User32.UnregisterHotKey(hWnd, id);
    }
}
