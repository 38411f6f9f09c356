/*
 * Enlarges a bitmap file and optionally boosts its contrast, writing a PNG, and places a PNG image
 * into the active CorelDRAW layer. OptimizeBitmapFile clamps the scale factor, resamples onto a
 * 32-bit ARGB canvas, and passes the result through ApplyLightSharpen when sharpening is
 * requested. ImportOptimizedImage imports the PNG named by the preview's AfterFile. It sizes and
 * positions that image from the preview, then selects it.
 */
using System.Text.Json;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void ImportOptimizedImage(dynamic selection, ImageOptimizationPreview preview, JobOptions options)
    {
        // The shape count is taken before the import so the check below can tell whether anything
        // was added. If nothing was, an exception stops the method before any shape is renamed or
        // the original is hidden.
        dynamic before = Convert.ToInt32(_app.ActiveLayer.Shapes.Count);
        dynamic import = CorelInterop.ImportPng(_app, _app.ActiveLayer, preview.AfterFile);
        import.Finish();
        dynamic shapes = _app.ActiveLayer.Shapes;
        if (Convert.ToInt32(shapes.Count) <= before) throw new InvalidOperationException("O CorelDRAW não retornou a imagem otimizada.");

        // The import is taken to be the first shape in the active layer's collection, which the
        // count check above only shows to have grown.
        dynamic created = shapes.Item(1);
        created.Name = "FP_IMAGEM_OTIMIZADA";
        // Size in inches and the left and bottom position come from the preview, not from the
        // PNG's pixel dimensions.
        created.SetSize(preview.WidthInches, preview.HeightInches);
        created.LeftX = preview.LeftX;
        created.BottomY = preview.BottomY;
        // The original selection is hidden only when ImageReplaceOriginal is set, and only after
        // the new image is placed.
        if (options.ImageReplaceOriginal) HideRange(selection);
        created.CreateSelection();
    }

    private static void OptimizeBitmapFile(string sourceFile, string outputFile, int factor, bool smooth, bool sharpen)
    {
        using Image source = Image.FromFile(sourceFile);
        using Bitmap bitmap = new(source);
        // The factor is clamped to 1–4, so 0 or a negative value means 1 and 10 means 4.
        int scale = Math.Max(1, Math.Min(4, factor));
        if (scale == 1)
        {
            // At scale 1 without sharpening, the source file is copied unchanged rather than
            // re-encoded.
            if (!sharpen)
            {
                File.Copy(sourceFile, outputFile, true);
                return;
            }
            using Bitmap sharpened = ApplyLightSharpen(bitmap);
            sharpened.Save(outputFile, ImageFormat.Png);
            return;
        }

        // For a 300×200 source and factor 3, the canvas is 900×600.
        int width = Math.Max(bitmap.Width, bitmap.Width * scale);
        int height = Math.Max(bitmap.Height, bitmap.Height * scale);
        using Bitmap scaled = new(width, height, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(scaled))
        {
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            // Nearest-neighbor keeps hard pixel edges, turning each source pixel into a
            // scale×scale block; bicubic blends them.
            graphics.InterpolationMode = smooth ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.DrawImage(bitmap, new Rectangle(0, 0, scaled.Width, scaled.Height), 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel);
        }

        if (!sharpen)
        {
            scaled.Save(outputFile, ImageFormat.Png);
            return;
        }

        using Bitmap enhanced = ApplyLightSharpen(scaled);
        enhanced.Save(outputFile, ImageFormat.Png);
    }

    /// <summary>
    /// Returns a new bitmap that the caller must dispose; the source bitmap is not changed.
    /// </summary>
    private static Bitmap ApplyLightSharpen(Bitmap source)
    {
        Bitmap enhanced = new(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using Graphics graphics = Graphics.FromImage(enhanced);
        // A plain copy is drawn first and then overwritten by the color-adjusted draw below.
        graphics.DrawImage(source, 0, 0);
        using ImageAttributes attributes = new();
        float[][] matrix =
        {
            new[] { 1.03f, 0f, 0f, 0f, 0f },
            new[] { 0f, 1.03f, 0f, 0f, 0f },
            new[] { 0f, 0f, 1.03f, 0f, 0f },
            new[] { 0f, 0f, 0f, 1f, 0f },
            new[] { -0.015f, -0.015f, -0.015f, 0f, 1f }
        };
        attributes.SetColorMatrix(new ColorMatrix(matrix));
        // Each color channel is scaled by 1.03, then 0.015 is subtracted. For example, 0.5 becomes
        // 0.5*1.03-0.015 = 0.5, 0.9 becomes about 0.912, and 0.1 becomes about 0.088, so contrast
        // rises around mid-grey. The sharpened pixels replace the plain copy rather than blend
        // over it, so semi-transparent edges keep their alpha.
        graphics.CompositingMode = CompositingMode.SourceCopy;
        graphics.DrawImage(source, new Rectangle(0, 0, enhanced.Width, enhanced.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
        return enhanced;
    }
}
