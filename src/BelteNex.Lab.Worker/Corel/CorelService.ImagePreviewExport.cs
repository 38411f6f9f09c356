/*
 * Renders a selected shape range to a transparent PNG sized from its dimensions and the job DPI,
 * then writes an upscaled, optimized copy and returns both temp paths with the selection's
 * original position and size.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private ImageOptimizationPreview CreateImageOptimizationPreview(
        dynamic selection,
        JobOptions options)
    {
        var selectionWidth = Math.Max(0.01, Convert.ToDouble(selection.SizeWidth));
        var selectionHeight = Math.Max(0.01, Convert.ToDouble(selection.SizeHeight));
        var selectionLeft = Convert.ToDouble(selection.LeftX);
        var selectionBottom = Convert.ToDouble(selection.BottomY);
        // DPI is clamped to 72–180 and upscale to 1–4.
        var dpi = Math.Max(72, Math.Min(180, options.Dpi));
        var upscale = Math.Max(1, Math.Min(4, options.ImageUpscaleFactor));
        var previewDpi = dpi;
        var maxWidth = Math.Max(
            16,
            (int)Math.Round(selectionWidth * previewDpi));
        var maxHeight = Math.Max(
            16,
            (int)Math.Round(selectionHeight * previewDpi));
        // The pixel budget shrinks with upscale so the longest side after upscaling stays near
        // 9000; e.g. size 60×30 at 150 dpi gives 9000×4500, and upscale 2 scales this by 0.5 to
        // 4500×2250.
        var exportBudget = 9000d / upscale;
        var memoryScale = Math.Min(1, exportBudget / Math.Max(maxWidth, maxHeight));

        if (memoryScale < 1)
        {
            maxWidth = Math.Max(16, (int)Math.Round(maxWidth * memoryScale));
            maxHeight = Math.Max(16, (int)Math.Round(maxHeight * memoryScale));
        }

        var sourcePath = Path.Combine(Path.GetTempPath(), $"BelteNex-image-source-{Guid.NewGuid():N}.png");
        var optimizedPath = Path.Combine(Path.GetTempPath(), $"BelteNex-image-optimized-{Guid.NewGuid():N}.png");

        // Makes these shapes the current selection before exporting from the active document.
        selection.CreateSelection();
        var pngFilter = CorelInterop.ExportTransparentPng(_app, _app.ActiveDocument, sourcePath, maxWidth, maxHeight, previewDpi);
        // The export is finished before the source file is read for optimization.
        pngFilter.Finish();
        OptimizeBitmapFile(sourcePath, optimizedPath, upscale, options.ImageSmoothPixels, options.ImageSharpen);

        return new ImageOptimizationPreview(sourcePath, optimizedPath, selectionLeft, selectionBottom, selectionWidth, selectionHeight);
    }
}
