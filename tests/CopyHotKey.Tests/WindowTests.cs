/*
 * Shows the history window and the Ctrl-held popup cycler on the UI thread and drives them through
 * their controls, found by type with All. The history window tests cover fuzzy search, the kind
 * filter and live updates when the history changes. The popup test holds Ctrl down with
 * keybd_event, so releasing it is what makes the popup paste and close.
 */
using CopyHotKey.Interop;

namespace CopyHotKey.Tests;

public class WindowTests
{
    /// <summary>
    /// Walks all descendants, putting each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    [Fact]
    public void History_window_narrows_by_fuzzy_search_and_kind_and_follows_history() => Desktop.Run(() =>
    {
        var history = Desktop.History("invoice", "report", "meeting notes");
        history.AddSnapshot(null, null, null, null, new[] { "/tmp/report.pdf" }, "files");
        using var form = new HistoryForm(history, Desktop.Paster(history), new Settings());
        form.Show();
        var list = All(form).OfType<ListView>().Single();
        var search = All(form).OfType<TextBox>().Single();
        var kind = All(form).OfType<ComboBox>().Single();
        // Reads the third column of each row.
        string[] Rows() => list.Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text).ToArray();

        Assert.Equal(4, list.Items.Count);
        search.Text = "raport";
        // "raport" matches both rows containing "report", newest first.
        Assert.Equal(new[] { "/tmp/report.pdf", "report" }, Rows());
        kind.SelectedItem = "Files";
        Assert.Equal(new[] { "/tmp/report.pdf" }, Rows());
        // The first column holds the item's position in the full history, not its row index.
        Assert.Equal("1", list.Items[0].Text);

        // Removes the file item. The list updates with no further input.
        history.RemoveNth(1);
        Assert.Empty(Rows());
        kind.SelectedItem = "All";
        Assert.Equal(new[] { "report" }, Rows());
        // With the file item gone, "report" is now position 2, after "meeting notes".
        Assert.Equal("2", list.Items[0].Text);
    });

    [Fact]
    public void Popup_cycles_with_wrap_and_pastes_the_selected_item_when_ctrl_is_released() => Desktop.Run(() =>
    {
        var history = Desktop.History("newest", "second", "third");
        bool closed = false;
        // Starts from known text, so the final check shows that a paste happened.
        Clipboard.SetText("before");
        User32.keybd_event(NativeConstants.VK_CONTROL, 0, 0, UIntPtr.Zero);
        try
        {
            var popup = new HistoryCyclerForm(history, Desktop.Paster(history), () => closed = true);
            popup.Show();
            var list = All(popup).OfType<ListBox>().Single();
            for (int i = 0; i < 4; i++) popup.CycleNext();
            // Index 1 after four steps over three items means a start at 0 and a wrap: 1, 2, 0, 1.
            Assert.Equal(1, list.SelectedIndex);
            Desktop.Pump(300);
            // While Ctrl is still held, the popup must stay open.
            Assert.False(closed);
        }
        finally
        {
            // Releasing in finally keeps Ctrl from staying down if an assert fails.
            User32.keybd_event(NativeConstants.VK_CONTROL, 0, NativeConstants.KEYEVENTF_KEYUP, UIntPtr.Zero);
        }
        Assert.True(Desktop.Pump(() => closed));
        // Releasing Ctrl pasted the selected item, "second".
        Assert.Equal("second", Clipboard.GetText());
    });
}
