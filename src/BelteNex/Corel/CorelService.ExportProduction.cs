/*
 * Exports the active CorelDRAW selection as one production file named after the order, product,
 * size and DPI. Labels set to separate artwork and cut take their own export path first. A
 * non-empty selection is required. A panelized export may return a path and finish the job;
 * otherwise the whole selection is sized, named and exported.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string ExportProduction(JobOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ExportFolder)) throw new InvalidOperationException("Selecione a pasta de exportação.");
        Directory.CreateDirectory(options.ExportFolder);
        if (options.Product == ProductType.Etiqueta && options.LabelOutput == LabelOutputMode.ArtworkAndCutSeparate)
            return ExportLabelSeparately(options);
        dynamic selection = _app.ActiveSelectionRange;
        if (Convert.ToInt32(selection.Count) == 0) throw new InvalidOperationException("Selecione a arte que deseja fechar/exportar no CorelDRAW.");
        // Each character invalid in file names becomes '_', so "12/3" gives "12_3".
        string safeOrder = string.Concat(options.OrderNumber.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        string material = options.Product switch { ProductType.Lona => "LONA_COM_ILHOS", ProductType.Adesivo => NoFinishMaterialName(options.Material) + "_SEM_ACABAMENTO", ProductType.MesaCorte => "MESA_DE_CORTE", ProductType.Imagem => "IMAGEM_OTIMIZADA", _ => options.Product.ToString().ToUpperInvariant() };
        // With CopyIndex 2 of CopyTotal 5 this gives "_02de05"; single copies or index 0 add
        // nothing.
        string copySuffix = options.CopyTotal > 1 && options.CopyIndex > 0 ? $"_{options.CopyIndex:D2}de{options.CopyTotal:D2}" : "";
        string ext = options.OutputFormat == ProductionFormat.Pdf ? ".pdf" : options.OutputFormat == ProductionFormat.Tiff ? ".tif" : ".jpg";
        dynamic panelized = ExportPanelizedPartsIfNeeded(selection, options, safeOrder, material, copySuffix, ext);
        if (!string.IsNullOrWhiteSpace(panelized)) return (string)panelized;
        // Treats the selection size as inches, so 10 becomes 25.4, rounded to 25 cm.
        long widthCm = (long)Math.Round((double)selection.SizeWidth * 2.54);
        long heightCm = (long)Math.Round((double)selection.SizeHeight * 2.54);
        // At 150 DPI, 10 gives 1500 pixels; checked throws OverflowException past int range.
        int pixelWidth = checked((int)Math.Round((double)selection.SizeWidth * options.Dpi)), pixelHeight = checked((int)Math.Round((double)selection.SizeHeight * options.Dpi));
        // Without an order number, the file is named by material only.
        string baseName = string.IsNullOrWhiteSpace(safeOrder) ? material : $"PED_{safeOrder}_{options.Quantity}UN{copySuffix}_{material}";
        // For example "PED_12_3_4UN_LONA_COM_ILHOS_300x100_150DPI.pdf".
        string path = ReserveUniqueFilePath(Path.Combine(options.ExportFolder, $"{baseName}_{widthCm}x{heightCm}_{options.Dpi}DPI{ext}"));
        ExportCurrentSelection(path, pixelWidth, pixelHeight, options);
        return path;
    }
}
