/*
 * Mirrors a dynamic shape vertically by trying several scripting calls, and converts centimetre
 * fabric allowances to inches for a matching product.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static void TryFlipVertical(dynamic shape)
    {
        // Each attempt swallows its exception and falls through; the first success returns, and if
        // all throw the method returns silently.
        try { shape.Stretch(1.0, -1.0); return; } catch { }
        try
        {
            shape.Stretch(1.0, -1.0, Convert.ToDouble(shape.CenterX), Convert.ToDouble(shape.CenterY));
            return;
        }
        catch { }
        try { shape.Scale(1.0, -1.0); return; } catch { }
        try { shape.Mirror(0, 1); return; } catch { }
        try { shape.Flip(1); } catch { }
    }

    /// <summary>
    /// Dividing by 2.54 converts centimetres to inches, e.g. 5.08 gives 2.0; compensation off,
    /// another product or a non-positive value gives 0.
    /// </summary>
    private static double FabricExtraInches(JobOptions options, ProductType product)
        => options.FabricShrinkCompensation && options.Product == product && options.FabricExtraCentimeters > 0
            ? options.FabricExtraCentimeters / 2.54
            : 0;

    private static double FabricSideExtraInches(JobOptions options, ProductType product)
        => options.FabricShrinkCompensation && options.Product == product && options.FabricSideExtraCentimeters > 0
            ? options.FabricSideExtraCentimeters / 2.54
            : 0;
}
