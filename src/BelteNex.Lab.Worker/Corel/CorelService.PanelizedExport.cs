/*
 * For Lona or Adesivo jobs, splits the given range into marked parts and exports each part to its
 * own file, returning the paths joined by newlines. If the product is anything else, or one or no
 * parts are found, it returns null. Each part is selected in the active document before export,
 * because its size is read from that selection.
 */
using System.Text.Json;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string ExportPanelizedPartsIfNeeded(
        object range,
        JobOptions options,
        string safeOrder,
        string finishName,
        string copySuffix,
        string extension)
    {
        if (options.Product is ProductType.Lona or ProductType.Adesivo)
        {
            var partMarkerPrefix = options.Product == ProductType.Adesivo
                ? "FP_ADESIVO_PARTE_"
                : "FP_LONA_PARTE_";
            var identifierStampPrefix = options.Product == ProductType.Adesivo
                ? "FP_ADESIVO_IDENTIFICACAO_"
                : "FP_LONA_IDENTIFICACAO_";
            var parts = FindPanelizedPartRanges(range, partMarkerPrefix, identifierStampPrefix);
            // A single part is left for the normal export path.
            if (parts.Count <= 1)
                return null;

            var exported = new List<string>();
            // A blank order falls back to the finish name alone.
            var orderName = string.IsNullOrWhiteSpace(safeOrder)
                ? finishName
                : $"PED_{safeOrder}_{options.Quantity}UN{copySuffix}_{finishName}";

            foreach (var part in parts.OrderBy(p => p.Index))
            {
                dynamic partRange = part.Range;
                // Clearing first means the selection, and so the size read next, covers only this
                // part.
                _app.ActiveDocument.ClearSelection();
                partRange.CreateSelection();
                dynamic selectedRange = _app.ActiveSelectionRange;
                // Worked example: a width of 10 gives 10 × 2.54 = 25.4, which rounds to 25 in the
                // name.
                long width = (long)Math.Round(Convert.ToDouble(selectedRange.SizeWidth) * 2.54);
                long height = (long)Math.Round(Convert.ToDouble(selectedRange.SizeHeight) * 2.54);
                // checked raises OverflowException when the pixel size exceeds int. For example, a
                // width of 40 at 300 DPI gives 12000 px.
                int pxW = checked((int)Math.Round(Convert.ToDouble(selectedRange.SizeWidth) * options.Dpi));
                int pxH = checked((int)Math.Round(Convert.ToDouble(selectedRange.SizeHeight) * options.Dpi));
                var partLabel = SafeFilePart(part.Label);
                var file = Path.Combine(
                    options.ExportFolder,
                    $"{orderName}_{partLabel}_{width}x{height}_{options.Dpi}DPI{extension}");
                var uniqueFile = ReserveUniqueFilePath(file);
                ExportCurrentSelectionAndRecord(uniqueFile, pxW, pxH, options);
                exported.Add(uniqueFile);
            }

            return string.Join(Environment.NewLine, exported);
        }

        return null;
    }
}
