using System;
using System.Collections.Generic;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void UnifyFabricCompensation(dynamic selection, IReadOnlyList<dynamic> extensions)
    {
        if (extensions.Count == 0) return;
        dynamic compensationRange = _app!.CreateShapeRange();
        try
        {
            // Collections are indexed from 1, so the loop runs 1 through Count inclusive; each
            // shape of the selection is added on its own.
            for (var i = 1; i <= Convert.ToInt32(selection.Count); i++) compensationRange.Add(selection.Item(i));
        }
        catch
        {
            // If the selection cannot be walked as a collection, it is added whole as a single shape.
            try { compensationRange.Add(selection); } catch { }
        }
        foreach (var extension in extensions)
        {
            try { compensationRange.Add(extension); } catch { }
        }
        // Grouping needs at least two shapes; with one or none the selection is left unchanged.
        if (Convert.ToInt32(compensationRange.Count) <= 1) return;
        try
        {
            var group = compensationRange.Group();
            group.Name = "FP_TECIDO_COMPENSADO";
            group.CreateSelection();
        }
        catch { }
    }

    private static bool HasFabricCompensation(dynamic range)
    {
        for (var i = 1; i <= Convert.ToInt32(range.Count); i++)
        {
            try
            {
                if (HasFabricCompensationShape(range.Item(i))) return true;
            }
            catch
            {
            }
        }
        // Falls back to checking the range itself when none of its items matched.
        return HasFabricCompensationShape(range);
    }
}
