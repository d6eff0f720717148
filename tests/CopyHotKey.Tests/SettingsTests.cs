namespace CopyHotKey.Tests;

public class SettingsTests
{
    [Fact]
    public void Saved_settings_load_back_and_an_unreadable_file_gives_the_defaults()
    {
        var path = Path.Combine(Desktop.AppDataDir, "settings.json");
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
            Assert.Equal("Ctrl+Alt+V", loaded.PreviousPasteHotkey);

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
}
