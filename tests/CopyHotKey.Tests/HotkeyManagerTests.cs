namespace CopyHotKey.Tests;

public class HotkeyManagerTests
{
    /// <summary>
    /// Win32 MOD_ALT, MOD_CONTROL, MOD_SHIFT, MOD_WIN and MOD_NOREPEAT values.
    /// </summary>
    private const uint Alt = 1, Ctrl = 2, Shift = 4, Win = 8, NoRepeat = 0x4000;

    private sealed class FakeRegistrar : IHotkeyRegistrar
    {
        public readonly Dictionary<int, (uint Mods, uint Vk)> Held = new();
        public readonly HashSet<(uint, uint)> Taken = new();

        public bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk)
        {
            // Taken stands for combos held by other programs, compared without NoRepeat. A combo
            // already held here is refused too.
            if (Taken.Contains((modifiers & ~NoRepeat, vk)) || Held.ContainsValue((modifiers, vk))) return false;
            Held[id] = (modifiers, vk);
            return true;
        }

        public void UnregisterHotKey(nint hWnd, int id) => Held.Remove(id);
    }

    private static (HotkeyManager, FakeRegistrar) Create(Settings settings, params (uint, uint)[] taken)
    {
        var registrar = new FakeRegistrar();
        foreach (var t in taken) registrar.Taken.Add(t);
        return (new HotkeyManager(IntPtr.Zero, settings, Desktop.Paster(Desktop.History()), new HistoryStore(5, 100), registrar), registrar);
    }

    /// <summary>
    /// NoRepeat is stripped so assertions compare plain combos.
    /// </summary>
    private static HashSet<(uint, uint)> Combos(FakeRegistrar r) => new(r.Held.Values.Select(v => (v.Mods & ~NoRepeat, v.Vk)));

    [Fact]
    public void Changed_shortcuts_parse_in_any_order_and_case_and_replace_the_earlier_ones()
    {
        var settings = new Settings
        {
            PreviousPasteHotkey = "alt + ctrl + b",
            HistoryPopupHotkey = "Win+Shift+`",
            HelpHotkey = "Control+F1",
            NumberPasteHotkeys = new[] { "Ctrl+Shift+?", "Alt+Foo+7" },
            Snippets = new[] { new Snippet("one", "1"), new Snippet("two", "2") },
            SnippetHotkeys = new[] { "", "Ctrl+Alt+S", "Ctrl+Alt+Z" },
        };
        var (manager, registrar) = Create(new Settings());

        // Registering the defaults first proves the later call releases them; otherwise they would
        // still appear in the set.
        manager.RegisterFromSettings(() => { }, () => { });
        manager.Settings = settings;
        manager.RegisterFromSettings(() => { }, () => { });

        // "Foo" is ignored, leaving Alt+7. The empty snippet hotkey is skipped. The third snippet
        // hotkey has no snippet, so Ctrl+Alt+Z is absent.
        Assert.Equal(new HashSet<(uint, uint)>
        {
            (Ctrl | Alt, (uint)Keys.B), (Win | Shift, (uint)Keys.Oemtilde), (Ctrl, (uint)Keys.F1),
            (Ctrl | Shift, (uint)Keys.OemQuestion), (Alt, (uint)Keys.D7), (Ctrl | Alt, (uint)Keys.S),
        }, Combos(registrar));
        Assert.All(registrar.Held.Values, v => Assert.Equal(NoRepeat, v.Mods & NoRepeat));
    }

    [Fact]
    public void A_failed_or_unparsable_hotkey_layers_the_defaults_with_their_fallbacks()
    {
        // "#" does not parse, and "Shift" alone has no key.
        var settings = new Settings { PreviousPasteHotkey = "Ctrl+Alt+#", HelpHotkey = "Shift" };
        // Taken: Ctrl+Alt+V (the saved default for previous paste), Ctrl+3 and Ctrl+`.
        var (manager, registrar) = Create(settings, (Ctrl | Alt, (uint)Keys.V), (Ctrl, (uint)Keys.D3), (Ctrl, (uint)Keys.Oemtilde));

        manager.RegisterFromSettings(() => { }, () => { });
        var combos = Combos(registrar);

        // Previous paste falls back to Ctrl+Alt+P.
        Assert.Contains((Ctrl | Alt, (uint)Keys.P), combos);
        Assert.Contains((Ctrl | Alt, (uint)Keys.Oemtilde), combos);
        Assert.Contains((Ctrl | Shift, (uint)Keys.OemQuestion), combos);
        Assert.Contains((Ctrl, (uint)Keys.D1), combos);
        // Ctrl+3 is taken, so that number slot is not held.
        Assert.DoesNotContain((Ctrl, (uint)Keys.D3), combos);
        // Digit virtual-key codes equal their ASCII codes, so '0' + n is the key for n.
        Assert.All(Enumerable.Range(1, 9), n => Assert.Contains((Ctrl | Alt, (uint)('0' + n)), combos));
        // A second RegisterDefaults while these are held reports false.
        Assert.False(manager.RegisterDefaults());

        manager.DisableHistoryPopupHotkey();
        Assert.DoesNotContain((Ctrl | Alt, (uint)Keys.Oemtilde), Combos(registrar));
        manager.EnableHistoryPopupHotkey(() => { });
        Assert.Contains((Ctrl | Alt, (uint)Keys.Oemtilde), Combos(registrar));

        manager.Dispose();
        // Dispose releases every registration.
        Assert.Empty(registrar.Held);

        var (withPopup, held) = Create(new Settings { HelpHotkey = "Shift" });
        withPopup.RegisterFromSettings(() => { }, () => { });
        withPopup.DisableHistoryPopupHotkey();
        // The popup key must be gone under any modifiers, not just the one asserted above.
        Assert.DoesNotContain(Combos(held), c => c.Item2 == (uint)Keys.Oemtilde);
    }
}
