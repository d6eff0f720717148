// Stand-in for the Windows storage and stream types that the clipboard-history API hands out.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Path { get; }
    }

    public sealed class StorageFile : IStorageItem
    {
        public StorageFile(string path) => Path = path;

        public string Path { get; }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class RandomAccessStreamReference
    {
        private readonly byte[] _bytes;

        internal RandomAccessStreamReference(byte[] bytes) => _bytes = bytes;

        public Task<RandomAccessStream> OpenReadAsync() => Task.FromResult(new RandomAccessStream(new MemoryStream(_bytes, writable: false)));
    }

    public sealed class RandomAccessStream : IDisposable
    {
        internal RandomAccessStream(Stream stream) => Stream = stream;

        internal Stream Stream { get; }

        public void Dispose() => Stream.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this global::Windows.Storage.Streams.RandomAccessStream stream) => stream.Stream;
    }
}
