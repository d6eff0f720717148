using CopyHotKey.Infrastructure;
using Microsoft.Extensions.Logging;

namespace CopyHotKey.Tests;

public class SettingsTests
{
    /// <summary>
    /// Save needs the directory to exist.
    /// </summary>
    public SettingsTests() => Directory.CreateDirectory(Desktop.AppDataDir);

    [Fact]
    public void Saved_settings_load_back_and_an_unreadable_file_gives_the_defaults()
    {
        var path = Path.Combine(Desktop.AppDataDir, "settings.json");
        // All tests share one settings file, so the prior contents are restored in finally.
        var original = Settings.Load();
        try
        {
            var saved = new Settings(new Settings { HistorySize = 7, PersistHistory = true, OcrLanguage = "fr-FR" })
            {
                Blacklist = new[] { "notepad.exe" },
                Snippets = new[] { new Snippet("Sig", "Regards") },
                SnippetHotkeys = new[] { "Ctrl+Alt+S" },
            };
            saved.Save();

            var loaded = Settings.Load();
            Assert.Equal(7, loaded.HistorySize);
            Assert.True(loaded.PersistHistory);
            Assert.Equal("fr-FR", loaded.OcrLanguage);
            Assert.Equal(new[] { "notepad.exe" }, loaded.Blacklist);
            Assert.Equal(new Snippet("Sig", "Regards"), Assert.Single(loaded.Snippets!));
            // Not set above, so the default survives the round trip.
            Assert.Equal("Ctrl+Alt+V", loaded.PreviousPasteHotkey);

            // A corrupt file yields defaults instead of throwing. The default has nine
            // number-paste hotkeys.
            File.WriteAllText(path, "{ not json");
            var defaults = Settings.Load();
            Assert.Equal(new Settings().HistorySize, defaults.HistorySize);
            Assert.Equal(9, defaults.NumberPasteHotkeys!.Length);
        }
        finally
        {
            original.Save();
        }
    }

    [Fact]
    public void The_file_log_follows_the_saved_enable_logging_setting()
    {
        var original = Settings.Load();
        try
        {
            using var factory = Logging.CreateLoggerFactory(true, true);
            var logger = factory.CreateLogger("Test");
            var marker = Guid.NewGuid().ToString("N");

            logger.LogInformation("on {Marker}", marker);
            new Settings { EnableLogging = false }.Save();
            // Pushed a minute ahead so the file's write time differs from any it had before this
            // save.
            File.SetLastWriteTimeUtc(Settings.FilePath, DateTime.UtcNow.AddMinutes(1));
            logger.LogInformation("off {Marker}", marker);

            var log = File.ReadAllText(Logging.LogFilePath);
            Assert.Contains("on " + marker, log);
            Assert.DoesNotContain("off " + marker, log);
        }
        finally
        {
            original.Save();
        }
    }
}
