/*
 * Builds and caches the tray icon. GetTrayIcon asks DpiAwareTraySizing for the wanted size and
 * inner scale and renders a new icon only when either has changed. The source icon is loaded once,
 * from an embedded resource or else the system application icon, and kept in _traySource for later
 * renders. Dispose releases both the rendered icon and the source.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CopyHotKey;

internal static class AppIcons
{
    private static Icon? _traySource;
    private static Icon? _trayIcon;
    private static int _trayIconSize;
    private static float _trayInnerScale;

    public static Icon GetTrayIcon()
    {
        try
        {
            var desired = DpiAwareTraySizing.GetDesiredTraySize();
            var scale = DpiAwareTraySizing.GetTrayInnerScale();
            // The cached icon is reused only while the width matches and the scale has moved by
            // less than 0.01.
            if (_trayIcon != null && _trayIconSize == desired.Width && Math.Abs(_trayInnerScale - scale) < 0.01f)
            {
                return _trayIcon;
            }

            var source = _traySource ?? LoadEmbedded("CopyHotKey.Assets.CopyHotKeyTray.ico") ?? LoadEmbedded("CopyHotKey.Assets.CopyHotKey.ico") ?? SystemIcons.Application;
            _traySource = source;

            using var bmp = DpiAwareTraySizing.RenderTrayIcon(source, desired, scale);
            var hicon = bmp.GetHicon();
            if (_trayIcon != null)
            {
                try { _trayIcon.Dispose(); } catch { }
            }
            _trayIcon = (Icon)Icon.FromHandle(hicon).Clone();
            _trayIconSize = desired.Width;
            _trayInnerScale = scale;
            return _trayIcon;
        }
        catch
        {
            // If sizing or rendering fails, the stock application icon is returned and nothing is
            // cached.
            return SystemIcons.Application;
        }
    }

    public static void Dispose()
    {
        try { _trayIcon?.Dispose(); } catch { }
        try { _traySource?.Dispose(); } catch { }
    }

    private static Icon? LoadEmbedded(string nameSuffix)
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            var names = asm.GetManifestResourceNames();
            // The resource is matched by name suffix, ignoring case, so any namespace prefix
            // works; the first matching name wins.
            var match = names.FirstOrDefault(n => n.EndsWith(nameSuffix, StringComparison.OrdinalIgnoreCase));
            if (match == null) return null;
            using var stream = asm.GetManifestResourceStream(match);
            if (stream == null) return null;
            return new Icon(stream);
        }
        catch { return null; }
    }
}
