/*
 * Places vertical wood marks across the artwork at centimeter offsets from its left edge, either
 * taken from a custom list or spaced evenly.
 */
using System.Text.Json;
using CorelDRAW = Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void AddFaixaAdditionalWoodMarksIfNeeded(JobOptions options, double artworkLeft, double artworkBottom, double artworkWidth, double artworkHeight)
    {
        // Returns without drawing when marks are off, the count is not positive, or the artwork
        // has no area.
        if (!options.FaixaAdditionalWoodMarks || options.FaixaAdditionalWoodCount <= 0 || artworkWidth <= 0 || artworkHeight <= 0) return;

        var count = Math.Max(1, options.FaixaAdditionalWoodCount);
        var centimeterPositions = options.FaixaWoodMarkMode == FaixaWoodMarkMode.Custom
            ? ParseCentimeterList(options.FaixaAdditionalWoodPositionsCentimeters).Take(count).ToList()
            : new List<double>();
        // A custom list that parses to no values falls back to even spacing.
        if (options.FaixaWoodMarkMode == FaixaWoodMarkMode.Automatic || centimeterPositions.Count == 0)
        {
            // Artwork sizes are in inches. With a width of 10 and a count of 3, 25.4 cm gives
            // marks at 6.35, 12.7 and 19.05 cm.
            var widthCm = artworkWidth * 2.54;
            centimeterPositions = Enumerable.Range(1, count)
                .Select(index => widthCm * index / (count + 1d))
                .ToList();
        }

        foreach (var distanceCm in centimeterPositions.Where(value => value > 0))
        {
            var x = artworkLeft + distanceCm / 2.54;
            // Offsets that land on or beyond either vertical edge are skipped.
            if (x <= artworkLeft || x >= artworkLeft + artworkWidth) continue;
            AddVerticalMarkFromTemplate(x, artworkBottom, true);
            // Each position gets a pair: a mark up from the bottom edge, one down from the top.
            AddVerticalMarkFromTemplate(x, artworkBottom + artworkHeight, false);
        }
    }
}
