// Stands in for the Windows runtime's OCR: the file and stream types (Windows.Storage) that
// VisualOcrService opens the snapshot image through. The stream is a plain read-only file stream.
namespace Windows.Storage
{
    public enum FileAccessMode { Read, ReadWrite }

    public sealed class StorageFile
    {
        StorageFile(string path) => Path = path;

        public string Path { get; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
            => File.Exists(path) ? Task.FromResult(new StorageFile(path)) : throw new FileNotFoundException("Arquivo não encontrado.", path);

        public Task<Streams.IRandomAccessStream> OpenAsync(FileAccessMode mode)
            => Task.FromResult<Streams.IRandomAccessStream>(new Streams.FileRandomAccessStream(Path, mode));
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
    }

    internal sealed class FileRandomAccessStream(string path, FileAccessMode mode) : IRandomAccessStream
    {
        public string Path { get; } = path;
        public FileStream Stream { get; } = new(path, FileMode.Open, mode == FileAccessMode.Read ? FileAccess.Read : FileAccess.ReadWrite);

        public void Dispose() => Stream.Dispose();
    }
}
