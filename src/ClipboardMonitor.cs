using System.Runtime.InteropServices;
using CopyHotKey.Interop;
using Microsoft.Extensions.Logging;

namespace CopyHotKey;

/// <summary>
/// Adds each clipboard change to history, unless capture is paused or the foreground app is on
/// the blacklist. Data marked "CanIncludeInClipboardHistory" = 0 is kept as session-only.
/// </summary>
public sealed class ClipboardMonitor : IDisposable
{
    private const string CanIncludeInHistoryFormat = "CanIncludeInClipboardHistory";
    private readonly NativeMessageWindow _window;
    private readonly HistoryStore _history;
    private readonly ILogger _logger;
    private string[] _blacklist;
    private bool _paused;
    private bool _started;

    public ClipboardMonitor(NativeMessageWindow window, HistoryStore history, Settings settings, ILogger logger)
    {
        _window = window;
        _history = history;
        _logger = logger;
        _blacklist = settings.Blacklist ?? Array.Empty<string>();
    }

    public void Start()
    {
        if (_started) return;
        if (!User32.AddClipboardFormatListener(_window.Handle))
        {
            throw new InvalidOperationException($"AddClipboardFormatListener failed ({Marshal.GetLastWin32Error()})");
        }
        _window.ClipboardUpdated += OnClipboardUpdated;
        _started = true;
    }

    public void SetPaused(bool paused) => _paused = paused;

    public void SetBlacklist(string[]? blacklist) => _blacklist = blacklist ?? Array.Empty<string>();

    private void OnClipboardUpdated(object? sender, EventArgs e)
    {
        if (_paused) return;
        try
        {
            var source = GetForegroundProcessName();
            if (IsBlacklisted(source))
            {
                _logger.LogInformation("Clipboard change from blacklisted app {Source} skipped", source);
                return;
            }

            var data = Clipboard.GetDataObject();
            if (data == null) return;
            string? text = data.GetDataPresent(DataFormats.UnicodeText) ? data.GetData(DataFormats.UnicodeText) as string : null;
            string? html = data.GetDataPresent(DataFormats.Html) ? data.GetData(DataFormats.Html) as string : null;
            string? rtf = data.GetDataPresent(DataFormats.Rtf) ? data.GetData(DataFormats.Rtf) as string : null;
            string[]? files = data.GetDataPresent(DataFormats.FileDrop) ? data.GetData(DataFormats.FileDrop) as string[] : null;
            byte[]? png = null;
            if (data.GetDataPresent(DataFormats.Bitmap) && data.GetData(DataFormats.Bitmap) is Image image)
            {
                using var ms = new MemoryStream();
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                png = ms.ToArray();
            }

            _history.AddSnapshot(text, html, rtf, png, files, source, isSessionOnly: IsExcludedFromHistory(data));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the clipboard failed");
        }
    }

    /// <summary>
    /// Password managers put CanIncludeInClipboardHistory = 0 (a DWORD) on secrets.
    /// </summary>
    private static bool IsExcludedFromHistory(IDataObject data)
    {
        if (!data.GetDataPresent(CanIncludeInHistoryFormat)) return false;
        var value = data.GetData(CanIncludeInHistoryFormat);
        var bytes = value is MemoryStream ms ? ms.ToArray() : value as byte[];
        return bytes is { Length: >= 4 } && BitConverter.ToInt32(bytes, 0) == 0;
    }

    private bool IsBlacklisted(string source)
    {
        if (string.IsNullOrEmpty(source)) return false;
        return _blacklist.Any(b => !string.IsNullOrWhiteSpace(b) &&
            string.Equals(StripExe(b.Trim()), StripExe(source), StringComparison.OrdinalIgnoreCase));
    }

    private static string StripExe(string name) =>
        name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;

    private static string GetForegroundProcessName()
    {
        try
        {
            var hwnd = User32.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return string.Empty;
            if (User32.GetWindowThreadProcessId(hwnd, out var pid) == 0) return string.Empty;
            return System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            return string.Empty;
        }
    }

    public void Dispose()
    {
        if (!_started) return;
        _window.ClipboardUpdated -= OnClipboardUpdated;
        try { User32.RemoveClipboardFormatListener(_window.Handle); } catch { }
        _started = false;
    }
}
