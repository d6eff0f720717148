namespace CopyHotKey;

/// <summary>
/// Every history item, newest first, with fuzzy search, a kind filter, Paste and Remove.
/// </summary>
internal sealed class HistoryForm : Form
{
    private readonly HistoryStore _history;
    private readonly Paster _paster;
    private readonly TextBox _search;
    private readonly ComboBox _kind;
    private readonly ListView _list;

    public HistoryForm(HistoryStore history, Paster paster, Settings settings)
    {
        _history = history;
        _paster = paster;
        Text = "CopyHotKey — History";
        Width = 760;
        Height = 480;
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;

        _search = new TextBox { Left = 12, Top = 12, Width = 480 };
        _kind = new ComboBox { Left = 504, Top = 12, Width = 120, DropDownStyle = ComboBoxStyle.DropDownList };
        _kind.Items.AddRange(new object[] { "All", "Text", "Html", "Rtf", "Image", "Files" });
        _kind.SelectedIndex = 0;
        _list = new ListView
        {
            Left = 12, Top = 44, Width = 720, Height = 340, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        _list.Columns.Add("#", 40);
        _list.Columns.Add("Kind", 60);
        _list.Columns.Add("Preview", 400);
        _list.Columns.Add("Source", 100);
        _list.Columns.Add("Time", 110);
        var paste = new Button { Text = "Paste", Left = 572, Top = 396, Width = 76, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        var remove = new Button { Text = "Remove", Left = 656, Top = 396, Width = 76, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        Controls.AddRange(new Control[] { _search, _kind, _list, paste, remove });

        _search.TextChanged += (_, __) => RefreshList();
        _kind.SelectedIndexChanged += (_, __) => RefreshList();
        _list.DoubleClick += (_, __) => PasteSelected();
        paste.Click += (_, __) => PasteSelected();
        remove.Click += (_, __) => { if (SelectedId() is long id) _history.RemoveById(id); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; PasteSelected(); } };
        EventHandler onChanged = (_, __) => RefreshList();
        _history.Changed += onChanged;
        FormClosed += (_, __) => _history.Changed -= onChanged;
        RefreshList();
    }

    /// <summary>
    /// One line of the item's text, or its file names.
    /// </summary>
    internal static string Preview(ClipItem item)
    {
        var text = item.Kind == ClipKind.Files && item.Files is { Length: > 0 } ? string.Join(", ", item.Files) : item.Text ?? string.Empty;
        if (item.Kind == ClipKind.Image && text.Length == 0) text = "[Image]";
        return text.Replace('\r', ' ').Replace('\n', ' ');
    }

    private void RefreshList()
    {
        var selected = SelectedId();
        _list.BeginUpdate();
        _list.Items.Clear();
        int position = 1;
        foreach (var item in _history.Items)
        {
            var preview = Preview(item);
            if (HistorySearch.MatchesKind(item.Kind, _kind.SelectedItem as string) &&
                (HistorySearch.FuzzyMatch(preview, _search.Text) || HistorySearch.FuzzyMatch(item.SourceExe, _search.Text)))
            {
                var row = new ListViewItem(new[] { position.ToString(), item.Kind.ToString(), preview, item.SourceExe ?? string.Empty, item.Timestamp.ToLocalTime().ToString("g") }) { Tag = item.Id };
                _list.Items.Add(row);
                row.Selected = item.Id == selected;
            }
            position++;
        }
        if (_list.SelectedItems.Count == 0 && _list.Items.Count > 0) _list.Items[0].Selected = true;
        _list.EndUpdate();
    }

    private long? SelectedId() => _list.SelectedItems.Count > 0 ? (long)_list.SelectedItems[0].Tag : null;

    /// <summary>
    /// Hides first, so the Ctrl+V reaches the app behind the window.
    /// </summary>
    private void PasteSelected()
    {
        if (SelectedId() is not long id) return;
        int position = _history.Items.TakeWhile(i => i.Id != id).Count() + 1;
        Hide();
        _paster.PasteNth(position);
    }
}
