/*
 * Builds a text shape centred on a given point and tries to fit it into an optional box. Text
 * measures the string's natural width with a temporary shape. It then decides whether a " - "
 * separated string should become two lines and creates the fitted text. If the result still
 * overflows, it retries once with a compacted string and finally scales the shape down. Rotation
 * happens last, before centring.
 */
using System;
using System.Linq;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private dynamic Text(
        string value,
        double x,
        double y,
        double size,
        double rotation = 0,
        double maxWidth = 0,
        double maxHeight = 0)
    {
        double naturalWidth = MeasureTextWidth(value, size);
        string layoutValue = PrepareProductionInfoTextForLayout(value, rotation, maxWidth, naturalWidth);
        dynamic text = CreateFittedText(layoutValue, size, maxWidth, maxHeight);

        // The second check uses layoutValue, which still contains " - " after a two-line break
        // because the separator is kept at the end of the first line.
        if (!FitsTextBox(text, maxWidth, maxHeight) && layoutValue.Contains(" - ", StringComparison.Ordinal))
        {
            // Fallback controlado: compacta o texto e reavalia apenas esta frase.
            TryDeleteShape(text);
            string compactedValue = CompactProductionInfoText(value);
            layoutValue = PrepareProductionInfoTextForLayout(
                compactedValue,
                rotation,
                maxWidth,
                MeasureTextWidth(compactedValue, size));
            text = CreateFittedText(layoutValue, size, maxWidth, maxHeight);
        }

        // Scaling is the last resort and applies whether or not the compacted retry ran.
        if (!FitsTextBox(text, maxWidth, maxHeight))
            ScaleShapeToFit(text, maxWidth, maxHeight);

        // Rotation is applied before CenterX and CenterY are set, so the requested centre holds
        // for the rotated bounds.
        if (rotation != 0)
            text.Rotate(rotation);

        text.CenterX = x;
        text.CenterY = y;
        return text;
    }

    /// <summary>
    /// Any failure returns 0, and ShouldBreakProductionInfoIntoTwoLines treats 0 as an unknown
    /// width and skips its width test.
    /// </summary>
    private double MeasureTextWidth(string value, double size)
    {
        dynamic temp = null;

        try
        {
            temp = _app.ActiveLayer.CreateArtisticText(0, 0, value);
            temp.Text.Story.Size = size;
            return Convert.ToDouble(temp.SizeWidth);
        }
        catch
        {
            return 0;
        }
        finally
        {
            // The temporary shape is removed on success and on failure, so measuring leaves
            // nothing on the layer.
            if (temp is not null)
                TryDeleteShape(temp);
        }
    }

    private static string PrepareProductionInfoTextForLayout(
        string value,
        double rotation,
        double maxWidth,
        double naturalWidth)
    {
        if (!ShouldBreakProductionInfoIntoTwoLines(value, rotation, maxWidth, naturalWidth))
            return value;

        return BreakProductionInfoIntoTwoLines(value);
    }

    private static bool ShouldBreakProductionInfoIntoTwoLines(
        string value,
        double rotation,
        double maxWidth,
        double naturalWidth)
    {
        if (!LooksLikeProductionInfo(value))
            return false;

        if (!value.Contains(" - ", StringComparison.Ordinal))
            return false;

        if (value.Contains('\n'))
            return false;

        var segments = value
            .Split(" - ", StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();

        // Long strings with at least five segments and 72 characters always break, regardless of
        // the measured width or the box.
        if (segments.Length >= 5 && value.Length >= 72)
            return true;

        // Largura medida dentro do limite: o texto cabe em uma linha.
        if (naturalWidth > 0 && naturalWidth <= DescriptionTwoLineThresholdInches)
            return false;

        // A box narrower than this width keeps the text on one line.
        if (maxWidth > 0 && maxWidth < 4.133858267716535)
            return false;

        return true;
    }

    private static string BreakProductionInfoIntoTwoLines(string value)
    {
        string[] segments = value
            .Split(" - ", StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()).Where(part => part.Length > 0).ToArray();

        // With fewer than three segments, the string is returned unchanged.
        if (segments.Length < 3)
            return value;

        // The split point minimises the character-length difference between the lines, and ties
        // keep the earlier index. For "AA - BBBB - CC", index 1 gives 2 vs 9 and index 2 gives 9
        // vs 2, so index 1 wins.
        int bestSplitIndex = 1;
        int bestDifference = int.MaxValue;

        for (int index = 1; index < segments.Length; index++)
        {
            string firstPart = string.Join(" - ", segments.Take(index));
            string secondPart = string.Join(" - ", segments.Skip(index));
            int difference = Math.Abs(firstPart.Length - secondPart.Length);

            if (difference < bestDifference)
            {
                bestDifference = difference;
                bestSplitIndex = index;
            }
        }

        string line1 = string.Join(" - ", segments.Take(bestSplitIndex));
        string line2 = string.Join(" - ", segments.Skip(bestSplitIndex));
        // The first line keeps its trailing " - " before the CRLF.
        return $"{line1} - \r\n{line2}";
    }
}
