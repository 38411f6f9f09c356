/*
 * Builds a cut-table layout from the current Corel selection, optionally asks the caller to
 * approve a preview, and then writes a print file, a DXF file or both. Options are checked before
 * any shape is touched. The arranged items then drive the registration marks, the cut lines and
 * the DXF output. A new selection of the arranged shapes plus marks is what gets sized and
 * exported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Returns the written paths joined by newlines, or null when the preview is rejected or
    /// ExportJpeg is off.
    /// </summary>
    private string? PrepareAndExportCutTable(dynamic selection, JobOptions options, Func<ProductionPreview, bool>? approvePreview, out bool approved)
    {
        approved = true;
        if (options.ExportJpeg && options.CutTableGeneratePrint && string.IsNullOrWhiteSpace(options.ExportFolder)) throw new InvalidOperationException("Selecione a pasta da impressão.");
        if (options.ExportJpeg && options.CutTableGenerateDxf && string.IsNullOrWhiteSpace(options.CutDxfFolder)) throw new InvalidOperationException("Selecione a pasta do DXF.");
        if (options.MaterialWidthCentimeters <= 0) throw new InvalidOperationException("Informe a largura do material.");
        if (options.ExportJpeg && options.CutTableGeneratePrint) { Directory.CreateDirectory(options.ExportFolder); }
        if (options.ExportJpeg && options.CutTableGenerateDxf) { Directory.CreateDirectory(options.CutDxfFolder); }
        selection = ApplyCutTableFinishAndGroup(selection, options);
        // The returned items feed marks, lines and DXF, while the out shapes list forms the final
        // selection.
        var items = ArrangeForCutTable(selection, options, out List<object> shapes);
        if (items.Count == 0) throw new InvalidOperationException("Selecione uma ou mais artes para montar a mesa de corte.");
        var marks = CreateCutTableMarksForLayout(items, options);
        DeleteAllCutTableHelpers();
        // The rebuilt range holds both the arranged shapes and the marks, so the export bounds
        // include the marks.
        dynamic finalSelection = _app.CreateShapeRange();
        foreach (var item in shapes) finalSelection.Add(item);
        AddCutTableMarks(marks, finalSelection);
        AddCutTableLines(items, null);
        _app.ActiveDocument.ClearSelection();
        finalSelection.CreateSelection();
        if (approvePreview != null)
        {
            var preview = CreateProductionPreview(options);
            // The preview image is deleted even when the callback throws, and any delete failure
            // is ignored.
            try { if (!approvePreview(preview)) { approved = false; return null; } }
            finally { try { File.Delete(preview.ImagePath); } catch { } }
        }
        // Without ExportJpeg the layout stays in the document and nothing is written.
        if (!options.ExportJpeg) return null;
        var orderPart = SafeFilePart(options.OrderNumber);
        var baseName = string.IsNullOrWhiteSpace(orderPart) ? "MESA_CORTE" : "PED_" + orderPart;
        // The size is rounded for the name only, for example 10.3 × 2.54 = 26.162 → 26.
        var width = (long)Math.Round(Convert.ToDouble(finalSelection.SizeWidth) * 2.54);
        var height = (long)Math.Round(Convert.ToDouble(finalSelection.SizeHeight) * 2.54);
        var files = new List<string>();
        if (options.CutTableGeneratePrint)
        {
            var printExtension = options.OutputFormat == ProductionFormat.Pdf ? ".pdf" : options.OutputFormat == ProductionFormat.Tiff ? ".tif" : ".jpg";
            var filePath = ReserveUniqueFilePath(Path.Combine(options.ExportFolder, $"{baseName}_PRINT_{width}x{height}_{options.Dpi}DPI{printExtension}"));
            // The size is multiplied by Dpi, for example 10 × 150 = 1500, with at least 1 pixel.
            // The checked cast throws if the result exceeds the int range.
            int pixelWidth = checked((int)Math.Max(1, Math.Round(Convert.ToDouble(finalSelection.SizeWidth) * options.Dpi)));
            int pixelHeight = checked((int)Math.Max(1, Math.Round(Convert.ToDouble(finalSelection.SizeHeight) * options.Dpi)));
            ExportCurrentSelection(filePath, pixelWidth, pixelHeight, options);
            files.Add(filePath);
        }
        if (options.CutTableGenerateDxf)
        {
            var dxfPath = ReserveUniqueFilePath(Path.Combine(options.CutDxfFolder, baseName + "_CUT.dxf"));
            // Marks reach the DXF only when CutTableIncludeMarksInDxf is set.
            WriteCutTableDxf(dxfPath, items, options.CutTableIncludeMarksInDxf ? marks : new List<CutTableMark>());
            files.Add(dxfPath);
        }
        // If neither output is enabled, this returns an empty string.
        return string.Join(Environment.NewLine, files);
    }
}
