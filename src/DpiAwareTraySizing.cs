using System.Drawing.Drawing2D;

namespace CopyHotKey;

/// <summary>
/// Sizes the tray icon for the screen's DPI. The inner scale is the screen scale (DPI / 96) at
/// which the 16-pixel icon is drawn.
/// </summary>
internal static class DpiAwareTraySizing
{
    private const int BaseIconSize = 16;

    public static Size GetDesiredTraySize()
    {
        int side = (int)Math.Round(BaseIconSize * GetTrayInnerScale());
        return new Size(side, side);
    }

    public static float GetTrayInnerScale()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX / 96f;
    }

    /// <summary>
    /// Draws the icon at the given scale, centred in a transparent bitmap of the given size.
    /// </summary>
    public static Bitmap RenderTrayIcon(Icon source, Size size, float scale)
    {
        int side = Math.Max(1, Math.Min(Math.Min(size.Width, size.Height), (int)Math.Round(BaseIconSize * scale)));
        var bmp = new Bitmap(size.Width, size.Height);
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        using var sized = new Icon(source, side, side);
        g.DrawIcon(sized, new Rectangle((size.Width - side) / 2, (size.Height - side) / 2, side, side));
        return bmp;
    }
}
