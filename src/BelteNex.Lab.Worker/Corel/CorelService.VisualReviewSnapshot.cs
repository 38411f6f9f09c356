/*
 * Exports the current working range as a temporary JPEG whose longer side is about 3500 pixels,
 * and returns the file path.
 */
using System.Runtime.InteropServices;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string CreateVisualReviewSnapshot()
    {
        dynamic totalRange = GetWorkingRange();
        totalRange.CreateSelection();

        // The 0.01 floor keeps an empty range from dividing by zero.
        var width = Math.Max(0.01, Convert.ToDouble(totalRange.SizeWidth));
        var height = Math.Max(0.01, Convert.ToDouble(totalRange.SizeHeight));
        var maxSize = 3500.0;
        // For a 10 by 5 range, the scale is 350, giving 3500 by 1750 pixels at 350 dpi.
        var scale = Math.Min(maxSize / width, maxSize / height);
        var pixelWidth = Math.Max(1, (int)Math.Round(width * scale));
        var pixelHeight = Math.Max(1, (int)Math.Round(height * scale));
        var dpi = Math.Max(10, (int)Math.Round(scale));

        var path = Path.Combine(Path.GetTempPath(), $"BelteNex-ocr-{Guid.NewGuid():N}.jpg");
        dynamic bitmap = CorelInterop.ExportBitmap(_app, _app.ActiveDocument, path, pixelWidth, pixelHeight, dpi);
        bitmap.Finish();
        return path;
    }
}
