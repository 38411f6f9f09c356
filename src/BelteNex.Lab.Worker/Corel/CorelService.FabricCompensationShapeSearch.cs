/*
 * Recursively checks a CorelDRAW shape tree for a shape whose name starts with "FP_TECIDO_",
 * ignoring case: first the shape itself, then its child shapes, then its PowerClip contents. Each
 * check has its own try, so a failure in one moves on to the next.
 */
using Corel.Interop.VGCore;
using Application = Corel.Interop.VGCore.Application;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static bool HasFabricCompensationShape(dynamic shape)
    {
        try
        {
            // A null name becomes an empty string, which never matches.
            string name = Convert.ToString(shape.Name) ?? "";
            if (name.StartsWith("FP_TECIDO_", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        catch
        {
        }

        try
        {
            dynamic children = shape.Shapes;
            // Collection items are read from 1 through Count inclusive.
            for (int i = 1; i <= Convert.ToInt32(children.Count); i++)
            {
                if (HasFabricCompensationShape(children.Item(i)))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        try
        {
            // PowerClip contents get the same recursive search.
            dynamic clipped = shape.PowerClip.Shapes;
            for (int i = 1; i <= Convert.ToInt32(clipped.Count); i++)
            {
                if (HasFabricCompensationShape(clipped.Item(i)))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        // Reached only when no level yielded a match.
        return false;
    }
}
