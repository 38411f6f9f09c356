/*
 * Helpers for the partial CorelService that shrink a shape proportionally to fit size limits,
 * shorten a dash-separated production info string, and delete a shape while ignoring failures.
 */
using System;
using System.Linq;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static void ScaleShapeToFit(dynamic shape, double maxWidth, double maxHeight)
    {
        try
        {
            // The 0.001 floor keeps the later divisions from dividing by zero.
            var width = Math.Max(0.001, Convert.ToDouble(shape.SizeWidth));
            var height = Math.Max(0.001, Convert.ToDouble(shape.SizeHeight));
            double factor = 1;

            // A limit of zero or less is ignored and the smaller ratio wins, so 200x50 with limits
            // 100x100 gives factor 0.5 and a 100x25 shape.
            if (maxWidth > 0 && width > maxWidth)
                factor = Math.Min(factor, maxWidth / width);
            if (maxHeight > 0 && height > maxHeight)
                factor = Math.Min(factor, maxHeight / height);
            if (factor < 1)
                shape.SetSize(width * factor, height * factor);
        }
        catch
        {
            // Escala best-effort.
        }
    }

    private static string CompactProductionInfoText(string value)
    {
        // Blank segments are dropped, so only five or more real segments get compacted.
        var parts = value.Split(" - ", StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToList();
        if (parts.Count <= 4)
            return value;

        // Mantemos as 4 primeiras informacoes e acrescentamos a quantidade,
        // quando ela nao entrar no recorte.
        var compact = parts.Take(4).ToList();
        // The last QTD segment is appended as a fifth part only when the first four lack it.
        var qty = parts.LastOrDefault(part => part.StartsWith("QTD ", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(qty) && !compact.Contains(qty, StringComparer.OrdinalIgnoreCase))
            compact.Add(qty);
        return string.Join(" - ", compact);
    }

    private static void TryDeleteShape(dynamic shape)
    {
        try { shape.Delete(); } catch { /* Nao esconde o erro principal do lote. */ }
    }
}
