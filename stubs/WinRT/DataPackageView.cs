// Stand-in for the Windows clipboard-history API: the read-only view of one clipboard item,
// a snapshot of the System.Windows.Forms clipboard data.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using Forms = System.Windows.Forms;

namespace Windows.ApplicationModel.DataTransfer
{
    public sealed class DataPackageView
    {
        private readonly Dictionary<string, object> _formats = new();

        internal static DataPackageView FromDataObject(Forms.IDataObject data)
        {
            var view = new DataPackageView();
            view.Take(data, Forms.DataFormats.UnicodeText, StandardDataFormats.Text);
            view.Take(data, Forms.DataFormats.Html, StandardDataFormats.Html);
            view.Take(data, Forms.DataFormats.Rtf, StandardDataFormats.Rtf);
            if (data.GetDataPresent(Forms.DataFormats.FileDrop) && data.GetData(Forms.DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            {
                view._formats[StandardDataFormats.StorageItems] = paths.Select(p => (IStorageItem)new StorageFile(p)).ToList();
            }
            if (data.GetDataPresent(Forms.DataFormats.Bitmap) && data.GetData(Forms.DataFormats.Bitmap) is System.Drawing.Image image)
            {
                using var ms = new MemoryStream();
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                view._formats[StandardDataFormats.Bitmap] = new RandomAccessStreamReference(ms.ToArray());
            }
            return view;
        }

        private void Take(Forms.IDataObject data, string formsFormat, string format)
        {
            if (data.GetDataPresent(formsFormat) && data.GetData(formsFormat) is string { Length: > 0 } text) _formats[format] = text;
        }

        internal bool HasContent => _formats.Count > 0;

        public bool Contains(string formatId) => _formats.ContainsKey(formatId);

        public Task<string> GetTextAsync() => Get<string>(StandardDataFormats.Text);

        public Task<string> GetHtmlFormatAsync() => Get<string>(StandardDataFormats.Html);

        public Task<string> GetRtfAsync() => Get<string>(StandardDataFormats.Rtf);

        public Task<RandomAccessStreamReference> GetBitmapAsync() => Get<RandomAccessStreamReference>(StandardDataFormats.Bitmap);

        public Task<IReadOnlyList<IStorageItem>> GetStorageItemsAsync() => Get<IReadOnlyList<IStorageItem>>(StandardDataFormats.StorageItems);

        private Task<T> Get<T>(string format) =>
            _formats.TryGetValue(format, out var value)
                ? Task.FromResult((T)value)
                : Task.FromException<T>(new System.InvalidOperationException($"The clipboard item holds no {format} data."));
    }
}
