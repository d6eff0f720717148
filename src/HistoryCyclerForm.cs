using CopyHotKey.Interop;

namespace CopyHotKey;

/// <summary>
/// The Ctrl+` popup: each ` tap moves the selection down, releasing Ctrl pastes the selected item
/// and Escape closes without pasting.
/// </summary>
internal sealed class HistoryCyclerForm : Form
{
    private const int MaxItems = 10;
    private readonly HistoryStore _history;
    private readonly Paster _paster;
    private readonly ListBox _list;
    private readonly System.Windows.Forms.Timer _ctrlWatch;

    public HistoryCyclerForm(HistoryStore history, Paster paster, Action onClosed)
    {
        _history = history;
        _paster = paster;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = false;
        KeyPreview = true;
        Width = 480;
        Height = 220;

        _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font(FontFamily.GenericSansSerif, 10f) };
        Controls.Add(_list);
        RefreshItems();

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Oemtilde) { CycleNext(); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) Close();
        };
        // Ctrl is polled rather than waited for as KeyUp, which the popup misses when Ctrl is
        // released before it has focus.
        _ctrlWatch = new System.Windows.Forms.Timer { Interval = 40 };
        _ctrlWatch.Tick += (_, __) =>
        {
            if ((User32.GetAsyncKeyState(NativeConstants.VK_CONTROL) & 0x8000) == 0) PasteSelectedAndClose();
        };
        Shown += (_, __) => _ctrlWatch.Start();
        FormClosed += (_, __) => { _ctrlWatch.Dispose(); onClosed(); };
    }

    public void CycleNext()
    {
        if (_list.Items.Count == 0) return;
        _list.SelectedIndex = (_list.SelectedIndex + 1) % _list.Items.Count;
    }

    public void RefreshItems()
    {
        int selected = Math.Max(0, _list.SelectedIndex);
        _list.BeginUpdate();
        _list.Items.Clear();
        int n = 1;
        foreach (var item in _history.Items.Take(MaxItems))
        {
            var preview = HistoryForm.Preview(item);
            _list.Items.Add($"{n++}. {(preview.Length > 70 ? preview.Substring(0, 70) + "…" : preview)}");
        }
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Min(selected, _list.Items.Count - 1);
        _list.EndUpdate();
    }

    private void PasteSelectedAndClose()
    {
        _ctrlWatch.Stop();
        int n = _list.SelectedIndex + 1;
        Close();
        if (n > 0) _paster.PasteNth(n);
    }
}
