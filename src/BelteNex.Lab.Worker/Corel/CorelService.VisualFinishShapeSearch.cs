using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Searches the shape, then its nested Shapes depth-first, for the name FP_ACABAMENTO_VISUAL in
    /// any letter case; a shape without Name or Shapes throws, is ignored, and counts as no match.
    /// </summary>
    private static bool HasVisualFinishShape(dynamic shape)
    {
        try
        {
            string name = Convert.ToString(shape.Name) ?? "";
            if (name.Equals("FP_ACABAMENTO_VISUAL", StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }

        try
        {
            dynamic shapes = shape.Shapes;
            // Item indices run from 1 to Count inclusive, and Count is read again on each pass.
            for (int i = 1; i <= Convert.ToInt32(shapes.Count); i++)
            {
                dynamic child = shapes.Item(i);
                if (HasVisualFinishShape(child)) return true;
            }
        }
        catch { }

        return false;
    }
}
