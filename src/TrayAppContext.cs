/*
 * Runs the application from a tray icon with no main window. The constructor loads Settings and,
 * if asked, restores history from disk. It then wires a hidden NativeMessageWindow to the
 * clipboard monitor and hotkey manager, builds the context menu and shows the icon. Last, it
 * starts the icon-health and autosave timers and an update check. Most changes build a new
 * Settings from the old one, save it, and hand it to the monitor or hotkey manager where needed.
 * History is stored as JSON in the local app-data folder, optionally DPAPI-protected behind a
 * header. ExitThreadCore saves history and releases everything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using CopyHotKey.Infrastructure;
using CopyHotKey.Interop;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using System.Threading.Tasks;

namespace CopyHotKey;

internal sealed partial class TrayAppContext : ApplicationContext
{
    /// <summary>
    /// Multi-line boxes are split on both Windows and bare line-feed endings.
    /// </summary>
    private static readonly string[] LineSeparators = new[] { "\r\n", "\n" };
    private readonly NotifyIcon _notifyIcon;
    /// <summary>
    /// Hidden native window shared by the clipboard monitor and hotkey manager. Its TaskbarCreated
    /// and PingReceived events drive tray icon repair.
    /// </summary>
    private readonly NativeMessageWindow _messageWindow;
    /// <summary>
    /// EnsureTrayIcon runs under this lock. It is reached from the constructor, the health timer
    /// and both message-window events.
    /// </summary>
    private readonly object _trayLock = new();
    private readonly ClipboardMonitor _clipboardMonitor;
    private readonly HistoryStore _history;
    private readonly HotkeyManager _hotkeys;
    private readonly Paster _paster;
    /// <summary>
    /// Usually replaced with a new Settings instead of being changed in place, so handlers read
    /// whatever instance is current when they run.
    /// </summary>
    private Settings _settings;
    private readonly ILogger _log;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// These menu items are kept as fields so handlers and UpdateHistoryStatusUI can change them
    /// later. They stay null until BuildTrayMenu has run.
    /// </summary>
    private ToolStripMenuItem? _loggingItem;
    private ToolStripMenuItem? _pauseCaptureItem;
    private ToolStripMenuItem? _startupItem;
    private ToolStripMenuItem? _historyRoot;
    private ToolStripMenuItem? _snippetsRoot;
    private ToolStripMenuItem? _historyEncStatusItem;
    private ToolStripMenuItem? _openHistoryFolderItem;
    private ToolStripMenuItem? _reencryptMenuItem;
    /// <summary>
    /// These fields track the modeless windows so a second request can reuse, cycle or toggle the
    /// open one instead of opening another.
    /// </summary>
    private Form? _helpOverlay;
    private HistoryCyclerForm? _cycler;
    private HistoryForm? _historyForm;
    private System.Windows.Forms.Timer? _iconCheckTimer;
    /// <summary>
    /// Counts health-timer ticks. The timer stops itself on the tenth tick, 30 seconds after
    /// startup at 3000 ms per tick.
    /// </summary>
    private int _iconCheckTicks;
    /// <summary>
    /// Set by every history change and by a failed save. The autosave tick writes only while this
    /// is set.
    /// </summary>
    private bool _historyDirty;
    private bool _revertingStartupItem;
    private System.Windows.Forms.Timer? _autosaveTimer;
    private readonly Version _currentVersion;
    private readonly ILogger _updateLogger;
    private ToolStripMenuItem? _checkUpdateItem;
    private ToolStripMenuItem? _downloadUpdateItem;
    private UpdateCheckResult? _lastUpdateResult;
    /// <summary>
    /// Download address from the last check that reported an update, or null. OpenPendingUpdate
    /// falls back to a fixed page when this is empty.
    /// </summary>
    private string? _pendingUpdateUrl;
    private LogViewerForm? _logViewer;

    /// <summary>
    /// State of the history file on disk, used only to choose the status texts.
    /// </summary>
    private enum HistoryFileState
    {
        Missing,
        Encrypted,
        Plaintext,
        Unknown
    }

    /// <summary>
    /// Prefix written before DPAPI-protected history. LoadHistory treats a file as encrypted only
    /// when it starts with these exact ASCII bytes and has more bytes after them.
    /// </summary>
    private static readonly byte[] HistoryMagic = Encoding.ASCII.GetBytes("DPAPI-V1\n");

    /// <summary>
    /// Order matters here. History is filled before the monitor, paster and hotkey manager receive
    /// it, and the menu is built before the first EnsureTrayIcon so that call can attach it. If the
    /// monitor fails to start or hotkeys fail to register, the error is logged and startup goes on.
    /// </summary>
    public TrayAppContext(ILoggerFactory? loggerFactory = null)
    {
        Breadcrumb("TrayCtor:Enter");
        _currentVersion = GetCurrentVersion();
        _settings = Settings.Load();
        Breadcrumb("TrayCtor:SettingsLoaded");
        // A factory passed in by Main takes precedence. Only without one is a factory built from
        // the EnableLogging setting.
        _loggerFactory = loggerFactory ?? Logging.CreateLoggerFactory(_settings.EnableLogging, true);
        _log = _loggerFactory.CreateLogger<TrayAppContext>();
        _updateLogger = _loggerFactory.CreateLogger("UpdateChecker");
        _log.LogInformation("Startup: settings loaded (HistorySize={HistorySize}, PersistHistory={PersistHistory}, EnableLogging={EnableLogging})", _settings.HistorySize, _settings.PersistHistory, _settings.EnableLogging);
        // The store is sized from the item count and the per-format byte and file limits in
        // settings. ShowSettings refills it when these change.
        _history = new HistoryStore(_settings.HistorySize, _settings.MaxTextBytes, _settings.MaxHtmlBytes, _settings.MaxRtfBytes, _settings.MaxImageBytes, _settings.MaxFileCount);
        if (_settings.PersistHistory)
        {
            // Loading runs before the Changed handlers below are attached, so restored items
            // neither rebuild the menu nor mark history dirty.
            LoadHistory();
        }
        _log.LogInformation("Startup: history initialized (Count={Count})", _history.Count);
        Breadcrumb("TrayCtor:HistoryReady");
        _messageWindow = new NativeMessageWindow();
        _clipboardMonitor = new ClipboardMonitor(_messageWindow, _history, _settings, _loggerFactory.CreateLogger<ClipboardMonitor>());
        // React when Explorer restarts so the tray icon can be recreated
        _messageWindow.TaskbarCreated += (_, __) =>
        {
            _log.LogInformation("Shell: TaskbarCreated received – reasserting tray icon");
            EnsureTrayIcon(recreate: true);
        };
        _messageWindow.PingReceived += (_, __) =>
        {
            _log.LogInformation("Ping received – reasserting tray icon");
            // With recreate false, the icon is only redone when the health check fails.
            EnsureTrayIcon(recreate: false);
        };
        _paster = new Paster(_history, logger: _loggerFactory.CreateLogger<Paster>());
        _hotkeys = new HotkeyManager(_messageWindow, _settings, _paster, _history);
        // One handler keeps the History submenu and any open cycler in step with the store. The
        // next one flags unsaved changes for autosave.
        _history.Changed += (_, __) => { RebuildHistoryMenu(); _cycler?.RefreshItems(); };
        _history.Changed += (_, __) => { _historyDirty = true; };
        Breadcrumb("TrayCtor:MsgWindowCreated");

        var trayMenu = BuildTrayMenu();
        // Created without an icon. EnsureTrayIcon then sets the icon, text, menu and visibility in
        // one place.
        _notifyIcon = new NotifyIcon
        {
            // Defer icon assignment to EnsureTrayIcon() so it can recreate safely.
        };
        // One handler serves every balloon. OpenPendingUpdate uses a fixed page when no update URL
        // is pending.
        _notifyIcon.BalloonTipClicked += (_, __) => OpenPendingUpdate();
        // Ensure a required, non-null tray icon is set
        EnsureTrayIcon(recreate: true, menu: trayMenu);
        Breadcrumb("TrayCtor:IconEnsured");
        // Paster logging is a static switch. It is set here from settings and again whenever the
        // Enable Logging item changes.
        Paster.SetLoggingEnabled(_settings.EnableLogging);
        _log.LogInformation("Tray started. Logging={Logging}", _settings.EnableLogging);
        // The method is async void, so the constructor carries on while the OS history is still
        // being read.
        TryImportOsClipboardHistory();
        // Apply initial capture state
        try { _clipboardMonitor.SetPaused(_settings.PauseCapture); } catch { }
        try
        {
            _clipboardMonitor.Start();
            _log.LogInformation("Startup: clipboard monitor started");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to start clipboard monitor");
        }

        try
        {
            // These two callbacks are what the history-popup and help hotkeys invoke.
            // ShowShortcutSettings and ShowSnippetManager pass the same pair when they
            // re-register.
            _hotkeys.RegisterFromSettings(ShowOrCycleHistoryPopup, ToggleHelpOverlay);
            _log.LogInformation("Startup: hotkeys registered");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to register hotkeys");
        }

        Breadcrumb("TrayCtor:MonitorsStarted");

        // Checks every 3 seconds, for ten ticks, that the icon is still visible with an image.
        // When it is not, the icon is recreated.
        _iconCheckTimer = new System.Windows.Forms.Timer { Interval = 3000 };
        _iconCheckTimer.Tick += (_, __) =>
        {
            _iconCheckTicks++;
            if (!IsTrayIconHealthy())
            {
                _log.LogWarning("Tray icon health check failed (tick {Tick}); attempting re-create", _iconCheckTicks);
                EnsureTrayIcon(recreate: true);
            }
            if (_iconCheckTicks >= 10) { _iconCheckTimer?.Stop(); }
        };
        _iconCheckTimer.Start();
        Breadcrumb("TrayCtor:HealthTimerStarted");

        // Initial history menu and status
        RebuildHistoryMenu();
        // The menu is rebuilt here by hand because history loaded above came in before the Changed
        // handler existed.
        UpdateHistoryStatusUI();

        // Autosave timer (persist history while running if persistence enabled)
        if (_settings.PersistHistory)
        {
            // The timer exists only if persistence was on at startup. Otherwise history is written
            // only by Settings OK, re-encrypt, or exit.
            _autosaveTimer = new System.Windows.Forms.Timer { Interval = 30000 };
            _autosaveTimer.Tick += (_, __) =>
            {
                // The dirty flag is cleared before saving, and a failed SaveHistory sets it again, so
                // the next tick retries.
                try { if (_historyDirty) { _historyDirty = false; SaveHistory(); } } catch { }
            };
            _autosaveTimer.Start();
        }

        // Sync startup setting with registry (repair if needed)
        try
        {
            // IsStartupEnabled is true only when the Run value equals this executable's quoted
            // path and StartupApproved is not marked disabled.
            var enabled = IsStartupEnabled();
            if (_settings.StartWithWindows != enabled)
            {
                // When the registry says enabled, the settings adopt it. When only the settings
                // say enabled, the Run entry is written to match.
                if (enabled)
                {
                    _settings = new Settings(_settings) { StartWithWindows = true };
                    _settings.Save();
                    _log.LogInformation("Adopted existing startup registry setting into settings (enabled)");
                }
                else
                {
                    SetStartupEnabled(true);
                    _log.LogInformation("Applied startup setting to registry (enabled)");
                }
            }

            // If the HKCU Run entry exists but there's a StartupApproved entry marked as disabled,
            // automatically flip it back to enabled so the app will run at startup.
            if (enabled && GetStartupApprovedState() == StartupApprovedState.Disabled)
            {
                SetStartupApprovedEnabled(true);
                _log.LogInformation("StartupApproved entry was disabled; re-enabled to allow startup at sign-in");
                try
                {
                    _notifyIcon.BalloonTipTitle = "CopyHotKey";
                    _notifyIcon.BalloonTipText = "Re-enabled in Startup Apps so CopyHotKey runs at sign-in.";
                    _notifyIcon.ShowBalloonTip(3000);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Registry errors here are logged at debug level and do not stop startup.
            _log.LogDebug(ex, "Syncing startup setting with registry failed");
        }

        Breadcrumb("TrayCtor:End");
        // The task is discarded on purpose. An automatic check (manual false) shows nothing unless
        // an update is found, and failures stay in the log.
        _ = RunUpdateCheckAsync(manual: false);
    }

    /// <summary>
    /// Appends a timestamped line to logs\app.log directly, without the logger. Constructor
    /// progress is therefore recorded whatever the logging setting. Any IO error is ignored.
    /// </summary>
    private static void Breadcrumb(string tag)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CopyHotKey", "logs");
            Directory.CreateDirectory(dir);
            string line = $"{DateTimeOffset.Now:o}\tBREADCRUMB\t{tag}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(dir, "app.log"), line);
        }
        catch { }
    }

    /// <summary>
    /// Healthy means visible with an icon assigned. Any exception from the NotifyIcon counts as
    /// unhealthy.
    /// </summary>
    private bool IsTrayIconHealthy()
    {
        try { return _notifyIcon != null && _notifyIcon.Visible && _notifyIcon.Icon != null; }
        catch { return false; }
    }

    /// <summary>
    /// With recreate false it returns at once while the icon is healthy. A null menu leaves the
    /// current context menu in place, and only the constructor passes one.
    /// </summary>
    private void EnsureTrayIcon(bool recreate, ContextMenuStrip? menu = null)
    {
        lock (_trayLock)
        {
            try
            {
                if (!recreate && IsTrayIconHealthy()) { return; }

                _log.LogInformation("EnsureTrayIcon: (recreate={Recreate})", recreate);
                if (recreate)
                {
                    // Toggle visibility & icon to force Shell_NotifyIcon to re-register (Explorer restarts)
                    try { _notifyIcon.Visible = false; _notifyIcon.Icon = null; } catch { }
                }

                Icon icon;
                // GetTrayIcon already falls back on its own failures; this catch is a second guard
                // so an icon is always assigned.
                try { icon = AppIcons.GetTrayIcon(); }
                catch { icon = SystemIcons.Application; }

                _notifyIcon.Icon = icon;
                _notifyIcon.Text = "CopyHotKey – Clipboard Hotkeys";
                if (menu is not null) { _notifyIcon.ContextMenuStrip = menu; }
                _notifyIcon.Visible = true; // re-assert visibility after icon assignment
                _log.LogInformation("EnsureTrayIcon: applied (visible={Visible})", _notifyIcon.Visible);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "EnsureTrayIcon failed");
            }
        }
    }

    /// <summary>
    /// Copies Windows clipboard history into the local store when the OS feature is on. Items are
    /// visited newest first by Timestamp. Each format is read in its own try, so a failing format
    /// is dropped without losing the others. An item is added when at least one format produced
    /// content.
    /// </summary>
    private async void TryImportOsClipboardHistory()
    {
        try
        {
            // Any exception outside the per-format blocks ends the whole import and is logged only
            // at debug level.
            var enabled = Windows.ApplicationModel.DataTransfer.Clipboard.IsHistoryEnabled();
            if (enabled)
            {
                var result = await Windows.ApplicationModel.DataTransfer.Clipboard.GetHistoryItemsAsync();
                if (result?.Items != null)
                {
                    foreach (var item in result.Items.OrderByDescending(i => i.Timestamp))
                    {
                        DataPackageView content = item.Content;
                        string? text = null;
                        string? html = null;
                        string? rtf = null;
                        byte[]? png = null;
                        string[]? files = null;

                        try { if (content.Contains(StandardDataFormats.Text)) text = await content.GetTextAsync(); } catch { }
                        try { if (content.Contains(StandardDataFormats.Html)) html = await content.GetHtmlFormatAsync(); } catch { }
                        try { if (content.Contains(StandardDataFormats.Rtf)) rtf = await content.GetRtfAsync(); } catch { }
                        try
                        {
                            if (content.Contains(StandardDataFormats.Bitmap))
                            {
                                // The bitmap is decoded with GDI+ and re-encoded as PNG, so the
                                // store always receives PNG bytes whatever format the OS held.
                                RandomAccessStreamReference reference = await content.GetBitmapAsync();
                                if (reference is not null)
                                {
                                    using var stream = await reference.OpenReadAsync();
                                    using var readStream = stream.AsStreamForRead();
                                    using var img = System.Drawing.Image.FromStream(readStream, useEmbeddedColorManagement: false, validateImageData: false);
                                    using var ms = new System.IO.MemoryStream();
                                    img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                    png = ms.ToArray();
                                }
                            }
                        }
                        catch { }
                        try
                        {
                            if (content.Contains(StandardDataFormats.StorageItems))
                            {
                                var items = await content.GetStorageItemsAsync();
                                if (items != null && items.Count > 0)
                                {
                                    // Only storage items with a non-empty Path are kept. If none
                                    // remain, files is an empty array, which does not count as
                                    // content.
                                    var paths = items.OfType<Windows.Storage.IStorageItem>().Select(si => si.Path).Where(p => !string.IsNullOrEmpty(p));
                                    files = paths.ToArray();
                                }
                            }
                        }
                        catch { }

                        if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(html) || !string.IsNullOrEmpty(rtf) || (png != null && png.Length > 0) || (files != null && files.Length > 0))
                        {
                            // AddSnapshot only records the item, so importing does not replace what
                            // is currently on the clipboard.
                            _history.AddSnapshot(text, html, rtf, png, files, sourceExe: null);
                        }
                    }
                    // The count logged is every OS item, including those skipped for having no
                    // content.
                    _log.LogInformation("Imported {Count} items from OS clipboard history", result.Items.Count);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "OS clipboard history import skipped");
        }
    }

    /// <summary>
    /// Creates each tray menu item and its handler and keeps the items that other methods update
    /// later in fields. Enable Hotkeys is inserted at index 0 after the others are added, so it
    /// comes first.
    /// </summary>
    private ContextMenuStrip BuildTrayMenu()
    {
        var menu = new ContextMenuStrip { ShowItemToolTips = true };

        var enableItem = new ToolStripMenuItem("Enable Hotkeys") { Checked = true, CheckOnClick = true };
        enableItem.CheckedChanged += (s, e) =>
        {
            // This only toggles the hotkey manager and is not saved, so hotkeys start enabled on
            // each launch.
            _hotkeys.Enabled = enableItem.Checked;
        };

        _historyRoot = new ToolStripMenuItem("History");
        menu.Items.Add(_historyRoot);

        var blacklistCurrent = new ToolStripMenuItem("Don't capture from current app");
        blacklistCurrent.Click += (_, __) => AddCurrentAppToBlacklist();
        menu.Items.Add(blacklistCurrent);

        var openHistory = new ToolStripMenuItem("Open History…");
        openHistory.Click += (_, __) => ShowHistoryForm();
        menu.Items.Add(openHistory);

        _snippetsRoot = new ToolStripMenuItem("Snippets");
        RebuildSnippetsMenu(_snippetsRoot);
        menu.Items.Add(_snippetsRoot);

        var uninstallItem = new ToolStripMenuItem("Uninstall (remove hotkeys)");
        uninstallItem.Click += (_, __) => UninstallAndExit();
        menu.Items.Add(uninstallItem);

        var viewLogsItem = new ToolStripMenuItem("View Logs…");
        viewLogsItem.Click += (_, __) => ShowLogViewer();
        menu.Items.Add(viewLogsItem);

        _loggingItem = new ToolStripMenuItem("Enable Logging") { CheckOnClick = true, Checked = _settings.EnableLogging };
        _loggingItem.CheckedChanged += (_, __) =>
        {
            Paster.SetLoggingEnabled(_loggingItem.Checked);
            // Paster is switched at once, and the choice is saved for later launches.
            _settings = new Settings(_settings) { EnableLogging = _loggingItem.Checked };
            _settings.Save();
        };

        _pauseCaptureItem = new ToolStripMenuItem("Pause Capture") { CheckOnClick = true, Checked = _settings.PauseCapture };
        _pauseCaptureItem.CheckedChanged += (_, __) =>
        {
            try { _clipboardMonitor.SetPaused(_pauseCaptureItem.Checked); } catch { }
            try { _settings = new Settings(_settings) { PauseCapture = _pauseCaptureItem.Checked }; _settings.Save(); } catch { }
        };

        _startupItem = new ToolStripMenuItem("Start with Windows") { CheckOnClick = true, Checked = _settings.StartWithWindows };
        _startupItem.CheckedChanged += (_, __) =>
        {
            if (_revertingStartupItem) return;
            // SetStartupEnabled runs before the settings are saved, so a failed registry write
            // never reaches the saved settings.
            var enable = _startupItem.Checked;
            try
            {
                SetStartupEnabled(enable);
                _settings = new Settings(_settings) { StartWithWindows = enable };
                _settings.Save();
                _log.LogInformation("Startup setting updated: {Enable}", enable);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Failed to update startup setting");
                // Restores the checkbox when writing to the registry fails. The flag keeps the
                // CheckedChanged that this raises from writing again.
                _revertingStartupItem = true;
                try { _startupItem.Checked = !enable; } catch { }
                finally { _revertingStartupItem = false; }
            }
        };

        var helpItem = new ToolStripMenuItem("Help / Shortcuts");
        helpItem.Click += (_, __) => ToggleHelpOverlay();

        var shortcutsItem = new ToolStripMenuItem("Customize Shortcuts…");
        shortcutsItem.Click += (_, __) => ShowShortcutSettings();

        var settingsItem = new ToolStripMenuItem("Settings…");
        settingsItem.Click += (_, __) => ShowSettings();

        var clearItem = new ToolStripMenuItem("Clear History");
        clearItem.Click += (s, e) => _history.Clear();

        var clearSessionItem = new ToolStripMenuItem("Clear Session-only Items");
        clearSessionItem.Click += (s, e) =>
        {
            try
            {
                // Ids are copied to an array first, so removing items does not change the sequence
                // being enumerated.
                var sessionIds = _history.Items.Where(i => i.IsSessionOnly).Select(i => i.Id).ToArray();
                foreach (var id in sessionIds)
                {
                    _history.RemoveById(id);
                }
            }
            catch { }
        };

        var snippetsItem = new ToolStripMenuItem("Manage Snippets…");
        snippetsItem.Click += (_, __) => ShowSnippetManager();

        // History file protection status (read-only display + quick actions)
        _historyEncStatusItem = new ToolStripMenuItem("") { Enabled = false, ToolTipText = "Shows whether the on-disk history is DPAPI-encrypted." };
        menu.Items.Add(_historyEncStatusItem);

        _openHistoryFolderItem = new ToolStripMenuItem("Open history folder…") { ToolTipText = "Open the folder containing history.json" };
        _openHistoryFolderItem.Click += (_, __) =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{GetAppDataDir()}\"",
                    UseShellExecute = true
                });
            }
            catch { }
        };
        menu.Items.Add(_openHistoryFolderItem);

        _reencryptMenuItem = new ToolStripMenuItem("Re-encrypt history now…")
        {
            ToolTipText = "Uses Windows DPAPI (CurrentUser). File cannot be read by other Windows accounts.",
            Enabled = _settings.PersistHistory
        };
        // SaveHistory writes with the current EncryptHistoryAtRest choice, so this converts the
        // file in either direction. The item is enabled only while persistence is on.
        _reencryptMenuItem.Click += (_, __) =>
        {
            try
            {
                SaveHistory();
                try
                {
                    _notifyIcon.BalloonTipTitle = "CopyHotKey";
                    _notifyIcon.BalloonTipText = "History re-written" + (_settings.EncryptHistoryAtRest ? " (encrypted)." : ".");
                    _notifyIcon.ShowBalloonTip(2000);
                }
                catch { }
                UpdateHistoryStatusUI();
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Re-encrypt now failed");
            }
        };
        menu.Items.Add(_reencryptMenuItem);

        _checkUpdateItem = new ToolStripMenuItem("Check for updates…")
        {
            ToolTipText = $"Current version: v{_currentVersion}"
        };
        // The handler is async void, so the menu click returns while the check runs.
        _checkUpdateItem.Click += OnCheckForUpdatesClicked;
        menu.Items.Add(_checkUpdateItem);

        // Hidden until a check reports an update. ApplyUpdateResult then shows it and sets its
        // label.
        _downloadUpdateItem = new ToolStripMenuItem("Download latest version…")
        {
            Visible = false
        };
        _downloadUpdateItem.Click += (_, __) => OpenPendingUpdate();
        menu.Items.Add(_downloadUpdateItem);

        var exitItem = new ToolStripMenuItem("Exit");
        exitItem.Click += (s, e) => ExitThread();

        menu.Items.Insert(0, enableItem);
        menu.Items.Add(helpItem);
        menu.Items.Add(shortcutsItem);
        menu.Items.Add(settingsItem);
        menu.Items.Add(_loggingItem);
        menu.Items.Add(_pauseCaptureItem);
        menu.Items.Add(_startupItem);
        menu.Items.Add(snippetsItem);
        menu.Items.Add(clearItem);
        menu.Items.Add(clearSessionItem);
        // Runs here because the status and re-encrypt items now exist. The constructor calls it
        // again after the menu is attached.
        UpdateHistoryStatusUI();
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(uninstallItem);
        menu.Items.Add(exitItem);

        return menu;
    }

    /// <summary>
    /// Keeps at most one viewer. A visible one is brought forward, a hidden leftover is disposed,
    /// and FormClosed clears the field so the next call builds a new form on the same app.log that
    /// Breadcrumb writes.
    /// </summary>
    private void ShowLogViewer()
    {
        try
        {
            if (_logViewer != null && _logViewer.Visible)
            {
                _logViewer.Activate();
                return;
            }

            _logViewer?.Dispose();
            var logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CopyHotKey", "logs", "app.log");
            _logViewer = new LogViewerForm(logPath);
            _logViewer.FormClosed += (_, __) => _logViewer = null;
            _logViewer.Show();
        }
        catch (Exception ex)
        {
            try { _log.LogError(ex, "Failed to open log viewer"); } catch { }
        }
    }

    /// <summary>
    /// Tries Application.ProductVersion first, then the file's ProductVersion and FileVersion. It
    /// returns the first value TryParseVersionToken accepts. If none parse, or anything throws, it
    /// reports 1.0.0.0.
    /// </summary>
    private static Version GetCurrentVersion()
    {
        try
        {
            if (UpdateChecker.TryParseVersionToken(Application.ProductVersion, out var fromProduct) && fromProduct != null)
            {
                return fromProduct;
            }

            var exePath = Application.ExecutablePath;
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                foreach (var candidate in new[] { info.ProductVersion, info.FileVersion })
                {
                    if (UpdateChecker.TryParseVersionToken(candidate, out var parsed) && parsed != null)
                    {
                        return parsed;
                    }
                }
            }
        }
        catch
        {
        }

        return new Version(1, 0, 0, 0);
    }

    /// <summary>
    /// Disables the menu item and shows a Checking label during the check, and restores both in
    /// finally. Cancellation is ignored silently even for manual checks. Other exceptions show a
    /// failure box only when the user started the check.
    /// </summary>
    private async Task RunUpdateCheckAsync(bool manual)
    {
        if (_checkUpdateItem != null)
        {
            SetUpdateUiInProgress(true);
        }

        try
        {
            var result = await UpdateChecker.CheckForUpdatesAsync(_currentVersion, _updateLogger);
            _lastUpdateResult = result;
            ApplyUpdateResult(result, manual);
        }
        catch (OperationCanceledException)
        {
            // ignored
        }
        catch (Exception ex)
        {
            _updateLogger.LogDebug(ex, "Updater: check failed");
            if (manual)
            {
                ShowUpdateFailure();
            }
        }
        finally
        {
            SetUpdateUiInProgress(false);
        }
    }

    /// <summary>
    /// Refreshes the tooltip with the current and latest versions, then either arms the download
    /// item and balloon or hides the item. For example, running 1.2.0 with IsUpdateAvailable and
    /// LatestVersion 1.3.0 labels the item "Download v1.3.0…" and shows a balloon. With no update,
    /// a manual check shows the up-to-date box.
    /// </summary>
    private void ApplyUpdateResult(UpdateCheckResult result, bool manual)
    {
        if (_checkUpdateItem != null)
        {
            var infoSuffix = result.LatestVersion != null ? $"Latest available: v{result.LatestVersion}" : "Latest available: unknown";
            _checkUpdateItem.ToolTipText = $"Current version: v{_currentVersion}\n{infoSuffix}";
        }

        if (result.IsUpdateAvailable && result.LatestVersion != null)
        {
            // An update without its own DownloadUrl falls back to the fixed downloads page.
            _pendingUpdateUrl = string.IsNullOrWhiteSpace(result.DownloadUrl) ? "https://updates.example/downloads" : result.DownloadUrl;

            if (_downloadUpdateItem != null)
            {
                _downloadUpdateItem.Visible = true;
                _downloadUpdateItem.Enabled = true;
                _downloadUpdateItem.Text = $"Download v{result.LatestVersion}…";
            }

            ShowUpdateBalloon(result);
        }
        else
        {
            _pendingUpdateUrl = null;
            if (_downloadUpdateItem != null)
            {
                _downloadUpdateItem.Visible = false;
                _downloadUpdateItem.Enabled = false;
            }

            if (manual)
            {
                // A failed check comes back as a result, not an exception.
                if (result.IsSuccess) ShowUpdateUpToDateMessage(); else ShowUpdateFailure();
            }
        }
    }

    private void SetUpdateUiInProgress(bool inProgress)
    {
        if (_checkUpdateItem == null)
        {
            return;
        }

        _checkUpdateItem.Enabled = !inProgress;
        _checkUpdateItem.Text = inProgress ? "Checking for updates…" : "Check for updates…";
    }

    private void ShowUpdateBalloon(UpdateCheckResult result)
    {
        try
        {
            var url = string.IsNullOrWhiteSpace(_pendingUpdateUrl) ? " Visit updates.example to download." : " Click to download.";
            _notifyIcon.BalloonTipTitle = "CopyHotKey update available";
            _notifyIcon.BalloonTipText = $"Version {result.LatestVersion} is available.{url}";
            _notifyIcon.ShowBalloonTip(5000);
        }
        catch
        {
        }
    }

    private void ShowUpdateUpToDateMessage()
    {
        try
        {
            MessageBox.Show("You're already running the latest version of CopyHotKey.", "CopyHotKey", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch
        {
        }
    }

    private void ShowUpdateFailure()
    {
        try
        {
            MessageBox.Show("Unable to check for updates right now. Please try again later.", "CopyHotKey", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch
        {
        }
    }

    private async void OnCheckForUpdatesClicked(object? sender, EventArgs e)
    {
        await RunUpdateCheckAsync(manual: true);
    }

    /// <summary>
    /// Opens the pending address, or the fixed downloads page, through the shell (UseShellExecute)
    /// so the default browser handles it. A launch failure is logged and the user gets a message.
    /// </summary>
    private void OpenPendingUpdate()
    {
        var url = _pendingUpdateUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            url = "https://updates.example/downloads";
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Failed to open update URL");
            try
            {
                MessageBox.Show("Couldn't open the download page. Please visit updates.example manually.", "CopyHotKey", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Single-instance window, handled like the log viewer. The form receives the Settings instance
    /// current at creation; later replacements of _settings are not passed to it.
    /// </summary>
    private void ShowHistoryForm()
    {
        try
        {
            if (_historyForm != null && _historyForm.Visible)
            {
                _historyForm.Activate();
                return;
            }
            _historyForm?.Dispose();
            _historyForm = new HistoryForm(_history, _paster, _settings);
            _historyForm.FormClosed += (_, __) => _historyForm = null;
            _historyForm.Show();
        }
        catch { }
    }

    /// <summary>
    /// Modal dialog with fixed-position controls. The hotkey strings are saved as typed, and
    /// RegisterFromSettings interprets them; its failures are swallowed here, so a bad string shows
    /// no error.
    /// </summary>
    private void ShowShortcutSettings()
    {
        using var f = new Form { Text = "Customize Shortcuts", StartPosition = FormStartPosition.CenterParent, Width = 520, Height = 360, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };

        var lblPrev = new Label { Text = "Previous Paste", Left = 16, Top = 20, AutoSize = true };
        var txtPrev = new TextBox { Left = 160, Top = 16, Width = 320, Text = _settings.PreviousPasteHotkey };

        var lblHist = new Label { Text = "History Popup", Left = 16, Top = 60, AutoSize = true };
        var txtHist = new TextBox { Left = 160, Top = 56, Width = 320, Text = _settings.HistoryPopupHotkey };

        var lblHelp = new Label { Text = "Help Overlay", Left = 16, Top = 100, AutoSize = true };
        var txtHelp = new TextBox { Left = 160, Top = 96, Width = 320, Text = _settings.HelpHotkey };

        var lblNums = new Label { Text = "Number Pastes (1..9)", Left = 16, Top = 140, AutoSize = true };
        var txtNums = new TextBox { Left = 16, Top = 160, Width = 464, Height = 100, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = string.Join(Environment.NewLine, _settings.NumberPasteHotkeys ?? Array.Empty<string>()) };
        var hint = new Label { Left = 16, Top = 266, Width = 464, Height = 32, Text = "Format: Ctrl+Alt+V, Ctrl+1, Ctrl+Shift+?; one per line for 1..9.", ForeColor = System.Drawing.SystemColors.GrayText };

        var save = new Button { Text = "Save", DialogResult = DialogResult.OK, Left = 316, Width = 80, Top = 300 };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 400, Width = 80, Top = 300 };

        f.Controls.AddRange(new Control[] { lblPrev, txtPrev, lblHist, txtHist, lblHelp, txtHelp, lblNums, txtNums, hint, save, cancel });
        f.AcceptButton = save;
        f.CancelButton = cancel;

        if (f.ShowDialog() == DialogResult.OK)
        {
            // Blank lines are dropped and each line is trimmed. For example, "Ctrl+1", an empty
            // line and " Ctrl+2 " give ["Ctrl+1", "Ctrl+2"].
            var lines = txtNums.Text.Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            _settings = new Settings(_settings)
            {
                PreviousPasteHotkey = txtPrev.Text,
                HistoryPopupHotkey = txtHist.Text,
                HelpHotkey = txtHelp.Text,
                NumberPasteHotkeys = lines
            };
            _settings.Save();
            // Re-register immediately
            try
            {
                // The manager is given the new Settings before re-registering, since registration
                // reads the hotkey strings from it.
                _hotkeys.Settings = _settings;
                _hotkeys.RegisterFromSettings(ShowOrCycleHistoryPopup, ToggleHelpOverlay);
                _notifyIcon.BalloonTipTitle = "CopyHotKey";
                _notifyIcon.BalloonTipText = "Shortcuts updated.";
                _notifyIcon.ShowBalloonTip(2000);
            }
            catch { }
        }
    }
    /// <summary>
    /// Unregisters the global hotkeys, tells the user through a balloon, and exits 2.5 seconds
    /// later whether or not the balloon worked.
    /// </summary>
    private void UninstallAndExit()
    {
        try
        {
            // Unregister hotkeys immediately
            _hotkeys.Dispose();

            _notifyIcon.BalloonTipTitle = "CopyHotKey";
            _notifyIcon.BalloonTipText = "Global hotkeys removed. You can now safely delete the app.";
            _notifyIcon.ShowBalloonTip(2500);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Uninstall balloon failed");
        }
        finally
        {
            // The exit waits until the balloon has been shown, since exiting removes the tray icon.
            var exitTimer = new System.Windows.Forms.Timer { Interval = 2500 };
            // The timer disposes itself on its first tick, so it fires once.
            exitTimer.Tick += (_, __) => { exitTimer.Dispose(); ExitThread(); };
            exitTimer.Start();
        }
    }

    /// <summary>
    /// A call while the overlay is visible closes it. When the overlay is closed with its own
    /// button, the form stays in _helpOverlay but is no longer Visible, so the next call builds a
    /// new one.
    /// </summary>
    private void ToggleHelpOverlay()
    {
        // Close if already open
        if (_helpOverlay is { Visible: true })
        {
            _helpOverlay.Close();
            _helpOverlay.Dispose();
            _helpOverlay = null;
            return;
        }

        var overlay = new Form
        {
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            Width = 520,
            Height = 360,
            Text = "CopyHotKey — Shortcuts",
            TopMost = true
        };

        var text = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Dock = DockStyle.Fill,
            Font = new Font(System.Drawing.SystemFonts.MessageBoxFont?.FontFamily ?? System.Drawing.FontFamily.GenericSansSerif, 10.0f),
            Text =
                "Shortcuts:\r\n\r\n" +
                "Ctrl+1..9 — Paste Nth most recent (fallback: Ctrl+Alt+1..9)\r\n" +
                "Ctrl+Alt+V — Paste previous item\r\n" +
                "Ctrl+` — History popup (tap ` to cycle, release Ctrl to paste)\r\n" +
                "Ctrl+Shift+? — Toggle this help overlay\r\n\r\n" +
                "Tray: Right-click > History to paste/remove items, and blacklist apps."
        };

        var close = new Button { Text = "Close", Dock = DockStyle.Bottom, Height = 36 };
        close.Click += (_, __) => overlay.Close();

        overlay.Controls.Add(text);
        overlay.Controls.Add(close);

        _helpOverlay = overlay;
        overlay.Show();
    }

    /// <summary>
    /// The first press opens the cycler, and presses while it is visible move to the next item. The
    /// popup hotkey is unregistered while the cycler is open. The callback handed to the cycler
    /// re-enables it, so that callback must run for the hotkey to work again.
    /// </summary>
    private void ShowOrCycleHistoryPopup()
    {
        if (_cycler is { Visible: true })
        {
            _cycler.CycleNext();
            return;
        }

        // Avoid double-firing Ctrl+` while the popup is open by temporarily unregistering the hotkey
        _hotkeys.DisableHistoryPopupHotkey();

        _cycler = new HistoryCyclerForm(_history, _paster, () =>
        {
            _hotkeys.EnableHistoryPopupHotkey(ShowOrCycleHistoryPopup);
        });
        _cycler.Show();
        _cycler.Activate();
        _cycler.Focus();
    }



    /// <summary>
    /// Finds the process that owns the foreground window and adds its name to the blacklist unless
    /// it is already there, ignoring case. Process.ProcessName has no extension, so a window of a
    /// process started from notepad.exe adds "notepad".
    /// </summary>
    private void AddCurrentAppToBlacklist()
    {
        try
        {
            var hwnd = User32.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return;
            var tid = User32.GetWindowThreadProcessId(hwnd, out var pid);
            // A zero thread id means the lookup failed and pid cannot be used.
            if (tid == 0) return;
            var proc = System.Diagnostics.Process.GetProcessById((int)pid);
            var exe = proc.ProcessName;
            if (string.IsNullOrWhiteSpace(exe)) return;

            var list = (_settings.Blacklist ?? Array.Empty<string>()).ToList();
            if (!list.Any(x => string.Equals(x, exe, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(exe);
                _settings = new Settings(_settings) { Blacklist = list.ToArray() };
                _settings.Save();
                // The monitor receives the new list at once, so capture from that process stops
                // without a restart.
                _clipboardMonitor.SetBlacklist(_settings.Blacklist);

                _notifyIcon.BalloonTipTitle = "CopyHotKey";
                _notifyIcon.BalloonTipText = $"Added to blacklist: {exe}";
                _notifyIcon.ShowBalloonTip(2000);
                _log.LogInformation("Added to blacklist: {Exe}", exe);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Failed to add current app to blacklist");
        }
    }

    /// <summary>
    /// Creates the folder on every call, so HistoryPath and the Open history folder actions can
    /// rely on it existing.
    /// </summary>
    private static string GetAppDataDir()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CopyHotKey");
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Evaluated on each access, which also makes sure the folder exists.
    /// </summary>
    private static string HistoryPath => Path.Combine(GetAppDataDir(), "history.json");

    /// <summary>
    /// Maps the file state to a status line. A missing file reads differently depending on whether
    /// persistence is on. The file state is read fresh on each call.
    /// </summary>
    private static (string statusText, string tooltip) GetHistoryStatusTexts(Settings settings)
    {
        var state = GetHistoryFileState();
        string statusText = state switch
        {
            HistoryFileState.Missing => settings.PersistHistory ? "History file: (not yet created)" : "History file: (persistence off)",
            HistoryFileState.Encrypted => "History file: Encrypted (DPAPI)",
            HistoryFileState.Plaintext => "History file: Plaintext",
            _ => "History file: Unknown"
        };
        string tooltip = settings.PersistHistory
            ? "Shows whether the on-disk history is DPAPI-encrypted."
            : "History persistence is disabled. Enable to create a file (optionally encrypted).";
        return (statusText, tooltip);
    }

    /// <summary>
    /// Refreshes the status line and the re-encrypt item's enabled state from the current
    /// _settings. The null checks let it run before the items exist.
    /// </summary>
    private void UpdateHistoryStatusUI()
    {
        try
        {
            if (_historyEncStatusItem is not null)
            {
                var texts = GetHistoryStatusTexts(_settings);
                _historyEncStatusItem.Text = texts.statusText;
                _historyEncStatusItem.ToolTipText = texts.tooltip;
            }
            if (_openHistoryFolderItem is not null)
            {
                _openHistoryFolderItem.Enabled = true;
            }
            if (_reencryptMenuItem is not null)
            {
                _reencryptMenuItem.Enabled = _settings.PersistHistory;
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads history.json into the store. A file that starts with HistoryMagic is decrypted with
    /// DPAPI for the current user and parsed. Any other file is parsed as UTF-8 JSON. A decryption
    /// or parse error leaves items null, so the session starts with empty history and the file
    /// stays as it is until the next save overwrites it.
    /// </summary>
    private void LoadHistory()
    {
        try
        {
            if (File.Exists(HistoryPath))
            {
                var bytes = File.ReadAllBytes(HistoryPath);
                ClipItem[]? items = null;

                // Detect encrypted format
                if (bytes.Length > HistoryMagic.Length && bytes.AsSpan(0, HistoryMagic.Length).SequenceEqual(HistoryMagic))
                {
                    var body = bytes.AsSpan(HistoryMagic.Length).ToArray();
                    try
                    {
                        // CurrentUser scope means only the same Windows account can decrypt. For
                        // any other account this throws and history starts empty.
                        var unprotected = System.Security.Cryptography.ProtectedData.Unprotect(body, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                        // Uses the same JsonOptions as SaveHistory so the round trip matches.
                        items = JsonSerializer.Deserialize<ClipItem[]>(Encoding.UTF8.GetString(unprotected), Infrastructure.Logging.JsonOptions);
                    }
                    catch (Exception exUnprotect)
                    {
                        _log.LogDebug(exUnprotect, "Decrypting history failed");
                    }
                }
                else
                {
                    // Plain JSON
                    try
                    {
                        items = JsonSerializer.Deserialize<ClipItem[]>(Encoding.UTF8.GetString(bytes), Infrastructure.Logging.JsonOptions);
                    }
                    catch (Exception exPlain)
                    {
                        _log.LogDebug(exPlain, "Parsing plaintext history failed");
                    }
                }

                // A null or empty result leaves the store untouched.
                if (items is { Length: > 0 })
                {
                    _history.LoadItems(items);
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "LoadHistory failed");
        }
    }

    /// <summary>
    /// Does nothing while persistence is off. With encryption on, the file holds the HistoryMagic
    /// header followed by the DPAPI blob. Otherwise it is plain UTF-8 JSON. Errors are logged and
    /// set the dirty flag again, so the next autosave retries.
    /// </summary>
    private void SaveHistory()
    {
        if (!_settings.PersistHistory) return;
        try
        {
            // Session-only items are never written to disk.
            var items = _history.Items.Where(i => !i.IsSessionOnly).ToArray();
            var json = JsonSerializer.Serialize(items, Infrastructure.Logging.JsonOptions);

            if (_settings.EncryptHistoryAtRest)
            {
                // Encrypt using DPAPI (CurrentUser)
                var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);

                // FileMode.Create truncates an older, longer file, and FileShare.None keeps other
                // processes out while it is written.
                using var fs = new FileStream(HistoryPath, FileMode.Create, FileAccess.Write, FileShare.None);
                fs.Write(HistoryMagic, 0, HistoryMagic.Length);
                fs.Write(protectedBytes, 0, protectedBytes.Length);
                return;
            }
            else
            {
                File.WriteAllText(HistoryPath, json);
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "SaveHistory failed");
            _historyDirty = true;
        }
    }

    /// <summary>
    /// Fills the History submenu from the first 20 entries of _history.Items, numbered from 1. The
    /// same number is passed to PasteNth and RemoveNth.
    /// </summary>
    private void RebuildHistoryMenu()
    {
        if (_historyRoot is null) return;
        // The old items are disposed, which also releases their thumbnails.
        var oldItems = _historyRoot.DropDownItems.Cast<ToolStripItem>().ToList();
        _historyRoot.DropDownItems.Clear();
        foreach (var old in oldItems) old.Dispose();

        int index = 1;
        foreach (var item in _history.Items.Take(20))
        {
            // Line breaks become spaces so each label stays on one line. For example, a Files item
            // holding a.txt, b.txt, c.txt and d.txt gives "[Files] a.txt, b.txt (+2)".
            string text = item.Kind switch
            {
                ClipKind.Text => (item.Text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' '),
                ClipKind.Html => "[HTML] " + (item.Text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' '),
                ClipKind.Rtf => "[RTF] " + (item.Text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' '),
                ClipKind.Image => "[Image]" + (string.IsNullOrEmpty(item.Text) ? string.Empty : " " + item.Text!.Replace('\r', ' ').Replace('\n', ' ')),
                ClipKind.Files => "[Files] " + (item.Files is { Length: > 0 } ? string.Join(", ", item.Files!.Take(2)) + (item.Files!.Length > 2 ? $" (+{item.Files.Length - 2})" : string.Empty) : string.Empty),
                _ => (item.Text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ')
            };
            // Labels longer than 60 characters are cut to 60 plus an ellipsis before the
            // session-only suffix is added.
            if (text.Length > 60) text = text.Substring(0, 60) + "…";
            if (item.IsSessionOnly) { text += "  (session-only)"; }

            var itemMenu = new ToolStripMenuItem($"{index}. {text}");

            // Attach thumbnail for image items
            if (item.Kind == ClipKind.Image)
            {
                var png = item.ImagePng;
                if (png != null && png.Length > 0)
                {
                    try
                    {
                        using var ms = new System.IO.MemoryStream(item.ImagePng!);
                        using var src = System.Drawing.Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: false);
                        // The thumbnail fits within 16x16 and keeps the image's aspect ratio.
                        var thumb = ScaleToFit(src, maxW: 16, maxH: 16);
                        itemMenu.Image = thumb;
                        // Dispose the bitmap when the item is disposed
                        itemMenu.Disposed += (_, __) => { try { thumb.Dispose(); } catch { } };
                    }
                    catch { }
                }
            }
            // Copying index gives each closure its own position, while the loop variable keeps
            // counting up.
            int nth = index;
            var pasteChild = new ToolStripMenuItem("Paste");
            pasteChild.Enabled = true;
            pasteChild.Click += (s, e) => _paster.PasteNth(nth);

            var removeChild = new ToolStripMenuItem("Remove");
            removeChild.Click += (s, e) => _history.RemoveNth(nth);

            if (!string.IsNullOrWhiteSpace(item.SourceExe))
            {
                var dont = new ToolStripMenuItem("Don't capture from " + item.SourceExe);
                // A foreach variable is captured once per iteration in C#, so each entry
                // blacklists its own item's source.
                dont.Click += (s, e) => AddExeToBlacklist(item.SourceExe!);
                itemMenu.DropDownItems.Add(dont);
            }

            itemMenu.DropDownItems.Add(pasteChild);
            itemMenu.DropDownItems.Add(removeChild);

            _historyRoot.DropDownItems.Add(itemMenu);
            index++;
        }

        // A disabled placeholder stands in when there is no history.
        if (_historyRoot.DropDownItems.Count == 0)
        {
            var empty = new ToolStripMenuItem("(empty)") { Enabled = false };
            _historyRoot.DropDownItems.Add(empty);
        }
    }

    // Create a high-quality thumbnail fitting into maxW x maxH (square crop not enforced)
    private static System.Drawing.Bitmap ScaleToFit(System.Drawing.Image src, int maxW, int maxH)
    {
        // The scale is the smaller of the two ratios, so both sides fit, and Math.Max(1, ...)
        // guards against zero dimensions. For a 400x100 image, scale is min(16/400, 16/100) =
        // 0.04, which gives a 16x4 bitmap.
        int w = src.Width, h = src.Height;
        double scale = Math.Min((double)maxW / Math.Max(1, w), (double)maxH / Math.Max(1, h));
        int nw = Math.Max(1, (int)Math.Round(w * scale));
        int nh = Math.Max(1, (int)Math.Round(h * scale));
        var bmp = new System.Drawing.Bitmap(nw, nh);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(src, new System.Drawing.Rectangle(0, 0, nw, nh));
        }
        return bmp;
    }

    /// <summary>
    /// Same case-insensitive add as AddCurrentAppToBlacklist, for a name taken from a history
    /// item's SourceExe. Errors are ignored silently.
    /// </summary>
    private void AddExeToBlacklist(string exe)
    {
        if (string.IsNullOrWhiteSpace(exe)) return;
        try
        {
            var list = (_settings.Blacklist ?? Array.Empty<string>()).ToList();
            if (!list.Any(x => string.Equals(x, exe, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(exe);
                _settings = new Settings(_settings) { Blacklist = list.ToArray() };
                _settings.Save();
                _clipboardMonitor.SetBlacklist(_settings.Blacklist);
                _notifyIcon.BalloonTipTitle = "CopyHotKey";
                _notifyIcon.BalloonTipText = $"Added to blacklist: {exe}";
                _notifyIcon.ShowBalloonTip(2000);
            }
        }
        catch { }
    }

    /// <summary>
    /// Modal settings dialog. Nothing takes effect until OK, apart from the re-encrypt and
    /// open-folder buttons.
    /// </summary>
    private void ShowSettings()
    {
        using var form = new Form
        {
            Text = "Settings",
            StartPosition = FormStartPosition.CenterParent,
            Width = 500,
            Height = 570,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        try
        {
            var lblHist = new Label { Text = "History Size", Left = 16, Top = 20, AutoSize = true };
            // The NumericUpDown ranges bound what can be saved: 1 to 1000 history items, 1024 to
            // 5,000,000 bytes for text, HTML and RTF, up to 50,000,000 bytes for images, and 0 to
            // 1000 files.
            var numHist = new NumericUpDown { Left = 160, Top = 16, Width = 120, Minimum = 1, Maximum = 1000, Value = _settings.HistorySize };

            var lblMaxText = new Label { Text = "Max Text Bytes", Left = 16, Top = 60, AutoSize = true };
            var numMaxText = new NumericUpDown { Left = 160, Top = 56, Width = 120, Minimum = 1024, Maximum = 5000000, Increment = 1024, Value = _settings.MaxTextBytes };

            var lblMaxHtml = new Label { Text = "Max HTML Bytes", Left = 16, Top = 100, AutoSize = true };
            var numMaxHtml = new NumericUpDown { Left = 160, Top = 96, Width = 120, Minimum = 1024, Maximum = 5000000, Increment = 1024, Value = _settings.MaxHtmlBytes };

            var lblMaxRtf = new Label { Text = "Max RTF Bytes", Left = 16, Top = 140, AutoSize = true };
            var numMaxRtf = new NumericUpDown { Left = 160, Top = 136, Width = 120, Minimum = 1024, Maximum = 5000000, Increment = 1024, Value = _settings.MaxRtfBytes };

            var lblMaxImage = new Label { Text = "Max Image Bytes", Left = 16, Top = 180, AutoSize = true };
            var numMaxImage = new NumericUpDown { Left = 160, Top = 176, Width = 120, Minimum = 1024, Maximum = 50000000, Increment = 4096, Value = _settings.MaxImageBytes };

            var lblMaxFiles = new Label { Text = "Max File Count", Left = 16, Top = 220, AutoSize = true };
            var numMaxFiles = new NumericUpDown { Left = 160, Top = 216, Width = 120, Minimum = 0, Maximum = 1000, Increment = 1, Value = _settings.MaxFileCount };

            // History persistence & encryption controls
            var lblPersist = new Label { Text = "Persist history to disk", Left = 16, Top = 260, AutoSize = true };
            var chkPersist = new CheckBox { Left = 250, Top = 258, Checked = _settings.PersistHistory };

            var lblEnc = new Label { Text = "Encrypt history at rest (DPAPI)", Left = 16, Top = 290, AutoSize = true };
            // The encryption box and re-encrypt button start disabled while persistence is off.
            // The chkPersist handler switches them.
            var chkEncrypt = new CheckBox { Left = 250, Top = 288, Checked = _settings.EncryptHistoryAtRest, Enabled = _settings.PersistHistory };
            var btnReencrypt = new Button { Text = "Re-encrypt now", Left = 330, Top = 286, Width = 120, Enabled = _settings.PersistHistory };
            var lblHistStatus = new Label { Left = 16, Top = 318, Width = 460, Height = 18, ForeColor = System.Drawing.SystemColors.GrayText };
            var btnOpenHistoryFolder = new Button { Text = "Open history folder…", Left = 330, Top = 316, Width = 120 };
            var texts = GetHistoryStatusTexts(_settings);
            lblHistStatus.Text = texts.statusText;

            // Update status when persistence option toggles
            chkPersist.CheckedChanged += (_, __) =>
            {
                // This only previews the choice in the dialog; nothing is saved until OK.
                var enabled = chkPersist.Checked;
                chkEncrypt.Enabled = enabled;
                btnReencrypt.Enabled = enabled;
                var state = GetHistoryFileState();
                lblHistStatus.Text = enabled
                    ? (state == HistoryFileState.Missing ? "History file: (not yet created)"
                       : state == HistoryFileState.Encrypted ? "History file: Encrypted (DPAPI)"
                       : state == HistoryFileState.Plaintext ? "History file: Plaintext" : "History file: Unknown")
                    : "History file: (persistence off)";
            };

            btnReencrypt.Click += (_, __) =>
            {
                try
                {
                    // Swaps in a Settings built from the unsaved checkboxes so SaveHistory uses
                    // them. The finally puts the previous Settings back, so these choices are kept
                    // only if OK is pressed later.
                    var saveSettings = _settings;
                    try
                    {
                        _settings = new Settings(saveSettings)
                        {
                            PersistHistory = chkPersist.Checked,
                            EncryptHistoryAtRest = chkEncrypt.Checked
                        };
                        SaveHistory();
                        MessageBox.Show(form, "History rewritten" + (chkEncrypt.Checked ? " (encrypted)." : "."), "CopyHotKey", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        var newTexts = GetHistoryStatusTexts(_settings);
                        lblHistStatus.Text = newTexts.statusText;
                        UpdateHistoryStatusUI();
                    }
                    finally
                    {
                        _settings = saveSettings;
                    }
                }
                catch (Exception ex)
                {
                    try { _log.LogDebug(ex, "Manual re-encrypt failed"); } catch { }
                    MessageBox.Show(form, "Failed to rewrite history.", "CopyHotKey", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };

            btnOpenHistoryFolder.Click += (_, __) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = $"\"{GetAppDataDir()}\"",
                        UseShellExecute = true
                    });
                }
                catch { }
            };

            // OCR settings
            var lblOcr = new Label { Text = "Enable OCR for images", Left = 16, Top = 350, AutoSize = true };
            var chkOcr = new CheckBox { Left = 250, Top = 348, Checked = _settings.EnableOcr };

            var lblOcrLang = new Label { Text = "OCR Language (e.g. en-US, fr-FR)", Left = 16, Top = 380, AutoSize = true };
            var txtOcrLang = new TextBox { Left = 250, Top = 376, Width = 200, Text = _settings.OcrLanguage ?? string.Empty };

            var lblBlack = new Label { Text = "Blacklist (one per line, process names like notepad.exe or Notepad)", Left = 16, Top = 410, AutoSize = true };
            var txtBlack = new TextBox { Left = 16, Top = 430, Width = 450, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = string.Join(Environment.NewLine, _settings.Blacklist ?? Array.Empty<string>()) };

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 300, Width = 80, Top = 500 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 390, Width = 80, Top = 500 };

            // Tooltips
            var tips = new ToolTip();
            tips.SetToolTip(chkEncrypt, "Uses Windows DPAPI (CurrentUser). File cannot be read by other Windows accounts.");
            tips.SetToolTip(btnReencrypt, "Force rewrite with current encryption setting.");
            tips.SetToolTip(btnOpenHistoryFolder, "Open %LocalAppData%/CopyHotKey");

            form.Controls.AddRange(new Control[] { lblHist, numHist, lblMaxText, numMaxText, lblMaxHtml, numMaxHtml, lblMaxRtf, numMaxRtf, lblMaxImage, numMaxImage, lblMaxFiles, numMaxFiles, lblPersist, chkPersist, lblEnc, chkEncrypt, btnReencrypt, lblHistStatus, btnOpenHistoryFolder, lblOcr, chkOcr, lblOcrLang, txtOcrLang, lblBlack, txtBlack, ok, cancel });
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            if (form.ShowDialog() == DialogResult.OK)
            {
                // For example, "notepad.exe", an empty line and " Code " give ["notepad.exe",
                // "Code"].
                var lines = txtBlack.Text
                    .Split(LineSeparators, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .ToArray();
                // Built from the current _settings, so values not on this dialog, such as hotkeys,
                // snippets and the startup option, carry over.
                _settings = new Settings(_settings)
                {
                    HistorySize = (int)numHist.Value,
                    MaxTextBytes = (int)numMaxText.Value,
                    MaxHtmlBytes = (int)numMaxHtml.Value,
                    MaxRtfBytes = (int)numMaxRtf.Value,
                    MaxImageBytes = (int)numMaxImage.Value,
                    MaxFileCount = (int)numMaxFiles.Value,
                EnableOcr = chkOcr.Checked,
                OcrLanguage = string.IsNullOrWhiteSpace(txtOcrLang.Text) ? null : txtOcrLang.Text.Trim(),
                    Blacklist = lines,
                    PersistHistory = chkPersist.Checked,
                    EncryptHistoryAtRest = chkEncrypt.Checked
                };
                _settings.Save();
                _clipboardMonitor.SetBlacklist(_settings.Blacklist);

                // Rebuild history preserving items as much as possible
                var items = _history.Items.ToList();
                _history.Clear();
                var newHistory = new HistoryStore(_settings.HistorySize, _settings.MaxTextBytes, _settings.MaxHtmlBytes, _settings.MaxRtfBytes, _settings.MaxImageBytes, _settings.MaxFileCount);
                newHistory.LoadItems(items);
                // Oldest first, since each AddSnapshot puts its item on top.
                foreach (var it in newHistory.Items.Reverse().ToList())
                {
                    _history.AddSnapshot(it.Text, it.Html, it.Rtf, it.ImagePng, it.Files, it.SourceExe, isSessionOnly: it.IsSessionOnly);
                }

                // Saved with the new persistence and encryption choices. Nothing is written if
                // persistence is now off.
                SaveHistory();
                UpdateHistoryStatusUI();
            }
        }
        finally { }
    }

    /// <summary>
    /// Lists each snippet, and adds its hotkey in brackets when SnippetHotkeys has a non-blank
    /// entry at the same index. The two arrays are parallel but may differ in length. Untitled
    /// snippets get "Snippet n", and clicking pastes the snippet's text through Paster.PasteText.
    /// </summary>
    private void RebuildSnippetsMenu(ToolStripMenuItem root)
    {
        root.DropDownItems.Clear();
        if ((_settings.Snippets?.Length ?? 0) == 0)
        {
            var empty = new ToolStripMenuItem("(no snippets)") { Enabled = false };
            root.DropDownItems.Add(empty);
            return;
        }
        int n = 1;
        var hotkeys = _settings.SnippetHotkeys ?? Array.Empty<string>();
        var snippets = _settings.Snippets ?? Array.Empty<Snippet>();
        for (int i = 0; i < snippets.Length; i++)
        {
            var sn = snippets[i];
            string label = string.IsNullOrWhiteSpace(sn.Title) ? $"Snippet {n}" : sn.Title;
            if (n - 1 < hotkeys.Length)
            {
                var hk = hotkeys[n - 1];
                if (!string.IsNullOrWhiteSpace(hk)) label += "  [" + hk + "]";
            }
            var item = new ToolStripMenuItem(label);
            item.Click += (_, __) => _paster.PasteText(sn.Text ?? string.Empty);
            root.DropDownItems.Add(item);
            n++;
        }
    }

    /// <summary>
    /// SnippetHotkeys is kept aligned with Snippets by index: adding appends an empty hotkey,
    /// deleting removes the same index, and edits pad the hotkey array with empty strings first.
    /// Save persists the working copy, rebuilds the Snippets menu and re-registers hotkeys.
    /// </summary>
    private void ShowSnippetManager()
    {
        // The dialog edits a copy of the snippets, and Cancel puts the settings from before it back.
        var settingsBefore = _settings;
        _settings = new Settings(_settings) { Snippets = _settings.Snippets?.ToArray() };
        using var form = new Form
        {
            Text = "Manage Snippets",
            StartPosition = FormStartPosition.CenterParent,
            Width = 720,
            Height = 460,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };

        try
        {
            var list = new ListBox { Left = 16, Top = 16, Width = 220, Height = 360, IntegralHeight = false };
            var txtTitle = new TextBox { Left = 250, Top = 16, Width = 440 };
            var txtHotkey = new TextBox { Left = 250, Top = 48, Width = 200 };
            var hkNote = new Label { Left = 460, Top = 52, Width = 230, Text = "Leave blank to disable hotkey" };
            var txtBody = new TextBox { Left = 250, Top = 80, Width = 440, Height = 296, Multiline = true, ScrollBars = ScrollBars.Vertical };
            var btnAdd = new Button { Left = 16, Top = 382, Width = 60, Text = "Add" };
            var btnDelete = new Button { Left = 82, Top = 382, Width = 60, Text = "Delete" };
            var btnSave = new Button { Left = 630, Top = 382, Width = 60, Text = "Save", DialogResult = DialogResult.OK };
            var btnCancel = new Button { Left = 562, Top = 382, Width = 60, Text = "Cancel", DialogResult = DialogResult.Cancel };

            form.Controls.AddRange(new Control[] { list, txtTitle, txtHotkey, hkNote, txtBody, btnAdd, btnDelete, btnSave, btnCancel });
            form.AcceptButton = btnSave;
            form.CancelButton = btnCancel;

            // Hotkey capture on txtHotkey
            txtHotkey.ReadOnly = true;
            // Read-only with shortcuts off, so the box shows only the combination that KeyDown
            // captures.
            txtHotkey.ShortcutsEnabled = false;
            txtHotkey.KeyDown += (s, e) =>
            {
                // Allow clearing with Escape/Backspace/Delete
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Back || e.KeyCode == Keys.Delete)
                {
                    txtHotkey.Text = string.Empty;
                    var selC = list.SelectedIndex;
                    if (selC >= 0 && selC < (_settings.Snippets?.Length ?? 0))
                    {
                        // The hotkey list is padded to the snippet count before indexing, so a
                        // shorter stored array cannot go out of range.
                        var arrC = (_settings.SnippetHotkeys ?? Array.Empty<string>()).ToList();
                        var snippetsC = _settings.Snippets ?? Array.Empty<Snippet>();
                        while (arrC.Count < snippetsC.Length) arrC.Add(string.Empty);
                        arrC[selC] = string.Empty;
                        _settings = new Settings(_settings) { SnippetHotkeys = arrC.ToArray() };
                        // refresh list label
                        var titleC = snippetsC[selC].Title;
                        // The cleared entry's label loses its bracketed hotkey.
                        list.Items[selC] = titleC;
                    }
                    e.SuppressKeyPress = true;
                    return;
                }

                // Ignore modifier-only key presses
                if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey || e.KeyCode == Keys.Menu)
                {
                    e.SuppressKeyPress = true;
                    return;
                }

                var modifiers = e.Modifiers;
                var key = e.KeyCode;
                // Detect Win modifier via GetAsyncKeyState for current event
                bool hasWin = (User32.GetAsyncKeyState((int)Keys.LWin) & 0x8000) != 0 || (User32.GetAsyncKeyState((int)Keys.RWin) & 0x8000) != 0;

                var hasCtrl = (modifiers & Keys.Control) == Keys.Control;
                var hasAlt = (modifiers & Keys.Alt) == Keys.Alt;
                var hasShift = (modifiers & Keys.Shift) == Keys.Shift;
                if (!hasCtrl && !hasAlt && !hasShift && !hasWin)
                {
                    // Require at least one modifier per hotkey manager design
                    e.SuppressKeyPress = true;
                    return;
                }

                // Builds the text in a fixed order: Ctrl, Alt, Shift, Win, then the key. For
                // example, Ctrl+Shift with D5 gives "Ctrl+Shift+5". NumPad3 gives "NumPad3", and
                // any other key uses its Keys enum name.
                static string DescribeHotkey(Keys modifiers, Keys key, bool hasWin)
                {
                    var parts = new List<string>();
                    if ((modifiers & Keys.Control) == Keys.Control) parts.Add("Ctrl");
                    if ((modifiers & Keys.Alt) == Keys.Alt) parts.Add("Alt");
                    if ((modifiers & Keys.Shift) == Keys.Shift) parts.Add("Shift");
                    if (hasWin) parts.Add("Win");
                    string keyText;
                    if (key >= Keys.A && key <= Keys.Z) keyText = key.ToString().ToUpperInvariant();
                    else if (key >= Keys.D0 && key <= Keys.D9) keyText = ((char)('0' + (key - Keys.D0))).ToString();
                    else if (key == Keys.Oem3) keyText = "`"; // backquote
                    else if (key == Keys.Oem2) keyText = "?"; // slash/question (varies by layout)
                    else if (key >= Keys.NumPad0 && key <= Keys.NumPad9) keyText = "NumPad" + (key - Keys.NumPad0);
                    else keyText = key.ToString();
                    if (key != 0) parts.Add(keyText);
                    return string.Join("+", parts);
                }

                var hk = DescribeHotkey(modifiers, key, hasWin);
                txtHotkey.Text = hk;

                // Update current snippet's hotkey in settings and refresh title label
                var sel = list.SelectedIndex;
                if (sel >= 0 && sel < (_settings.Snippets?.Length ?? 0))
                {
                    var arr = (_settings.SnippetHotkeys ?? Array.Empty<string>()).ToList();
                    var snippets = _settings.Snippets ?? Array.Empty<Snippet>();
                    while (arr.Count < snippets.Length) arr.Add(string.Empty);

                    // Duplicate guard: if another snippet already uses this hotkey, warn and cancel
                    if (!string.IsNullOrWhiteSpace(hk))
                    {
                        // The check ignores case and skips the selected snippet, so pressing its
                        // own combination again is allowed.
                        for (int i = 0; i < arr.Count; i++)
                        {
                            if (i == sel) continue;
                            if (string.Equals(arr[i], hk, StringComparison.OrdinalIgnoreCase))
                            {
                                MessageBox.Show(form, $"Hotkey '{hk}' is already assigned to snippet #{i+1}. Please choose a different combination.", "Duplicate Hotkey", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                e.SuppressKeyPress = true;
                                return;
                            }
                        }
                    }

                    arr[sel] = hk;
                    // These edits change _settings in memory only. Nothing is written until Save
                    // is pressed, and Cancel undoes them.
                    _settings = new Settings(_settings) { SnippetHotkeys = arr.ToArray() };
                    var title = snippets[sel].Title;
                    if (!string.IsNullOrWhiteSpace(arr[sel])) title += "  [" + arr[sel] + "]";
                    list.Items[sel] = title;
                }
                e.SuppressKeyPress = true;
            };

            // Rebuilds the labels from the working settings and selects the first entry. That
            // raises SelectedIndexChanged, which fills the editors.
            void RefreshList()
            {
                list.Items.Clear();
                var snippets = _settings.Snippets ?? Array.Empty<Snippet>();
                var hotkeys = _settings.SnippetHotkeys ?? Array.Empty<string>();
                for (int i = 0; i < snippets.Length; i++)
                {
                    var title = snippets[i].Title;
                    var hk = i < hotkeys.Length ? hotkeys[i] : null;
                    if (!string.IsNullOrWhiteSpace(hk)) title += "  [" + hk + "]";
                    list.Items.Add(title);
                }
                if (list.Items.Count > 0) list.SelectedIndex = 0;
            }
            list.SelectedIndexChanged += (_, __) =>
            {
                var idx = list.SelectedIndex;
                if (idx >= 0 && idx < (_settings.Snippets?.Length ?? 0))
                {
                    var sn = _settings.Snippets![idx];
                    txtTitle.Text = sn.Title;
                    txtBody.Text = sn.Text;
                    var hk = (_settings.SnippetHotkeys?.Length ?? 0) > idx ? _settings.SnippetHotkeys![idx] : string.Empty;
                    txtHotkey.Text = hk;
                }
                else
                {
                    txtTitle.Text = "";
                    txtBody.Text = "";
                    txtHotkey.Text = "";
                }
            };
            // Runs after the SelectedIndexChanged handler is attached, so the first selection
            // fills the editors.
            RefreshList();

            // Appends a placeholder snippet with an empty hotkey, then selects it so it can be
            // edited at once.
            btnAdd.Click += (_, __) =>
            {
                var list2 = (_settings.Snippets ?? Array.Empty<Snippet>()).ToList();
                list2.Add(new Snippet("New Snippet", ""));
                var hk2 = (_settings.SnippetHotkeys ?? Array.Empty<string>()).ToList();
                hk2.Add(string.Empty);
                _settings = new Settings(_settings) { Snippets = list2.ToArray(), SnippetHotkeys = hk2.ToArray() };
                RefreshList();
                list.SelectedIndex = list.Items.Count - 1;
            };

            btnDelete.Click += (_, __) =>
            {
                var idx = list.SelectedIndex;
                if (idx >= 0 && idx < (_settings.Snippets?.Length ?? 0))
                {
                    var list2 = _settings.Snippets!.ToList();
                    list2.RemoveAt(idx);
                    var hk = (_settings.SnippetHotkeys ?? Array.Empty<string>()).ToList();
                    if (idx < hk.Count) hk.RemoveAt(idx);
                    _settings = new Settings(_settings) { Snippets = list2.ToArray(), SnippetHotkeys = hk.ToArray() };
                    RefreshList();
                }
            };

            // Setting txtTitle.Text from SelectedIndexChanged also fires this handler, which
            // rewrites the selected snippet with its trimmed title.
            txtTitle.TextChanged += (_, __) =>
            {
                var idx = list.SelectedIndex;
                if (idx >= 0 && idx < (_settings.Snippets?.Length ?? 0))
                {
                    var sn = _settings.Snippets![idx];
                    var newTitle = (txtTitle.Text ?? string.Empty).Trim();
                    // This writes into the dialog's copy of the Snippets array in place instead of
                    // making a new Settings.
                    _settings.Snippets[idx] = new Snippet(newTitle, sn.Text);
                    var hk = (_settings.SnippetHotkeys?.Length ?? 0) > idx ? _settings.SnippetHotkeys![idx] : null;
                    list.Items[idx] = string.IsNullOrWhiteSpace(hk) ? newTitle : newTitle + "  [" + hk + "]";
                }
            };
            txtBody.TextChanged += (_, __) =>
            {
                var idx = list.SelectedIndex;
                if (idx >= 0 && idx < (_settings.Snippets?.Length ?? 0))
                {
                    var sn = _settings.Snippets![idx];
                    _settings.Snippets[idx] = new Snippet(sn.Title, txtBody.Text);
                }
            };

            if (form.ShowDialog() == DialogResult.OK)
            {
                // _settings is the working copy with every edit made in the dialog.
                _settings.Save();
                // Update snippets root label/menu if available
                if (_snippetsRoot is not null) RebuildSnippetsMenu(_snippetsRoot);
                // Snippet hotkeys take effect at once.
                _hotkeys.Settings = _settings;
                _hotkeys.RegisterFromSettings(ShowOrCycleHistoryPopup, ToggleHelpOverlay);
            }
            else _settings = settingsBefore;
        }
        finally { }
    }

    // Startup helpers
    private const string StartupRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The same value name is used under both the Run key and the StartupApproved Run key.
    /// </summary>
    private const string StartupApprovedRunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string StartupValueName = "CopyHotKey";

    /// <summary>
    /// Returns the executable path quoted by StartupUtil.QuoteIfNeeded, or an empty string on
    /// error. IsStartupEnabled compares the Run value with exactly this string, ignoring case, so a
    /// moved executable reads as not enabled.
    /// </summary>
    private static string GetQuotedExePath()
    {
        try
        {
            var exe = Application.ExecutablePath;
            if (string.IsNullOrWhiteSpace(exe))
            {
                exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            }
            return Infrastructure.StartupUtil.QuoteIfNeeded(exe);
        }
        catch { return ""; }
    }

    /// <summary>
    /// A missing, empty or different Run value gives false. A StartupApproved state of Missing or
    /// Unknown still counts as enabled; only Disabled does not.
    /// </summary>
    private static bool IsStartupEnabled()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupRunKeyPath, writable: false);
            var val = key?.GetValue(StartupValueName) as string;
            if (string.IsNullOrEmpty(val)) return false;
            var expected = GetQuotedExePath();
            if (!string.Equals(val, expected, StringComparison.OrdinalIgnoreCase)) return false;

            var approved = GetStartupApprovedState();
            return approved != StartupApprovedState.Disabled;
        }
        catch { return false; }
    }

    /// <summary>
    /// Throws when the Run key cannot be opened or the executable path is empty; the menu handler
    /// relies on this to revert its checkbox. Enabling writes the Run value and an enabled
    /// StartupApproved entry. Disabling deletes the Run value and writes a disabled entry.
    /// </summary>
    private static void SetStartupEnabled(bool enable)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StartupRunKeyPath, writable: true) ?? throw new InvalidOperationException("Failed to open HKCU Run key");
        if (enable)
        {
            var path = GetQuotedExePath();
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Executable path not found");
            key.SetValue(StartupValueName, path, Microsoft.Win32.RegistryValueKind.String);
            SetStartupApprovedEnabled(true);
        }
        else
        {
            try { key.DeleteValue(StartupValueName, false); } catch { }
            SetStartupApprovedEnabled(false);
        }
    }

    /// <summary>
    /// Classifies the binary value by its first byte only, as listed below. No key or an empty
    /// value gives Missing, and a read error gives Unknown.
    /// </summary>
    private static StartupApprovedState GetStartupApprovedState()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StartupApprovedRunKeyPath, writable: false);
            if (key == null) return StartupApprovedState.Missing;
            var raw = key.GetValue(StartupValueName) as byte[];
            if (raw is not { Length: > 0 }) return StartupApprovedState.Missing;
            var first = raw[0];
            return first switch
            {
                0x02 or 0x06 => StartupApprovedState.Enabled,
                0x03 or 0x07 => StartupApprovedState.Disabled,
                _ => StartupApprovedState.Unknown
            };
        }
        catch
        {
            return StartupApprovedState.Unknown;
        }
    }

    /// <summary>
    /// Enabling deletes the value before writing it again. All errors are swallowed, so a failure
    /// here never blocks the Run key change.
    /// </summary>
    private static void SetStartupApprovedEnabled(bool enable)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StartupApprovedRunKeyPath, writable: true);
            if (key == null) return;
            if (enable)
            {
                try { key.DeleteValue(StartupValueName, false); } catch { }
                key.SetValue(StartupValueName, BuildStartupApprovedValue(true), Microsoft.Win32.RegistryValueKind.Binary);
            }
            else
            {
                key.SetValue(StartupValueName, BuildStartupApprovedValue(false), Microsoft.Win32.RegistryValueKind.Binary);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Produces a 12-byte value. The first byte is what GetStartupApprovedState checks: 0x02 there
    /// reads as Enabled and 0x03 as Disabled. In the disabled form, bytes 4 to 11 hold the current
    /// UTC time as a FILETIME in BitConverter's machine byte order. All other bytes stay zero.
    /// </summary>
    private static byte[] BuildStartupApprovedValue(bool enabled)
    {
        var buffer = new byte[12];
        buffer[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled)
        {
            Array.Copy(BitConverter.GetBytes(DateTimeToFileTimeUtc(DateTime.UtcNow)), 0, buffer, 4, 8);
        }
        return buffer;
    }

    private static long DateTimeToFileTimeUtc(DateTime utc)
    {
        return utc.ToFileTimeUtc();
    }

    private enum StartupApprovedState
    {
        Missing,
        Enabled,
        Disabled,
        Unknown
    }
    /// <summary>
    /// Saves history first, while the store and settings are intact. It then stops autosave so no
    /// tick runs during teardown, and releases the hotkeys, monitor and tray icon. The message
    /// window is disposed last because the monitor and hotkey manager were built on it.
    /// </summary>
    protected override void ExitThreadCore()
    {
        // Best-effort save at exit (in addition to autosave)
        SaveHistory();
        try { _autosaveTimer?.Stop(); } catch { }
        _autosaveTimer = null;
        _hotkeys.Dispose();
        _clipboardMonitor.Dispose();
        // Hiding the icon before Dispose removes it from the notification area at once.
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        AppIcons.Dispose();
        _messageWindow.Dispose();
        base.ExitThreadCore();
    }
}
