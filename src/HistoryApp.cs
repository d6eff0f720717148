/*
 * Keeps a bounded, newest-first clipboard history and the filter helpers used to search it.
 * HistoryStore checks each capture against per-format size limits and fingerprints what remains
 * with SHA-256. It skips the capture when it equals the front entry; otherwise it inserts it at
 * the front and trims the oldest entries beyond capacity. Changed is raised after each change it
 * makes. GetNth and RemoveNth count from 1 at the front of the list, where new items go.
 * HistorySearch is stateless: MatchesKind tests a filter name against a ClipKind, and FuzzyMatch
 * tolerates a few typos by comparing the needle against overlapping windows of the haystack.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace CopyHotKey;

internal static class HistorySearch
{
    /// <summary>
    /// Names compare case-sensitively; null or any unlisted name, such as "text", falls to the
    /// discard arm and matches every kind.
    /// </summary>
    internal static bool MatchesKind(ClipKind kind, string? filter) =>
        filter switch
        {
            "All" => true,
            "Text" => kind == ClipKind.Text,
            "Html" => kind == ClipKind.Html,
            "Rtf" => kind == ClipKind.Rtf,
            "Image" => kind == ClipKind.Image,
            "Files" => kind == ClipKind.Files,
            _ => true,
        };

    /// <summary>
    /// Cheap cases go first: an empty needle matches anything, an empty haystack nothing, and a
    /// case-insensitive substring hit succeeds at once. Otherwise it keeps the smallest substring
    /// edit distance found over sliding windows.
    /// </summary>
    internal static bool FuzzyMatch(string? haystack, string? needle)
    {
        if (string.IsNullOrEmpty(needle)) return true;
        if (string.IsNullOrEmpty(haystack)) return false;
        if (haystack.Contains(needle, StringComparison.OrdinalIgnoreCase)) return true;

        // For a 9-character needle in a long haystack: max(13, 18) = 18 characters, which is under
        // both the 120 cap and the haystack-length cap.
        int window = Math.Min(Math.Max(needle.Length + 4, needle.Length * 2), Math.Min(120, haystack.Length));
        int best = int.MaxValue;

        // Windows step by half the needle length (at least 1), so they overlap. A haystack shorter
        // than the needle gets a single window, itself, and windows near the end shrink to what
        // remains.
        for (int start = 0; start <= haystack.Length - Math.Min(needle.Length, haystack.Length); start += Math.Max(1, needle.Length / 2))
        {
            int len = Math.Min(window, haystack.Length - start);
            string seg = haystack.Substring(start, len).ToLowerInvariant();
            string needleLower = needle.ToLowerInvariant();
            int d = LevenshteinDistance(seg, needleLower);
            if (d < best) best = d;
            // Stops early at a quarter of the needle length (2 for 9 characters), which already
            // passes the acceptance threshold below.
            if (best <= Math.Max(1, needle.Length / 4)) break;
        }

        // Allows a third of the needle length in edits, at least 1: 3 for 9 characters but only 1
        // for "help", so the haystack "hlep" (distance 2) fails.
        int threshold = Math.Max(1, needle.Length / 3);
        return best <= threshold;
    }

    /// <summary>
    /// Edit distance from t to its closest substring of s, so the text around a match in the
    /// segment costs nothing. The full (n+1)×(m+1) table grows with segment length times needle
    /// length.
    /// </summary>
    private static int LevenshteinDistance(string s, string t)
    {
        int n = s.Length;
        int m = t.Length;
        if (n == 0) return m;
        if (m == 0) return 0;

        var dp = new int[n + 1, m + 1];
        for (int i = 0; i <= n; i++) dp[i, 0] = 0;
        for (int j = 0; j <= m; j++) dp[0, j] = j;

        for (int i = 1; i <= n; i++)
        {
            char si = s[i - 1];
            for (int j = 1; j <= m; j++)
            {
                char tj = t[j - 1];
                int cost = si == tj ? 0 : 1;
                dp[i, j] = Math.Min(Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1), dp[i - 1, j - 1] + cost);
            }
        }
        int best = m;
        // Taking the minimum of the last column lets the match end anywhere: s = "xhelpx", t =
        // "help" gives 0 at i = 5.
        for (int i = 0; i <= n; i++) best = Math.Min(best, dp[i, m]);
        return best;
    }
}

public sealed class HistoryStore
{
    private readonly int _capacity;
    private readonly int _maxTextBytes;
    private readonly int _maxHtmlBytes;
    private readonly int _maxRtfBytes;
    private readonly int _maxImageBytes;
    private readonly int _maxFileCount;
    private readonly LinkedList<ClipItem> _items = new();
    private long _nextId = 1;

    public event EventHandler? Changed;

    /// <summary>
    /// Text, HTML and RTF share one limit; images get eight times it, and files are limited to 100.
    /// </summary>
    public HistoryStore(int capacity, int maxBytes)
        : this(capacity, maxBytes, maxBytes, maxBytes, Math.Max(1, maxBytes * 8), maxFileCount: 100)
    {
    }

    /// <summary>
    /// Limits below 1 become 1, so the list always holds at least one item. A file limit of 0 is
    /// allowed and empties every file list in AddSnapshot.
    /// </summary>
    public HistoryStore(int capacity, int maxTextBytes, int maxHtmlBytes, int maxRtfBytes, int maxImageBytes, int maxFileCount)
    {
        _capacity = Math.Max(1, capacity);
        _maxTextBytes = Math.Max(1, maxTextBytes);
        _maxHtmlBytes = Math.Max(1, maxHtmlBytes);
        _maxRtfBytes = Math.Max(1, maxRtfBytes);
        _maxImageBytes = Math.Max(1, maxImageBytes);
        _maxFileCount = Math.Max(0, maxFileCount);
    }

    public int Count => _items.Count;

    public IEnumerable<ClipItem> Items => _items;

    public void Clear()
    {
        _items.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Text over the limit is dropped whole, not truncated. Its hash equals that of a text-only
    /// AddSnapshot, so the two paths deduplicate against each other.
    /// </summary>
    public void AddText(string text, string sourceExe)
    {
        if (string.IsNullOrEmpty(text)) return;
        int textBytes = System.Text.Encoding.UTF8.GetByteCount(text);
        if (textBytes > _maxTextBytes) return;
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        var hash = HashAggregate(bytes, null, null, null, null);
        // Only the front item is compared, so an older identical entry does not stop a new copy
        // from going on top.
        var first = _items.FirstOrDefault();
        if (first != null && first.Hash == hash) return;
        _items.AddFirst(new ClipItem(_nextId++, DateTimeOffset.Now, ClipKind.Text, text, sourceExe, hash, null, null, null, null, false));
        while (_items.Count > _capacity) _items.RemoveLast();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unlike AddText, an oversized format is dropped on its own and the other formats are kept;
    /// long file lists are cut to the first _maxFileCount paths.
    /// </summary>
    public void AddSnapshot(string? text, string? html, string? rtf, byte[]? imagePng, string[]? files, string sourceExe, bool isSessionOnly = false)
    {
        if (!string.IsNullOrEmpty(text))
        {
            var byteCount = System.Text.Encoding.UTF8.GetByteCount(text);
            if (byteCount > _maxTextBytes) text = null;
        }
        if (!string.IsNullOrEmpty(html) && System.Text.Encoding.UTF8.GetByteCount(html) > _maxHtmlBytes)
        {
            html = null;
        }
        if (!string.IsNullOrEmpty(rtf) && System.Text.Encoding.UTF8.GetByteCount(rtf) > _maxRtfBytes)
        {
            rtf = null;
        }
        if (imagePng != null && imagePng.Length > 0 && imagePng.Length > _maxImageBytes) imagePng = null;
        if (files != null && files.Length > 0 && files.Length > _maxFileCount)
        {
            files = files.Take(_maxFileCount).ToArray();
        }
        // A snapshot with nothing left after the drops adds no item.
        if (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(html) && string.IsNullOrEmpty(rtf) &&
            (imagePng == null || imagePng.Length == 0) && (files == null || files.Length == 0))
        {
            return;
        }

        // The first present format wins, in the order Text, Image, Files, Html, Rtf, so HTML
        // copied together with plain text becomes a Text item.
        ClipKind kind = !string.IsNullOrEmpty(text) ? ClipKind.Text :
                        (imagePng != null && imagePng.Length > 0) ? ClipKind.Image :
                        (files != null && files.Length > 0) ? ClipKind.Files :
                        !string.IsNullOrEmpty(html) ? ClipKind.Html : ClipKind.Rtf;

        string safeText = text ?? string.Empty;
        byte[]? textBytes = string.IsNullOrEmpty(safeText) ? null : System.Text.Encoding.UTF8.GetBytes(safeText);
        var hash = HashAggregate(textBytes, html, rtf, imagePng, files);
        var first = _items.FirstOrDefault();
        // The hash covers every kept format, so the same text with different HTML counts as a new
        // item.
        if (first != null && first.Hash == hash) return;

        _items.AddFirst(new ClipItem(_nextId++, DateTimeOffset.Now, kind, safeText, sourceExe, hash, html, rtf, imagePng, files, isSessionOnly));
        while (_items.Count > _capacity) _items.RemoveLast();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Out-of-range n gives null; the lookup walks the list from the front.
    /// </summary>
    public ClipItem? GetNth(int n)
    {
        if (n < 1 || n > _items.Count) return null;
        return _items.Skip(n - 1).FirstOrDefault();
    }

    public bool RemoveById(long id)
    {
        var node = _items.First;
        while (node != null)
        {
            if (node.Value.Id == id)
            {
                _items.Remove(node);
                Changed?.Invoke(this, EventArgs.Empty);
                return true;
            }
            node = node.Next;
        }
        return false;
    }

    public bool RemoveNth(int n)
    {
        if (n < 1 || n > _items.Count) return false;
        var node = _items.First;
        for (int i = 1; i < n && node != null; i++) node = node.Next;
        if (node == null) return false;
        _items.Remove(node);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Replaces the history in the given order. Any item over a current limit is skipped whole,
    /// where AddSnapshot would drop only the oversized part; at most capacity of the remaining
    /// items are kept.
    /// </summary>
    public void LoadItems(IEnumerable<ClipItem> items)
    {
        _items.Clear();
        long maxId = 0;
        foreach (var item in items.Where(i =>
                     (i.ImagePng == null || i.ImagePng.Length <= _maxImageBytes) &&
                     (i.Files == null || i.Files.Length <= _maxFileCount) &&
                     (i.Text == null || System.Text.Encoding.UTF8.GetByteCount(i.Text) <= _maxTextBytes) &&
                     (i.Html == null || System.Text.Encoding.UTF8.GetByteCount(i.Html) <= _maxHtmlBytes) &&
                     (i.Rtf == null || System.Text.Encoding.UTF8.GetByteCount(i.Rtf) <= _maxRtfBytes)).Take(_capacity))
        {
            _items.AddLast(item);
            if (item.Id > maxId) maxId = item.Id;
        }
        // New ids start after the highest loaded one, or at 1 when no loaded id is positive.
        _nextId = Math.Max(maxId + 1, 1);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Streams text bytes, HTML, RTF, image bytes and each file path, in that order, into one
    /// SHA-256, skipping null or empty parts and hashing strings as UTF-8. Returns the 64-character
    /// uppercase hex digest.
    /// </summary>
    private static string HashAggregate(byte[]? textBytes, string? html, string? rtf, byte[]? imagePng, string[]? files)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        if (textBytes != null && textBytes.Length > 0) AddData(sha, textBytes);
        AddData(sha, html);
        AddData(sha, rtf);
        if (imagePng != null && imagePng.Length > 0) AddData(sha, imagePng);
        if (files != null && files.Length > 0)
        {
            foreach (var f in files) AddData(sha, f);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        var hash = sha.Hash!;
        return BitConverter.ToString(hash).Replace("-", string.Empty);
    }

    private static void AddData(System.Security.Cryptography.SHA256 sha, byte[] data)
    {
        sha.TransformBlock(data, 0, data.Length, null, 0);
    }

    private static void AddData(System.Security.Cryptography.SHA256 sha, string? s)
    {
        if (string.IsNullOrEmpty(s)) return;
        var bytes = System.Text.Encoding.UTF8.GetBytes(s);
        sha.TransformBlock(bytes, 0, bytes.Length, null, 0);
    }
}
