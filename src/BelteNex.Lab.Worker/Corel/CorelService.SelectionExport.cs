/*
 * Exports the active CorelDRAW selection either as a native PDF or through a bitmap export, then
 * reselects the original shapes by id and raises ExportCompleted with the selection size in
 * centimetres. Size and ids are read before exporting.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
        private void ExportCurrentSelectionAndRecord(string file, int widthPx, int heightPx, JobOptions options)
    {
        // The 2.54 factor treats the selection size as inches: 4 becomes 10.16 cm.
        double wCm = Convert.ToDouble(_app.ActiveSelectionRange.SizeWidth) * 2.54;
        double hCm = Convert.ToDouble(_app.ActiveSelectionRange.SizeHeight) * 2.54;
        var ids = ShapeIds(_app.ActiveSelectionRange);
        try
        {
            ExportCurrentSelection(file, widthPx, heightPx, options);
        }
        finally
        {
            RestoreSelectionByIds(ids);
        }
        // Reached only when the export did not throw.
        ExportCompleted?.Invoke(file, wCm, hCm, options);
    }

    private void ExportCurrentSelection(string file, int widthPx, int heightPx, JobOptions options)
    {
        if (options.OutputFormat == ProductionFormat.Pdf)
        {
            try { ExportSelectionAsNativePdf(file); }
            catch (Exception ex)
            {
                // Removes any partial PDF before rethrowing, with no raster fallback.
                TryDeleteFile(file);
                throw new InvalidOperationException("Não foi possível exportar o PDF vetorial pelo CorelDRAW. O arquivo não foi convertido para JPG dentro do PDF para preservar a qualidade original. Tente salvar/exportar novamente no CorelDRAW ou use JPG/TIF quando desejar uma saída rasterizada.", ex);
            }
            return;
        }
        dynamic doc = _app.ActiveDocument;
        // Non-PDF formats go through the bitmap path at the requested pixel size and DPI.
        var export = CorelInterop.ExportBitmap(_app, doc, file, widthPx, heightPx, options.Dpi, options.ConvertOutputToCmyk, options.OutputFormat);
        export.Finish();
    }
}
