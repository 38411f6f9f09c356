/*
 * Exports the active Corel document as a bitmap and wraps it in a hand-written single-page PDF,
 * with small helpers for shape conversion, visibility checks and page sizing.
 * ExportRasterPdfFallback renders a JPEG to a temp file, passes it to CreatePdfFromJpeg, then
 * deletes it even on failure. The COM calls go through dynamic and swallow exceptions, so a member
 * that is missing or throws is simply skipped.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Direct conversion returns at once on success; otherwise child shapes and then PowerClip
    /// contents are tried, each independently.
    /// </summary>
    void TryConvertShapeToCurves(dynamic shape, bool visibleOnly)
    {
        try { shape.ConvertToCurves(); return; } catch { ; }
        try { dynamic children = shape.Shapes; ConvertShapesToCurves(children, visibleOnly); } catch { ; }
        try { dynamic contents = shape.PowerClip.Shapes; ConvertShapesToCurves(contents, visibleOnly); } catch { ; }
    }

    static bool IsShapeVisible(dynamic shape)
    {
        // A failed read skips that check, so shapes default to visible.
        try { if (!Convert.ToBoolean(shape.Visible)) return false; } catch { ; }
        try { if (!Convert.ToBoolean(shape.Layer.Visible)) return false; } catch { ; }
        return true;
    }

    static void TrySetPageSize(dynamic page, double widthInches, double heightInches)
    {
        try { page.SetSize(widthInches, heightInches); return; } catch { ; }

        // Fall back to setting width and height separately.
        try { page.SizeWidth = widthInches; } catch { ; }
        try { page.SizeHeight = heightInches; } catch { ; }
    }

    private void ExportRasterPdfFallback(string file, int widthPx, int heightPx, JobOptions options)
    {
        // The "N" Guid format gives a unique hex name, so parallel jobs don't share a temp file.
        var tempJpg = Path.Combine(Path.GetTempPath(), $"beltenex-pdf-{Guid.NewGuid():N}.jpg");
        try
        {
            var doc = _app.ActiveDocument;
            var export = CorelInterop.ExportBitmap(_app, doc, tempJpg, widthPx, heightPx, options.Dpi, false, ProductionFormat.Jpeg);
            export.Finish();
            // Pixels become points at 72 per inch, e.g. 2480 px at 300 dpi gives 595.2 points;
            // Math.Max stops a zero Dpi from dividing by zero.
            CreatePdfFromJpeg(tempJpg, file, widthPx * 72d / Math.Max(1, options.Dpi), heightPx * 72d / Math.Max(1, options.Dpi));
        }
        finally
        {
            TryDeleteFile(tempJpg);
        }
    }

    static void CreatePdfFromJpeg(string jpegFile, string pdfFile, double pageWidthPoints, double pageHeightPoints)
    {
        var jpegBytes = File.ReadAllBytes(jpegFile);
        using var image = System.Drawing.Image.FromFile(jpegFile);
        var imageWidth = image.Width;
        var imageHeight = image.Height;

        using var stream = new FileStream(pdfFile, FileMode.Create, FileAccess.Write, FileShare.None);
        // Slot 0 pads the list so objectOffsets[n] is object n's byte offset.
        var objectOffsets = new List<long> { 0 };
        Write("%PDF-1.4\n%âãÏÓ\n");
        ObjectStart(1);
        Write("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        ObjectStart(2);
        Write("<< /Type /Pages /Count 1 /Kids [3 0 R] >>\nendobj\n");
        ObjectStart(3);
        Write(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pageWidthPoints:0.###} {pageHeightPoints:0.###}] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R >>\nendobj\n"));
        ObjectStart(4);
        // DCTDecode embeds the JPEG bytes unchanged, so /Length must equal the file size.
        Write(FormattableString.Invariant($"<< /Type /XObject /Subtype /Image /Width {imageWidth} /Height {imageHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpegBytes.Length} >>\nstream\n"));
        stream.Write(jpegBytes, 0, jpegBytes.Length);
        Write("\nendstream\nendobj\n");

        // The cm matrix stretches the unit image square to the full MediaBox.
        var content = FormattableString.Invariant($"q\n{pageWidthPoints:0.###} 0 0 {pageHeightPoints:0.###} 0 0 cm\n/Im0 Do\nQ\n");
        var contentBytes = Encoding.ASCII.GetBytes(content);
        ObjectStart(5);
        Write($"<< /Length {contentBytes.Length} >>\nstream\n");
        stream.Write(contentBytes, 0, contentBytes.Length);
        Write("endstream\nendobj\n");

        // startxref must give this exact byte offset.
        var xrefOffset = stream.Position;
        // Entry 0 is the required free head; every entry is 20 bytes, hence ten-digit zero-padded
        // offsets.
        Write("xref\n0 6\n0000000000 65535 f \n");
        for (var objectNumber = 1; objectNumber <= 5; objectNumber++)
            Write($"{objectOffsets[objectNumber]:0000000000} 00000 n \n");

        Write($"trailer\n<< /Size 6 /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");

        void ObjectStart(int objectNumber)
        {
            // Recorded before the "obj" line so the offset points at the object header.
            objectOffsets.Add(stream.Position);
            Write($"{objectNumber} 0 obj\n");
        }

        void Write(string text)
        {
            // Latin-1 keeps the header's binary marker bytes; everything else is ASCII.
            var bytes = Encoding.GetEncoding(28591).GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    static void TryDeleteFile(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); } catch { }
    }

    /// <summary>
    /// Each invalid file-name character becomes '_'.
    /// </summary>
    static string SafeFilePart(string value) => string.Concat(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
