/*
 * Exports the active page's label as two files, one with the artwork and one with the cut line.
 * Shapes named FACA_CORTE go into the cut range and every other shape into the art range. Each
 * pass then selects one range and writes it as a PDF or a JPG, and the written paths are returned
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string ExportLabelSeparately(JobOptions options)
    {
        var page = _app.ActivePage;
        var shapes = page.Shapes.All();
        var artGroup = _app.CreateShapeRange();
        var cutGroup = _app.CreateShapeRange();
        for (int i = 1; i <= Convert.ToInt32(shapes.Count); i++)
        {
            dynamic shape = shapes.Item(i);
            // The name match ignores case, and any shape without that name, including an unnamed
            // one, goes into the art range.
            if (string.Equals(Convert.ToString(shape.Name), "FACA_CORTE", StringComparison.OrdinalIgnoreCase)) cutGroup.Add(shape);
            else artGroup.Add(shape);
        }
        // The cut pass needs at least one shape, so a page with no cut line is rejected before any
        // file is written.
        if (Convert.ToInt32(cutGroup.Count) == 0) throw new InvalidOperationException("A linha de corte não foi criada.");

        string extension = options.OutputFormat == ProductionFormat.Pdf ? ".pdf" : ".jpg";
        // Each character that is invalid in a file name becomes '_', so an order number of "12/3"
        // becomes "12_3".
        string orderNumber = new string(options.OrderNumber.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        string baseName = string.IsNullOrWhiteSpace(orderNumber) ? "ETIQUETA" : $"PED_{orderNumber}_ETIQUETA";
        var paths = new List<string>();
        foreach (var pass in new[] { new { Visible = artGroup, Hidden = cutGroup, Suffix = "ARTE" }, new { Visible = cutGroup, Hidden = artGroup, Suffix = "FACA" } })
        {
            // The selection is cleared first so that only the current pass's range stays selected
            // for the export.
            _app.ActiveDocument.ClearSelection();
            pass.Visible.CreateSelection();
            // Pixel size is the range's size times the DPI, rounded and kept at least 1, so a
            // width of 2.5 at 300 DPI gives 750.
            int width = Math.Max(1, Convert.ToInt32(Math.Round(Convert.ToDouble(pass.Visible.SizeWidth) * options.Dpi)));
            int height = Math.Max(1, Convert.ToInt32(Math.Round(Convert.ToDouble(pass.Visible.SizeHeight) * options.Dpi)));

			// The path looks like PED_123_ETIQUETA_ARTE_300DPI.jpg before it goes through
			// ReserveUniqueFilePath.
			string path = ReserveUniqueFilePath(System.IO.Path.Combine(options.ExportFolder, $"{baseName}_{pass.Suffix}_{options.Dpi}DPI{extension}"));
			if (options.OutputFormat == ProductionFormat.Pdf)
				ExportIsolatedPageAsPdf(pass.Suffix == "FACA", path);
			else
				ExportCurrentSelection(path, width, height, options);

			paths.Add(path);
        }
        // One path per line, with the art file first and the cut file second.
        return string.Join(Environment.NewLine, paths);
    }
}
