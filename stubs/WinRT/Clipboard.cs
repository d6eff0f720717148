// Stand-in for the Windows clipboard-history API (Windows.ApplicationModel.DataTransfer).
// The X server keeps one current selection and no history, so the history reported here is that
// one item, read through System.Windows.Forms.Clipboard, or nothing when the clipboard is empty.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Forms = System.Windows.Forms;

namespace Windows.ApplicationModel.DataTransfer
{
    public static class Clipboard
    {
        /// <summary>
        /// There is a clipboard to read when an X display is set.
        /// </summary>
        public static bool IsHistoryEnabled() => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

        /// <summary>
        /// Reads the clipboard at once: call it on the UI (STA) thread.
        /// </summary>
        public static Task<ClipboardHistoryItemsResult> GetHistoryItemsAsync()
        {
            var items = new List<ClipboardHistoryItem>();
            var data = Forms.Clipboard.GetDataObject();
            var view = data == null ? null : DataPackageView.FromDataObject(data);
            if (view != null && view.HasContent) items.Add(new ClipboardHistoryItem(DateTimeOffset.Now, view));
            return Task.FromResult(new ClipboardHistoryItemsResult(items));
        }
    }

    public sealed class ClipboardHistoryItemsResult
    {
        internal ClipboardHistoryItemsResult(IReadOnlyList<ClipboardHistoryItem> items) => Items = items;

        public IReadOnlyList<ClipboardHistoryItem> Items { get; }
    }

    public sealed class ClipboardHistoryItem
    {
        internal ClipboardHistoryItem(DateTimeOffset timestamp, DataPackageView content)
        {
            Timestamp = timestamp;
            Content = content;
        }

        public DateTimeOffset Timestamp { get; }

        public DataPackageView Content { get; }
    }

    public static class StandardDataFormats
    {
        public static string Text => "Text";
        public static string Html => "HTML Format";
        public static string Rtf => "Rich Text Format";
        public static string Bitmap => "Bitmap";
        public static string StorageItems => "StorageItems";
    }
}
