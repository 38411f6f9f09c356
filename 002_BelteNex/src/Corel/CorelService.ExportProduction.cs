using System.Security.Cryptography;
using CorelInterop = Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string ExportProduction(JobOptions o)
    {
        if (string.IsNullOrWhiteSpace(o.ExportFolder)) throw new InvalidOperationException("Selecione a pasta de exportação.");
        Directory.CreateDirectory(o.ExportFolder);
        // Separate label export returns before the selection is read, so the empty-selection check
        // below does not apply to it.
        if (o.Product == ProductType.Etiqueta && o.LabelOutput == LabelOutputMode.ArtworkAndCutSeparate)
        {
            return ExportLabelSeparately(o);
        }
        var selection = _app!.ActiveSelectionRange;
        if (Convert.ToInt32(selection.Count) == 0) throw new InvalidOperationException("Selecione a arte que deseja fechar/exportar no CorelDRAW.");
        // Invalid file-name characters in the order number become underscores.
        var order = string.Concat(o.OrderNumber.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var material = o.Product switch
        {
            ProductType.Lona => "LONA_COM_ILHOS",
            ProductType.XBanner => "X_BANNER",
            ProductType.RollUp => "ROLL_UP",
            ProductType.Adesivo => $"{NoFinishMaterialFileName(o)}_SEM_ACABAMENTO",
            ProductType.MesaCorte => "MESA_DE_CORTE",
            ProductType.Imagem => "IMAGEM_OTIMIZADA",
            _ => o.Product.ToString().ToUpperInvariant()
        };
        if (!string.IsNullOrWhiteSpace(o.FinishDisplayName))
        {
            var finishPart = SafeFilePart(o.FinishDisplayName.Trim().ToUpperInvariant()).Replace(' ', '_');
            material = o.Product == ProductType.Adesivo && !o.AdhesivePanelize
                ? $"{NoFinishMaterialFileName(o)}_{finishPart}"
                : finishPart;
        }
        // The suffix is added only for a copy within a multi-copy run; for example, copy 3 of 5
        // gives "_03de05".
        var copyPart = o.CopyTotal > 1 && o.CopyIndex > 0 ? $"_{o.CopyIndex:D2}de{o.CopyTotal:D2}" : "";
        var ext = o.OutputFormat == ProductionFormat.Pdf ? ".pdf" : o.OutputFormat == ProductionFormat.Tiff ? ".tif" : ".jpg";
        var panelized = ExportPanelizedPartsIfNeeded(selection, o, order, material, copyPart, ext);
        // Panelized output replaces the single-file export.
        if (!string.IsNullOrWhiteSpace(panelized)) return (string)panelized;
        var w = selection.SizeWidth;
        var h = selection.SizeHeight;
        // Width and height are treated as inches here. They become whole centimetres for the name;
        // for example, 10 × 2.5 in gives 25x6.
        long widthCm = (long)Math.Round((double)w * 2.54), heightCm = (long)Math.Round((double)h * 2.54);
        // Pixel size is inches times DPI; for example, 10 in at 300 DPI is 3000 px. The checked
        // cast throws if the result exceeds the int range.
        int pixelWidth = checked((int)Math.Round((double)w * o.Dpi)), pixelHeight = checked((int)Math.Round((double)h * o.Dpi));
        var productionName = string.IsNullOrWhiteSpace(order)
            ? material
            : $"PED_{order}_{o.Quantity}UN{copyPart}_{material}";
        var baseName = Path.Combine(o.ExportFolder, $"{productionName}_{widthCm}x{heightCm}_{o.Dpi}DPI{ext}");
        // Reserving a unique path keeps an existing file from being overwritten.
        var final = ReserveUniqueFilePath(baseName);
        ExportCurrentSelectionAndRecord(final, pixelWidth, pixelHeight, o);
        return final;
    }
}
