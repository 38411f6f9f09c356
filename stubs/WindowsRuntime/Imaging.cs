// Stands in for the Windows runtime's OCR: the bitmap types (Windows.Graphics.Imaging). Decoding
// checks the stream holds an image System.Drawing can read; the bitmap keeps the file it came
// from, which is what the OCR stand-in hands to tesseract.
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba8 = 30, Bgra8 = 87 }

    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

    public sealed class BitmapDecoder
    {
        readonly string _path;

        BitmapDecoder(string path) => _path = path;

        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            var file = (FileRandomAccessStream)stream;
            using (Image.FromStream(file.Stream, false, true)) { }
            return Task.FromResult(new BitmapDecoder(file.Path));
        }

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha)
            => Task.FromResult(new SoftwareBitmap(_path));
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(string sourcePath) => SourcePath = sourcePath;

        internal string SourcePath { get; }

        public void Dispose() { }
    }
}
