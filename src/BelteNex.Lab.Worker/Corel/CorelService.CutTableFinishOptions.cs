/*
 * Turns the chosen cut-table product into finishing settings (bleed, artwork line, grommet
 * minimums) on a copy of the options.
 */
using System;
using CorelDRAW = global::Corel.Interop.VGCore;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    static JobOptions CutTableFinishOptions(JobOptions options)
    {
        var product = options.CutTableFinish;
        // Any product not listed, including the default, gets zero bleed.
        var bleed = product switch
        {
            ProductType.Lona => 3.0,
            ProductType.Cavalete => 5.0,
            ProductType.Banner or ProductType.Faixa => 16.0,
            _ => 0
        };
        // For Lona, grommet values are only raised to a floor: a spacing of 25 becomes 30, while
        // 40 stays 40. Other products keep the caller's grommet values.
        return options with
        {
            Product = product,
            BleedCentimeters = bleed,
            AddArtworkLine = product is ProductType.Lona or ProductType.Cavalete,
            GrommetSpacingCentimeters = product == ProductType.Lona ? Math.Max(30, options.GrommetSpacingCentimeters) : options.GrommetSpacingCentimeters,
            GrommetEdgeOffsetCentimeters = product == ProductType.Lona ? Math.Max(1, options.GrommetEdgeOffsetCentimeters) : options.GrommetEdgeOffsetCentimeters
        };
    }
}
