using System;
using CorelDRAW = Corel.Interop.VGCore;

namespace BelteNex.Corel;

/// <summary>
/// Integrates BelteNex with CorelDRAW for file/order preparation.
/// </summary>
internal sealed partial class CorelService
{
    /// <summary>
    /// Returns true when the shape fits in the textbox invisible area.
    /// Treats undefined width/height as "unknown", which we consider OK.
    /// </summary>
    private static bool FitsTextBox(dynamic shape, double maxWidth, double maxHeight)
    {
        // Any failure reading a size still returns true.
        try
        {
            // A zero or negative limit skips this check.
            if (maxWidth > 0)
            {
                // A 1% tolerance applies, so with maxWidth 100 a width of 101 still fits but 101.5
                // does not.
                if (Convert.ToDouble(shape.SizeWidth) > maxWidth * 1.01)
                    return false;
            }

            if (maxHeight > 0)
            {
                if (Convert.ToDouble(shape.SizeHeight) > maxHeight * 1.01)
                    return false;
            }
        }
        catch
        {
            // If we cannot read dimensions, don't block the process.
        }

        return true;
    }
}
