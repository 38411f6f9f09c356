/*
 * Reads text from an image file with the Windows OCR engine, preferring Brazilian Portuguese and
 * falling back to the user's profile languages. The image is decoded into a BGRA8 premultiplied
 * bitmap and recognized. Its trimmed, non-blank lines are returned with the recognizer's language
 * name. Any exception is logged and turned into an unavailable result carrying a message instead
 * of being thrown.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Globalization;

namespace BelteNex.Review;

internal sealed class VisualOcrService
{
    public async Task<VisualOcrResult> RecognizeAsync(string imagePath)
    {
        try
        {
            var engine = OcrEngine.TryCreateFromLanguage(new Language("pt-BR")) ?? OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null)
                return VisualOcrResult.Unavailable("O reconhecimento de texto do Windows não está disponível neste computador.");

            // The path is made absolute first, so a relative path resolves against the current
            // directory.
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(imagePath));
            using var stream = await file.OpenAsync(FileAccessMode.Read);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var result = await engine.RecognizeAsync(bitmap);
            // Cast narrows the nullable strings left after the blank-line filter.
            var lines = result.Lines.Select(line => line.Text?.Trim()).Where(line => !string.IsNullOrWhiteSpace(line)).Cast<string>().ToArray();
            return new VisualOcrResult(true, lines, null, engine.RecognizerLanguage.DisplayName);
        }
        catch (Exception exception)
        {
            ErrorLog.Write(exception);
            return VisualOcrResult.Unavailable("Não foi possível reconhecer os textos da imagem ou das curvas.");
        }
    }
}

internal sealed record VisualOcrResult(bool Available, IReadOnlyList<string> Lines, string? Message, string? Language)
{
    /// <summary>
    /// Unavailable results carry an empty line list rather than null, so callers can enumerate
    /// Lines without a null check.
    /// </summary>
    public static VisualOcrResult Unavailable(string message) => new(false, Array.Empty<string>(), message, null);
}
