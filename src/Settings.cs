using System.Text.Json;
using CopyHotKey.Infrastructure;

namespace CopyHotKey;

/// <summary>
/// User settings, kept as JSON in LocalApplicationData/CopyHotKey/settings.json. Instances are
/// replaced through the copy constructor rather than changed in place.
/// </summary>
public sealed class Settings
{
    public Settings()
    {
    }

    public Settings(Settings other)
    {
        HistorySize = other.HistorySize;
        MaxTextBytes = other.MaxTextBytes;
        MaxHtmlBytes = other.MaxHtmlBytes;
        MaxRtfBytes = other.MaxRtfBytes;
        MaxImageBytes = other.MaxImageBytes;
        MaxFileCount = other.MaxFileCount;
        PersistHistory = other.PersistHistory;
        EncryptHistoryAtRest = other.EncryptHistoryAtRest;
        EnableLogging = other.EnableLogging;
        PauseCapture = other.PauseCapture;
        StartWithWindows = other.StartWithWindows;
        EnableOcr = other.EnableOcr;
        OcrLanguage = other.OcrLanguage;
        Blacklist = other.Blacklist;
        PreviousPasteHotkey = other.PreviousPasteHotkey;
        HistoryPopupHotkey = other.HistoryPopupHotkey;
        HelpHotkey = other.HelpHotkey;
        NumberPasteHotkeys = other.NumberPasteHotkeys;
        Snippets = other.Snippets;
        SnippetHotkeys = other.SnippetHotkeys;
    }

    public int HistorySize { get; set; } = 100;
    public int MaxTextBytes { get; set; } = 1_000_000;
    public int MaxHtmlBytes { get; set; } = 1_000_000;
    public int MaxRtfBytes { get; set; } = 1_000_000;
    public int MaxImageBytes { get; set; } = 8_000_000;
    public int MaxFileCount { get; set; } = 100;
    public bool PersistHistory { get; set; }
    public bool EncryptHistoryAtRest { get; set; } = true;
    public bool EnableLogging { get; set; } = true;
    public bool PauseCapture { get; set; }
    public bool StartWithWindows { get; set; }
    public bool EnableOcr { get; set; }
    public string? OcrLanguage { get; set; }
    public string[]? Blacklist { get; set; } = Array.Empty<string>();
    public string PreviousPasteHotkey { get; set; } = "Ctrl+Alt+V";
    public string HistoryPopupHotkey { get; set; } = "Ctrl+`";
    public string HelpHotkey { get; set; } = "Ctrl+Shift+?";
    public string[]? NumberPasteHotkeys { get; set; } = Enumerable.Range(1, 9).Select(n => $"Ctrl+{n}").ToArray();
    public Snippet[]? Snippets { get; set; } = Array.Empty<Snippet>();
    public string[]? SnippetHotkeys { get; set; } = Array.Empty<string>();

    internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CopyHotKey", "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Logging.JsonOptions) ?? new Settings();
        }
        catch
        {
            return new Settings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Logging.JsonOptions));
    }
}
