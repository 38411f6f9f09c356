using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string ExportProduction(JobOptions o)
    {
        if (string.IsNullOrWhiteSpace(o.ExportFolder)) throw new InvalidOperationException("Selecione a pasta de exportação.");
        Directory.CreateDirectory(o.ExportFolder);
        // Separate label output returns before the selection check, so that routine handles its
        // own selection.
        if (o.Product == ProductType.Etiqueta && o.LabelOutput == LabelOutputMode.ArtworkAndCutSeparate)
            return ExportLabelSeparately(o);
        dynamic selection = _app.ActiveSelectionRange;
        if (Convert.ToInt32(selection.Count) == 0) throw new InvalidOperationException("Selecione a arte que deseja fechar/exportar no CorelDRAW.");
        // Each character that is invalid in a file name becomes '_'.
        string safeOrder = string.Concat(o.OrderNumber.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        string material = o.Product switch { ProductType.Lona => "LONA_COM_ILHOS", ProductType.Adesivo => NoFinishMaterialName(o.Material) + "_SEM_ACABAMENTO", ProductType.MesaCorte => "MESA_DE_CORTE", ProductType.Imagem => "IMAGEM_OTIMIZADA", _ => o.Product.ToString().ToUpperInvariant() };
        // The suffix appears only when there are several copies and an index is set; copy 3 of 5
        // gives "_03de05".
        string copySuffix = o.CopyTotal > 1 && o.CopyIndex > 0 ? $"_{o.CopyIndex:D2}de{o.CopyTotal:D2}" : "";
        string ext = o.OutputFormat == ProductionFormat.Pdf ? ".pdf" : o.OutputFormat == ProductionFormat.Tiff ? ".tif" : ".jpg";
        // A non-empty result means the panel routine already wrote the files, so the single-file
        // export below is skipped.
        dynamic panelized = ExportPanelizedPartsIfNeeded(selection, o, safeOrder, material, copySuffix, ext);
        if (!string.IsNullOrWhiteSpace(panelized)) return (string)panelized;
        long widthCm = (long)Math.Round((double)selection.SizeWidth * 2.54);
        long heightCm = (long)Math.Round((double)selection.SizeHeight * 2.54);
        // checked makes an oversized width times DPI throw OverflowException instead of wrapping
        // to a bad pixel count; for example, 10 × 300 gives 3000 px.
        int pixelWidth = checked((int)Math.Round((double)selection.SizeWidth * o.Dpi)), pixelHeight = checked((int)Math.Round((double)selection.SizeHeight * o.Dpi));
        // Without an order number, the file is named by material only.
        string baseName = string.IsNullOrWhiteSpace(safeOrder) ? material : $"PED_{safeOrder}_{o.Quantity}UN{copySuffix}_{material}";
        string path = ReserveUniqueFilePath(Path.Combine(o.ExportFolder, $"{baseName}_{widthCm}x{heightCm}_{o.Dpi}DPI{ext}"));
        ExportCurrentSelection(path, pixelWidth, pixelHeight, o);
        return path;
    }
}
