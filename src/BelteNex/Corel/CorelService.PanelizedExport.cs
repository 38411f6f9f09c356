/*
 * Exports each panel part of a Lona or Adesivo range as its own file, returning null for other
 * products or when fewer than two parts are found. Parts are selected one at a time in index
 * order, measured from the live selection and written to unique paths, which come back joined by
 * newlines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        private string ExportPanelizedPartsIfNeeded(object range, JobOptions options, string safeOrder, string finishName, string copySuffix, string extension)
        {
            if (options.Product != ProductType.Lona && options.Product != ProductType.Adesivo) return null;
            string partPrefix = options.Product == ProductType.Adesivo ? "FP_ADESIVO_PARTE_" : "FP_LONA_PARTE_";
            string identPrefix = options.Product == ProductType.Adesivo ? "FP_ADESIVO_IDENTIFICACAO_" : "FP_LONA_IDENTIFICACAO_";
            var parts = FindPanelizedPartRanges(range, partPrefix, identPrefix);

            // Quando o grupo for realmente um painel composto por partes, exportamos cada parte.
            if (parts.Count <= 1) return null;

            var created = new List<string>();
            // Without an order number the base is just the finish name; otherwise order, quantity
            // with UN, copy suffix and finish are joined.
            string finalBase = string.IsNullOrWhiteSpace(safeOrder)
                ? finishName
                : "PED_" + safeOrder + "_" + options.Quantity + "UN" + copySuffix + "_" + finishName;

            foreach (var part in parts.OrderBy(p => p.Index))
            {
                // Clearing first leaves only this part selected before it is measured and
                // exported.
                _app.ActiveDocument.ClearSelection();
                ((dynamic)part.Range).CreateSelection();
                dynamic selectedRange = _app.ActiveSelectionRange;
                // Size is scaled by 2.54 and rounded for the file name, so a width of 10 gives 25.
                long width = (long)Math.Round(Convert.ToDouble(selectedRange.SizeWidth) * 2.54);
                long height = (long)Math.Round(Convert.ToDouble(selectedRange.SizeHeight) * 2.54);
                // checked makes an oversized pixel count throw OverflowException instead of
                // wrapping; width 10 at 100 DPI gives 1000.
                int pxW = checked((int)Math.Round(Convert.ToDouble(selectedRange.SizeWidth) * options.Dpi));
                int pxH = checked((int)Math.Round(Convert.ToDouble(selectedRange.SizeHeight) * options.Dpi));
                string partName = SafeFilePart(part.Label);
                string file = ReserveUniqueFilePath(Path.Combine(options.ExportFolder, finalBase + "_" + partName + "_" + width + "x" + height + "_" + options.Dpi + "DPI" + extension));
                ExportCurrentSelection(file, pxW, pxH, options);
                created.Add(file);
            }
            return string.Join(Environment.NewLine, created);
        }
    }
}
