/*
 * Starts the tray application unless another process already holds the named mutex. A second
 * launch broadcasts WM_USER+2 and quits. The first launch initializes WinForms and runs
 * TrayAppContext on an STA thread, with a logger factory that is disposed after the message loop
 * ends.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using CopyHotKey.Infrastructure;
using Microsoft.Extensions.Logging;
using CopyHotKey.Interop;

namespace CopyHotKey;

public static class CopyHotKeyApp
{
    private static Mutex? _singleInstanceMutex;
    [STAThread]
    public static void Main()
    {
        const string mutexName = "CopyHotKeySingleton";
        bool createdNew;
        // With initiallyOwned true, createdNew reports whether this call created the mutex or
        // found one that already existed.
        _singleInstanceMutex = new Mutex(true, mutexName, out createdNew);
        if (!createdNew)
        {
            // Already running; try to ping existing instance's hidden window
            NativeMethods.PostMessage(NativeConstants.HWND_BROADCAST, NativeConstants.WM_USER + 2, IntPtr.Zero, IntPtr.Zero);
            return;
        }

        ApplicationConfiguration.Initialize();

        using var loggerFactory = Logging.CreateLoggerFactory();
        Application.Run(new TrayAppContext(loggerFactory));
    }
}
