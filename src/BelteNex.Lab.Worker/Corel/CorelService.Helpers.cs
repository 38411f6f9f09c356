using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BelteNex.Corel;

/// <summary>
/// Small helpers that the other CorelService parts call.
/// </summary>
internal sealed partial class CorelService
{
    public async Task<string> PrepareFabricCompensationAsync(JobOptions options, CancellationToken cancellationToken = default) =>
        await RunOffUiThread(() => PrepareFabricCompensation(options), cancellationToken);

    private static Task<T> RunOffUiThread<T>(Func<T> work, CancellationToken cancellationToken) => Task.Run(work, cancellationToken);

    /// <summary>
    /// Builds the improved image and puts it in place of the selection, as the preview path does in
    /// two steps.
    /// </summary>
    private void OptimizeSelectedImage(dynamic selection, JobOptions options)
    {
        using ImageOptimizationPreview preview = CreateImageOptimizationPreview(selection, options);
        ImportOptimizedImage(selection, preview, options);
    }

    /// <summary>
    /// A short vertical wood mark at x, going up from y when fromBottom is set and down otherwise.
    /// </summary>
    private void AddVerticalMarkFromTemplate(double x, double y, bool fromBottom)
    {
        const double length = 1 / 2.54;
        TryMarkVisualFinish(() => Line(x, y, x, fromBottom ? y + length : y - length));
    }

    private void AddSignatureStroke(dynamic range, double stroke, double x1, double y1, double x2, double y2, double? width)
    {
        dynamic line = _app.ActiveLayer.CreateLineSegment(x1, y1, x2, y2);
        line.Outline.Width = width ?? stroke;
        line.Outline.Color.CMYKAssign(0, 0, 0, 100);
        range.Add(line);
    }

    /// <summary>
    /// Runs the outline conversion of each shape in a collection (1-based), children included.
    /// </summary>
    private void ConvertOutlinesToObjects(dynamic shapes, bool visibleOnly)
    {
        var items = new List<object>();
        for (int i = 1; i <= Convert.ToInt32(shapes.Count); i++) items.Add(shapes.Item(i));
        foreach (var shape in items)
        {
            if (!visibleOnly || IsShapeVisible(shape)) TryConvertOutlineToObject(shape, visibleOnly);
        }
    }

    private void ConvertDocumentObjectsToCurves(dynamic document)
    {
        for (int i = 1; i <= Convert.ToInt32(document.Pages.Count); i++)
        {
            dynamic page = document.Pages.Item(i);
            ConvertOutlinesToObjects(page.Shapes, visibleOnly: true);
            ConvertShapesToCurves(page.Shapes, visibleOnly: true);
        }
    }

    /// <summary>
    /// Rewrites the PNG in place as a silhouette: every pixel with any opacity becomes opaque
    /// black, the rest fully transparent.
    /// </summary>
    private static void BuildSolidAlphaMask(string path)
    {
        Bitmap mask;
        using (var source = new Bitmap(path))
        {
            mask = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(mask);
            graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        }
        using (mask)
        {
            var data = mask.LockBits(new System.Drawing.Rectangle(0, 0, mask.Width, mask.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var pixels = new int[data.Stride / 4 * data.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            for (var i = 0; i < pixels.Length; i++) pixels[i] = (pixels[i] >>> 24) > 0 ? unchecked((int)0xFF000000) : 0;
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            mask.UnlockBits(data);
            mask.Save(path, ImageFormat.Png);
        }
    }
}
