/*
 * Binds global hotkeys to clipboard actions and dispatches presses to them. Each registration goes
 * through an IHotkeyRegistrar under a fresh id, and only successful ones enter an id-to-action
 * table. OnHotkey consults that table when the message window reports a press. Bindings come
 * either from fixed combinations, with fallbacks tried in turn, or from Settings strings parsed by
 * TryParseHotkey; the defaults are layered on when any custom binding fails. The popup binding's
 * id is tracked so it can be released and re-added on its own.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CopyHotKey;

public sealed class HotkeyManager : IDisposable
{
    /// <summary>
    /// Modifier bit flags; RegisterHotkey ORs Norepeat into every registration, parsed ones
    /// included.
    /// </summary>
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    private const uint Norepeat = 0x4000;

    private readonly NativeMessageWindow? _window;
    private readonly nint _handle;
    /// <summary>
    /// Holds only registrations that succeeded; ids of failed attempts are used up but never
    /// stored.
    /// </summary>
    private readonly Dictionary<int, Action> _handlers = new();
    private Settings _settings;
    private readonly Paster _paster;
    private readonly HistoryStore _history;
    private readonly IHotkeyRegistrar _registrar;
    private bool _enabled = true;
    private int _nextId = 1;
    private int? _historyPopupId;

    public HotkeyManager(NativeMessageWindow window, Settings settings, Paster paster, HistoryStore history, IHotkeyRegistrar? registrar = null)
    {
        _window = window;
        _handle = window.Handle;
        _settings = settings;
        _paster = paster;
        _history = history;
        _registrar = registrar ?? new User32HotkeyRegistrar();
        _window.HotkeyPressed += OnHotkey;
    }

    /// <summary>
    /// No HotkeyPressed handler is attached here, so this instance never routes presses to OnHotkey
    /// itself; registering and releasing still work.
    /// </summary>
    public HotkeyManager(nint windowHandle, Settings settings, Paster paster, HistoryStore history, IHotkeyRegistrar? registrar = null)
    {
        _window = null;
        _handle = windowHandle;
        _settings = settings;
        _paster = paster;
        _history = history;
        _registrar = registrar ?? new User32HotkeyRegistrar();
    }

    public bool RegisterDefaults()
    {
        // Primary: Ctrl+Alt+V; Fallback1: Ctrl+Alt+P; Fallback2: Ctrl+Shift+P
        if (!RegisterHotkey(ModControl | ModAlt | Norepeat, Keys.V, () => _paster.PastePrevious()))
        {
            if (!RegisterHotkey(ModControl | ModAlt | Norepeat, Keys.P, () => _paster.PastePrevious()))
            {
                RegisterHotkey(ModControl | ModShift | Norepeat, Keys.P, () => _paster.PastePrevious());
            }
        }

        // 1..9 combos: prefer Ctrl+N, fallback to Ctrl+Alt+N
        bool anyFailed = false;
        for (int n = 1; n <= 9; n++)
        {
            // Keys.D1 to Keys.D9 share the character codes of '1' to '9'.
            var key = (Keys)('0' + n);
            if (!RegisterHotkey(ModControl | Norepeat, key, CreatePaste(n))) anyFailed = true;
        }
        // One failed Ctrl+N retries all nine as Ctrl+Alt+N, so digits whose Ctrl+N worked end up
        // bound twice. The return value reflects only the Ctrl+N pass.
        if (anyFailed)
        {
            for (int n = 1; n <= 9; n++)
            {
                var key = (Keys)('0' + n);
                RegisterHotkey(ModControl | ModAlt | Norepeat, key, CreatePaste(n));
            }
        }

        return !anyFailed;
    }

    /// <summary>
    /// Errors from the registrar are ignored; ids restart at 1, but _historyPopupId is left as is.
    /// </summary>
    public void ClearRegistrations()
    {
        foreach (var id in _handlers.Keys)
        {
            try { _registrar.UnregisterHotKey(_handle, id); } catch { }
        }
        _handlers.Clear();
        _nextId = 1;
    }

    /// <summary>
    /// Parses strings such as "Ctrl+Shift+F5" into modifiers 0x0006 and Keys.F5. Tokens are trimmed
    /// and matched without regard to case. A single character must be a digit, letter, backtick or
    /// '?', or the whole string is rejected; unknown longer tokens are skipped. The last key token
    /// wins, and modifiers alone return false.
    /// </summary>
    private static bool TryParseHotkey(string s, out uint modifiers, out Keys key)
    {
        modifiers = 0;
        key = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        foreach (var tok in s.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var t = tok.Trim();
            if (string.Equals(t, "Ctrl", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "Control", StringComparison.OrdinalIgnoreCase)) modifiers |= ModControl;
            else if (string.Equals(t, "Alt", StringComparison.OrdinalIgnoreCase)) modifiers |= ModAlt;
            else if (string.Equals(t, "Shift", StringComparison.OrdinalIgnoreCase)) modifiers |= ModShift;
            else if (string.Equals(t, "Win", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "Windows", StringComparison.OrdinalIgnoreCase)) modifiers |= ModWin;
            else if (t.Length == 1)
            {
                char c = t[0];
                if (c == '`') key = Keys.Oemtilde;      // backtick
                else if (c == '?') key = Keys.OemQuestion; // '/?' physical key typically shown as '?'
                else if (c >= '0' && c <= '9') key = (Keys)c;
                else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) key = (Keys)char.ToUpperInvariant(c);
                else return false;
            }
            else
            {
                if (Enum.TryParse(t, true, out Keys k)) key = k;
            }
        }
        return key != 0;
    }

    /// <summary>
    /// Clears every binding, then binds previous paste, popup, help and up to nine number pastes.
    /// It notes any parse or registration failure, including an empty number list.
    /// </summary>
    public void RegisterFromSettings(Action showOrCycleHistory, Action showHelp)
    {
        ClearRegistrations();
        bool anyFailed = false;

        // Previous paste
        if (TryParseHotkey(_settings.PreviousPasteHotkey, out var mods, out var key))
        {
            if (!RegisterHotkey(mods, key, () => _paster.PastePrevious())) anyFailed = true;
        }
        else anyFailed = true;

        // History popup
        if (TryParseHotkey(_settings.HistoryPopupHotkey, out mods, out key))
        {
            // A parse failure binds the default popup at once, while a failed registration leaves
            // the id null for the fallback below. Both paths replace the id left over from before
            // ClearRegistrations.
            _historyPopupId = RegisterHotkeyId(mods, key, showOrCycleHistory);
            if (_historyPopupId == null) anyFailed = true;
        }
        else { RegisterHistoryPopup(showOrCycleHistory); anyFailed = true; }

        // Help overlay
        if (TryParseHotkey(_settings.HelpHotkey, out mods, out key))
        {
            if (!RegisterHotkey(mods, key, showHelp)) anyFailed = true;
        }
        else anyFailed = true;

        // Number paste hotkeys
        var numbers = _settings.NumberPasteHotkeys ?? Array.Empty<string>();
        if (numbers.Length == 0) anyFailed = true;
        for (int i = 0; i < Math.Min(numbers.Length, 9); i++)
        {
            if (TryParseHotkey(numbers[i], out mods, out key))
            {
                int n = i + 1;
                if (!RegisterHotkey(mods, key, CreatePaste(n))) anyFailed = true;
            }
            else anyFailed = true;
        }

        // Any failure layers the default set on top of the custom bindings that did succeed. The
        // popup's default is added only when no popup hotkey is held, so its id stays the one held.
        if (anyFailed)
        {
            // Fallback to defaults if any fail
            RegisterDefaults();
            // Adds nothing when a popup id is already held.
            EnableHistoryPopupHotkey(showOrCycleHistory);
            // Added even when the custom help binding worked, so both can be active.
            RegisterHelpOverlay(showHelp);
        }

        // Snippet hotkeys (silent fail; best-effort)
        try
        {
            // Snippets pair with hotkeys by index, up to the shorter array. Blank, unparsable or
            // unregistered ones are skipped without bringing in the defaults, and an exception
            // ends the loop.
            var snippetHotkeys = _settings.SnippetHotkeys ?? Array.Empty<string>();
            var snippets = _settings.Snippets ?? Array.Empty<Snippet>();
            int count = Math.Min(snippetHotkeys.Length, snippets.Length);
            for (int i = 0; i < count; i++)
            {
                var hotkey = snippetHotkeys[i];
                if (string.IsNullOrWhiteSpace(hotkey)) continue;
                if (!TryParseHotkey(hotkey, out mods, out var k)) continue;
                int idx = i;
                // The action reads the array captured here at press time, so new Settings take
                // effect only after re-registering; null text pastes as empty.
                RegisterHotkey(mods, k, () => _paster.PasteText(snippets[idx].Text ?? string.Empty));
            }
        }
        catch { }
    }

    /// <summary>
    /// Records the id of whichever combination bound, or null if neither did.
    /// </summary>
    public void RegisterHistoryPopup(Action showOrCycle)
    {
        // Primary: Ctrl+`; Fallback: Ctrl+Alt+`
        _historyPopupId = RegisterHotkeyId(ModControl | Norepeat, Keys.Oemtilde, showOrCycle);
        if (_historyPopupId == null)
        {
            _historyPopupId = RegisterHotkeyId(ModControl | ModAlt | Norepeat, Keys.Oemtilde, showOrCycle);
        }
    }

    /// <summary>
    /// A no-op when no popup binding is held.
    /// </summary>
    public void DisableHistoryPopupHotkey()
    {
        if (_historyPopupId is int id)
        {
            try { _registrar.UnregisterHotKey(_handle, id); } catch { }
            _handlers.Remove(id);
            _historyPopupId = null;
        }
    }

    public void EnableHistoryPopupHotkey(Action showOrCycle)
    {
        // Binding only when no id is held keeps repeated calls from binding the popup twice.
        if (_historyPopupId == null)
        {
            RegisterHistoryPopup(showOrCycle);
        }
    }

    /// <summary>
    /// When false, OnHotkey ignores presses, but every binding stays registered.
    /// </summary>
    public bool Enabled
    {
        get => _enabled;
        set => _enabled = value;
    }

    /// <summary>
    /// The settings RegisterFromSettings reads; replaced when the shortcuts are changed.
    /// </summary>
    public Settings Settings
    {
        get => _settings;
        set => _settings = value;
    }

    public void RegisterHelpOverlay(Action showHelp)
    {
        // Primary: Ctrl+Shift+/; Fallback: Ctrl+Alt+Shift+/
        if (!RegisterHotkey(ModControl | ModShift | Norepeat, Keys.OemQuestion, showHelp))
        {
            RegisterHotkey(ModControl | ModAlt | ModShift | Norepeat, Keys.OemQuestion, showHelp);
        }
    }

    /// <summary>
    /// The last fallback is Ctrl+`, the same combination RegisterHistoryPopup tries first.
    /// </summary>
    public void RegisterOpenHistory(Action showHistory)
    {
        // Primary: Ctrl+Shift+H; Fallback1: Ctrl+Alt+H; Fallback2: Ctrl+`
        if (!RegisterHotkey(ModControl | ModShift | Norepeat, Keys.H, showHistory))
        {
            if (!RegisterHotkey(ModControl | ModAlt | Norepeat, Keys.H, showHistory))
            {
                RegisterHotkey(ModControl | Norepeat, Keys.Oemtilde, showHistory);
            }
        }
    }

    private Action CreatePaste(int n) => () => _paster.PasteNth(n);

    /// <summary>
    /// An id is used up even on failure, so stored ids can have gaps.
    /// </summary>
    private bool RegisterHotkey(uint modifiers, Keys key, Action handler)
    {
        int id = _nextId++;
        bool ok = _registrar.RegisterHotKey(_handle, id, modifiers | Norepeat, (uint)key);
        if (ok)
        {
            _handlers[id] = handler;
        }
        return ok;
    }

    /// <summary>
    /// Like RegisterHotkey, but returns the id, or null on failure, so one binding can be released
    /// alone.
    /// </summary>
    private int? RegisterHotkeyId(uint modifiers, Keys key, Action handler)
    {
        int id = _nextId++;
        if (_registrar.RegisterHotKey(_handle, id, modifiers | Norepeat, (uint)key))
        {
            _handlers[id] = handler;
            return id;
        }
        return null;
    }

    /// <summary>
    /// Unknown ids are ignored, and handler exceptions are swallowed so they don't reach the code
    /// raising HotkeyPressed.
    /// </summary>
    private void OnHotkey(object? sender, HotkeyEventArgs e)
    {
        if (!_enabled)
        {
            return;
        }
        if (_handlers.TryGetValue(e.Id, out var h))
        {
            try { h(); } catch { }
        }
    }

    /// <summary>
    /// Unsubscribes only when a window was given; _nextId and _historyPopupId are not reset.
    /// </summary>
    public void Dispose()
    {
        foreach (var id in _handlers.Keys)
        {
            try { _registrar.UnregisterHotKey(_handle, id); } catch { }
        }
        _handlers.Clear();
        if (_window != null)
        {
            _window.HotkeyPressed -= OnHotkey;
        }
    }
}
