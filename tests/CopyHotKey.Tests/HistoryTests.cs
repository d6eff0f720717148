/*
 * Checks HistoryStore without any UI: ordering, capacity, skipping a repeat of the newest, 1-based
 * access and removal. Snapshot tests cover per-format size limits and how an item's kind is
 * chosen. Other tests cover filtering and id numbering when loading saved items, plus the fuzzy
 * text search and kind filter in HistorySearch.
 */
namespace CopyHotKey.Tests;

public class HistoryTests
{
    [Fact]
    public void Store_keeps_newest_first_within_capacity_and_skips_a_repeat_of_the_newest()
    {
        var history = new HistoryStore(3, 1000);
        // Capacity 3: the second "b" repeats the newest and is skipped. Adding "d" then pushes out
        // "a".
        foreach (var t in new[] { "a", "b", "b", "c", "d" }) history.AddText(t, "app");

        Assert.Equal(new[] { "d", "c", "b" }, history.Items.Select(i => i.Text));
        Assert.Equal("c", history.GetNth(2)!.Text);
        Assert.Null(history.GetNth(4));
        // Positions are 1-based, so both 0 and one past the end give null.
        Assert.Null(history.GetNth(0));

        // "b" is not a repeat of the newest ("d"), so it is added again. The old "b" is gone,
        // leaving b, d, c.
        history.AddText("b", "app");
        Assert.Equal(new[] { "b", "d", "c" }, history.Items.Select(i => i.Text));
        // Removes "d". With only two items left, position 3 is out of range and returns false.
        Assert.True(history.RemoveNth(2));
        Assert.False(history.RemoveNth(3));
        Assert.True(history.RemoveById(history.GetNth(1)!.Id));
        Assert.False(history.RemoveById(-1));
        Assert.Equal(new[] { "c" }, history.Items.Select(i => i.Text));
    }

    [Fact]
    public void Snapshot_drops_oversized_formats_and_picks_its_kind_by_priority()
    {
        // Limits are tiny so single test strings cross them: text up to 5 bytes, images up to 3
        // bytes, at most 2 files.
        var history = new HistoryStore(10, maxTextBytes: 5, maxHtmlBytes: 100, maxRtfBytes: 100, maxImageBytes: 3, maxFileCount: 2);

        history.AddSnapshot("too long text", "<b>x</b>", null, null, null, "app");
        // The text is over 5 bytes and dropped, so the item falls back to HTML with empty text.
        Assert.Equal(ClipKind.Html, history.GetNth(1)!.Kind);
        Assert.Equal(string.Empty, history.GetNth(1)!.Text);

        history.AddSnapshot(null, "<i>y</i>", null, new byte[] { 1, 2 }, new[] { "/a", "/b", "/c" }, "app");
        var image = history.GetNth(1)!;
        // The 2-byte image fits and outranks the HTML. The three files are cut to the first two.
        Assert.Equal(ClipKind.Image, image.Kind);
        Assert.Equal(new[] { "/a", "/b" }, image.Files);

        history.AddSnapshot(null, null, "{\\rtf1}", new byte[] { 1, 2, 3, 4 }, null, "app", isSessionOnly: true);
        // The 4-byte image is over the limit, leaving RTF. The session-only flag is kept.
        Assert.Equal(ClipKind.Rtf, history.GetNth(1)!.Kind);
        Assert.Null(history.GetNth(1)!.ImagePng);
        Assert.True(history.GetNth(1)!.IsSessionOnly);

        history.AddSnapshot("hi", null, null, null, null, "app");
        history.AddText("hi", "app");
        history.AddSnapshot(null, null, null, Array.Empty<byte>(), Array.Empty<string>(), "app");
        history.AddSnapshot("much too long", null, null, null, null, "app");
        // Only "hi" is added here, making four. The repeat "hi", the empty image and file list,
        // and the over-long text alone each add nothing.
        Assert.Equal(4, history.Count);
    }

    [Fact]
    public void Loaded_items_are_filtered_by_the_limits_and_new_ids_follow_the_highest()
    {
        // Capacity 2, text up to 4 bytes.
        var history = new HistoryStore(2, 4);
        var now = DateTimeOffset.Now;
        history.LoadItems(new[]
        {
            new ClipItem(7, now, ClipKind.Text, "abc", "app", "h1"),
            new ClipItem(9, now, ClipKind.Text, "too long", "app", "h2"),
            new ClipItem(3, now, ClipKind.Text, "de", "app", "h3"),
            new ClipItem(2, now, ClipKind.Text, "f", "app", "h4"),
        });

        // "too long" (8 bytes) is dropped, and "f" is beyond capacity once "abc" and "de" fill it.
        Assert.Equal(new long[] { 7, 3 }, history.Items.Select(i => i.Id));
        history.AddText("new", "app");
        // The next id is one past the highest kept id (7), not the dropped 9.
        Assert.Equal(8, history.GetNth(1)!.Id);
    }

    [Fact]
    public void Search_matches_misspellings_within_a_third_and_filters_by_kind()
    {
        Assert.True(HistorySearch.FuzzyMatch("The quarterly report", "REPORT"));
        // One changed letter in six, and below a transposed pair in nine, both still match. The
        // mismatch in a long sentence matches through its word "quarterly".
        Assert.True(HistorySearch.FuzzyMatch("report", "raport"));
        Assert.True(HistorySearch.FuzzyMatch("quarterly", "quartrely"));
        Assert.True(HistorySearch.FuzzyMatch("The meeting notes mention the quarterly report for the finance team", "quartrely"));
        Assert.False(HistorySearch.FuzzyMatch("report", "invoice"));
        // Null text matches only the empty query.
        Assert.True(HistorySearch.FuzzyMatch(null, ""));
        Assert.False(HistorySearch.FuzzyMatch(null, "x"));
        Assert.False(HistorySearch.FuzzyMatch("ab", "abcd"));

        Assert.True(HistorySearch.MatchesKind(ClipKind.Image, "Image"));
        Assert.False(HistorySearch.MatchesKind(ClipKind.Text, "Files"));
        // "All" and null both match every kind.
        Assert.True(HistorySearch.MatchesKind(ClipKind.Rtf, "All"));
        Assert.True(HistorySearch.MatchesKind(ClipKind.Rtf, null));
    }
}
