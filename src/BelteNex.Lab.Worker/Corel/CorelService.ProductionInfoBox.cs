/*
 * Reads, recognizes and rewrites production info text on a dynamic Corel shape, keeping the box's
 * size limit and center when the text changes.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static void UpdateInfoInsideExistingBox(dynamic shape, string previousText, string text)
    {
        var originalX = Convert.ToDouble(shape.CenterX);
        var originalY = Convert.ToDouble(shape.CenterY);
        // Sizes are floored at 0.001 so a zero-sized shape still gives a positive fit bound.
        var maxWidth = Math.Max(0.001, Convert.ToDouble(shape.SizeWidth));
        var maxHeight = Math.Max(0.001, Convert.ToDouble(shape.SizeHeight));
        // If the old text had a line break, the new text is split into two lines.
        var textToApply = previousText.Contains('\r') || previousText.Contains('\n')
            ? BreakProductionInfoIntoTwoLines(text)
            : text;

        CorelService.TrySetShapeText(shape, textToApply);
        ScaleShapeToFit(shape, maxWidth, maxHeight);

        // Scaling may move the shape, so the saved center is restored afterwards.
        shape.CenterX = originalX;
        shape.CenterY = originalY;
    }

    private static bool LooksLikeProductionInfo(string value)
    {
        // Needs an order marker plus either "QTD" or today's date as dd/MM/yyyy.
        return !string.IsNullOrWhiteSpace(value)
            && (value.Contains("PED ", StringComparison.OrdinalIgnoreCase)
            || value.Contains("PEDIDO:", StringComparison.OrdinalIgnoreCase))
            && (value.Contains("QTD", StringComparison.OrdinalIgnoreCase)
                || value.Contains(DateTime.Today.ToString("dd/MM/yyyy"), StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryGetShapeText(dynamic shape, out string value)
    {
        value = string.Empty;

        try
        {
            value = Convert.ToString(shape.Text.Story.Text) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
        }

        // Runs only if reading Story.Text threw.
        try
        {
            value = Convert.ToString(shape.Text.Story) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }
}
