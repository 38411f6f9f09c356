/*
 * Splits the active Corel page's shapes into artwork and any shape named FACA_CORTE
 * (case-insensitive), then exports each group to its own file, as PDF or as a raster image, and
 * returns the written paths joined by newlines.
 */
using System.Runtime.InteropServices;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string ExportLabelSeparately(JobOptions options)
    {
        dynamic shapes = _app!.ActivePage.Shapes.All;
        dynamic art = _app.CreateShapeRange(); dynamic cut = _app.CreateShapeRange();
        for (int i = 1; i <= Convert.ToInt32(shapes.Count); i++) { dynamic shape = shapes.Item(i); if (string.Equals(Convert.ToString(shape.Name), "FACA_CORTE", StringComparison.OrdinalIgnoreCase)) cut.Add(shape); else art.Add(shape); }
        // Only a missing cut line aborts the export; an empty art range is still exported.
        if (Convert.ToInt32(cut.Count) == 0) throw new InvalidOperationException("A linha de corte não foi criada.");
        var extension = options.OutputFormat == ProductionFormat.Pdf ? ".pdf" : ".jpg";
        // Characters invalid in file names become '_', and a blank order number leaves just
        // "ETIQUETA".
        var sanitized = new string(options.OrderNumber.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()); var baseName = string.IsNullOrWhiteSpace(sanitized) ? "ETIQUETA" : $"PED_{sanitized}_ETIQUETA";
        var exports = new List<string>();
        foreach (var (source, other, suffix) in new[] { (art, cut, "ARTE"), (cut, art, "FACA") })
        {
            // The selection is cleared first so only this group is exported; pixel size is the
            // shape size times Dpi, rounded, with a minimum of 1, e.g. 2.5 × 300 = 750.
            _app!.ActiveDocument.ClearSelection(); source.CreateSelection(); int w = Math.Max(1, checked((int)Math.Round(Convert.ToDouble(source.SizeWidth) * options.Dpi))); int h = Math.Max(1, checked((int)Math.Round(Convert.ToDouble(source.SizeHeight) * options.Dpi))); var path = ReserveUniqueFilePath(Path.Combine(options.ExportFolder, $"{baseName}_{suffix}_{options.Dpi}DPI{extension}"));
            if (options.OutputFormat == ProductionFormat.Pdf) ExportIsolatedPageAsPdf(suffix == "FACA", path); else ExportCurrentSelectionAndRecord(path, w, h, options); exports.Add(path);
        }
        return string.Join(Environment.NewLine, exports);
    }
}
