/*
 * Builds a cut-table layout from the current selection and then exports it. It checks the options
 * and creates the output folders, then applies finish and grouping and arranges the art. Next it
 * adds marks and lines and selects the arranged shapes together with the marks. An optional
 * preview callback can cancel the run; otherwise the print image and/or DXF files are written and
 * their paths returned.
 */
using System.Diagnostics.CodeAnalysis;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string PrepareAndExportCutTable(dynamic selection, JobOptions options, Func<ProductionPreview, bool>? approvePreview, out bool approved)
    {
        // Starts as true, so a run without a preview callback counts as approved.
        approved = true;
        if (options.ExportJpeg && options.CutTableGeneratePrint && string.IsNullOrWhiteSpace(options.ExportFolder)) throw new InvalidOperationException("Selecione a pasta da impressao.");
        if (options.ExportJpeg && options.CutTableGenerateDxf && string.IsNullOrWhiteSpace(options.CutDxfFolder)) throw new InvalidOperationException("Selecione a pasta do DXF.");
        // The material width is checked even when export is off.
        if (options.MaterialWidthCentimeters <= 0) throw new InvalidOperationException("Informe a largura do material.");
        if (options.ExportJpeg && options.CutTableGeneratePrint) Directory.CreateDirectory(options.ExportFolder);
        if (options.ExportJpeg && options.CutTableGenerateDxf) Directory.CreateDirectory(options.CutDxfFolder);

        selection = ApplyCutTableFinishAndGroup(selection, options);
        var selectedArts = ArrangeForCutTable(selection, options, out List<object> arrangedShapes);
        if (selectedArts.Count == 0) throw new InvalidOperationException("Selecione uma ou mais artes para montar a mesa de corte.");

        var marks = CreateCutTableMarksForLayout(selectedArts, options);
        DeleteAllCutTableHelpers();

        dynamic finalSelection = _app.CreateShapeRange();
        foreach (var shape in arrangedShapes) finalSelection.Add(shape);
        AddCutTableMarks(marks, finalSelection);
        AddCutTableLines(selectedArts, null);
        _app.ActiveDocument.ClearSelection();
        finalSelection.CreateSelection();
        if (approvePreview != null)
        {
            var preview = CreateProductionPreview(options);
            try
            {
                if (!approvePreview(preview)) { approved = false; return null; }
            }
            finally
            {
                // The temporary preview image is deleted even if the callback throws; delete
                // errors are ignored.
                try { File.Delete(preview.ImagePath); } catch { }
            }
        }

        // Returns null when export is off, even after the preview was approved.
        if (!options.ExportJpeg) return null;

        var safeOrder = SafeFilePart(options.OrderNumber);
        var baseName = string.IsNullOrWhiteSpace(safeOrder) ? "MESA_CORTE" : "PED_" + safeOrder;
        // The size is scaled by 2.54 for the file name; for example, a width of 10 gives 25.4,
        // which rounds to 25.
        long width = (long)Math.Round(Convert.ToDouble(finalSelection.SizeWidth) * 2.54);
        long height = (long)Math.Round(Convert.ToDouble(finalSelection.SizeHeight) * 2.54);
        var generated = new List<string>();

        if (options.CutTableGeneratePrint)
        {
            var extension = options.OutputFormat == ProductionFormat.Pdf ? ".pdf" : options.OutputFormat == ProductionFormat.Tiff ? ".tif" : ".jpg";
            var printPath = ReserveUniqueFilePath(Path.Combine(options.ExportFolder, $"{baseName}_PRINT_{width}x{height}_{options.Dpi}DPI{extension}"));
            // For example, a width of 10 at 300 DPI gives 3000 pixels. The minimum is 1, and
            // checked throws OverflowException if the value exceeds int.
            int pixelWidth = checked((int)Math.Max(1, Math.Round(Convert.ToDouble(finalSelection.SizeWidth) * options.Dpi)));
            int pixelHeight = checked((int)Math.Max(1, Math.Round(Convert.ToDouble(finalSelection.SizeHeight) * options.Dpi)));
            ExportCurrentSelection(printPath, pixelWidth, pixelHeight, options);
            generated.Add(printPath);
        }

        if (options.CutTableGenerateDxf)
        {
            var dxfPath = ReserveUniqueFilePath(Path.Combine(options.CutDxfFolder, baseName + "_CUT.dxf"));
            WriteCutTableDxf(dxfPath, selectedArts, marks);
            generated.Add(dxfPath);
        }

        // Returns one path per line, or an empty string when neither output is enabled.
        return string.Join(Environment.NewLine, generated);
    }

}
