/*
 * Returns a copy of the job options set up for the product chosen for cut-table finishing, with
 * per-product bleed, artwork line and grommet minimums.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static JobOptions CutTableFinishOptions(JobOptions options)
    {
        ProductType productType = options.CutTableFinish;
        // Bleed in centimeters by product: Faixa and Banner get 16, and any type not listed gets
        // 0.
        var bleedCentimeters = productType switch
        {
            ProductType.Lona => 3d,
            ProductType.Cavalete => 5d,
            ProductType.Faixa or ProductType.Banner => 16d,
            _ => 0d
        };

        // The copy leaves the caller's options as they were. Only Lona raises grommet spacing to
        // at least 30 and edge offset to at least 1, so a spacing of 20 becomes 30.
        return options with
        {
            Product = productType,
            BleedCentimeters = bleedCentimeters,
            AddArtworkLine = productType is ProductType.Faixa or ProductType.Banner,
            GrommetSpacingCentimeters = productType == ProductType.Lona
                ? Math.Max(30, options.GrommetSpacingCentimeters)
                : options.GrommetSpacingCentimeters,
            GrommetEdgeOffsetCentimeters = productType == ProductType.Lona
                ? Math.Max(1, options.GrommetEdgeOffsetCentimeters)
                : options.GrommetEdgeOffsetCentimeters
        };
    }
}
