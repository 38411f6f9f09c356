/*
 * Exports the active selection to a temporary JPEG preview whose longer side is about 1800 pixels.
 * It returns the preview path, the selection's width and height multiplied by 2.54, and a review
 * note chosen by product type.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private ProductionPreview CreateProductionPreview(JobOptions options)
    {
        var selection = _app.ActiveSelectionRange;
        // An empty selection stops here, before any sizes are read or anything is exported.
        if (Convert.ToInt32(selection.Count) == 0) throw new InvalidOperationException("Selecione a arte que deseja conferir antes de exportar.");
        var sizeWidth = Convert.ToDouble(selection.SizeWidth);
        var sizeHeight = Convert.ToDouble(selection.SizeHeight);
        const double targetLongSide = 1800;
        // Example: a 90 by 45 selection gives scale min(20, 40) = 20, so the bitmap is 1800 by 900
        // and dpi is 20.
        var scale = Math.Min(targetLongSide / sizeWidth, targetLongSide / sizeHeight);
        var width = Math.Max(1, (int)Math.Round(sizeWidth * scale));
        var height = Math.Max(1, (int)Math.Round(sizeHeight * scale));
        // Dpi uses the same scale, rounded and held to at least 10.
        var dpi = Math.Max(10, (int)Math.Round(scale));
        // A new GUID in the name gives each preview its own temp file.
        var previewPath = Path.Combine(Path.GetTempPath(), $"BelteNex-preview-{Guid.NewGuid():N}.jpg");
        var export = CorelInterop.ExportBitmap(_app, _app.ActiveDocument, previewPath, width, height, dpi);
        export.Finish();
        return new ProductionPreview(previewPath, sizeWidth * 2.54, sizeHeight * 2.54, options.Product == ProductType.Lona ? "A área externa inclui o reforço para dobra. As marcas dos ilhoses permanecem dentro da face visível." : "Confira textos, margens e dimensões antes de aprovar a exportação.");
    }
}
