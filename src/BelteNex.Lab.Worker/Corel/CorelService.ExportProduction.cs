/*
 * Builds a production file name from the job options and the current CorelDRAW selection, then
 * exports it into the export folder. Labels with separate artwork and cut output, and panelized
 * parts, take their own export paths and return early. Otherwise the selection's size sets the
 * centimetre figures in the name and the pixel size of the export.
 */
using System.Security.Cryptography;
using CorelInterop = Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string ExportProduction(JobOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ExportFolder)) throw new InvalidOperationException("Selecione a pasta de exportação.");
        Directory.CreateDirectory(options.ExportFolder);
        // This branch returns before the selection is checked, so it does not need a selection.
        if (options.Product == ProductType.Etiqueta && options.LabelOutput == LabelOutputMode.ArtworkAndCutSeparate)
        {
            return ExportLabelSeparately(options);
        }
        var selection = _app!.ActiveSelectionRange;
        if (Convert.ToInt32(selection.Count) == 0) throw new InvalidOperationException("Selecione a arte que deseja fechar/exportar no CorelDRAW.");
        // Each invalid file-name character becomes '_'; a blank order later leaves the name as
        // just the material.
        var order = string.Concat(options.OrderNumber.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var material = options.Product switch
        {
            ProductType.Lona => "LONA_COM_ILHOS",
            ProductType.XBanner => "X_BANNER",
            ProductType.RollUp => "ROLL_UP",
            ProductType.Adesivo => $"{NoFinishMaterialFileName(options)}_SEM_ACABAMENTO",
            ProductType.MesaCorte => "MESA_DE_CORTE",
            ProductType.Imagem => "IMAGEM_OTIMIZADA",
            _ => options.Product.ToString().ToUpperInvariant()
        };
        if (!string.IsNullOrWhiteSpace(options.FinishDisplayName))
        {
            var finishPart = SafeFilePart(options.FinishDisplayName.Trim().ToUpperInvariant()).Replace(' ', '_');
            // A finish name replaces the material, except that non-panelized adhesive keeps its
            // material prefix.
            material = options.Product == ProductType.Adesivo && !options.AdhesivePanelize
                ? $"{NoFinishMaterialFileName(options)}_{finishPart}"
                : finishPart;
        }
        // With index 2 of 5 this gives "_02de05"; single copies or index 0 add nothing.
        var copyPart = options.CopyTotal > 1 && options.CopyIndex > 0 ? $"_{options.CopyIndex:D2}de{options.CopyTotal:D2}" : "";
        var ext = options.OutputFormat == ProductionFormat.Pdf ? ".pdf" : options.OutputFormat == ProductionFormat.Tiff ? ".tif" : ".jpg";
        // A non-blank result is the path returned, and the single export below is skipped.
        var panelized = ExportPanelizedPartsIfNeeded(selection, options, order, material, copyPart, ext);
        if (!string.IsNullOrWhiteSpace(panelized)) return (string)panelized;
        var w = selection.SizeWidth;
        var h = selection.SizeHeight;
        // The size is read as inches: 10 by 20 gives 25x51 cm, and 1500x3000 pixels at 150 DPI.
        long widthCm = (long)Math.Round((double)w * 2.54), heightCm = (long)Math.Round((double)h * 2.54);
        // checked makes a pixel count beyond int range throw instead of wrapping.
        int pixelWidth = checked((int)Math.Round((double)w * options.Dpi)), pixelHeight = checked((int)Math.Round((double)h * options.Dpi));
        var productionName = string.IsNullOrWhiteSpace(order)
            ? material
            : $"PED_{order}_{options.Quantity}UN{copyPart}_{material}";
        var baseName = Path.Combine(options.ExportFolder, $"{productionName}_{widthCm}x{heightCm}_{options.Dpi}DPI{ext}");
        var final = ReserveUniqueFilePath(baseName);
        ExportCurrentSelectionAndRecord(final, pixelWidth, pixelHeight, options);
        return final;
    }
}
