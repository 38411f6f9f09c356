/*
 * Reads a shape's name without letting errors escape, and pulls the leading number out of panel
 * part and label names, giving int.MaxValue when no number parses.
 */
using CorelDRAW = Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static string ShapeName(dynamic shape)
    {
        try
        {
            return Convert.ToString(shape.Name) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static int ParsePanelPartIndex(string name, string prefix)
    {
        // Remove o prefixo e lê o número antes de "_DE_"
        var suffix = name[prefix.Length..];
        int deIndex = suffix.IndexOf("_DE_", StringComparison.OrdinalIgnoreCase);
        // With prefix "P", the name "P3_DE_5" leaves suffix "3_DE_5", so deIndex is 1 and the
        // result is 3; deIndex must be above zero, so an empty number is refused.
        if (deIndex > 0 && int.TryParse(suffix[..deIndex], out int index))
            return index;
        return int.MaxValue;
    }

    private static int ParsePanelLabelIndex(string name, string prefix)
    {
        var suffix = name[prefix.Length..];
        return int.TryParse(suffix, out int index) ? index : int.MaxValue;
    }
}
