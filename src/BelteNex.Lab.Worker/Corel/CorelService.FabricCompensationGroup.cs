using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Groups the shapes of the selection with the given extension shapes into one group named
    /// FP_TECIDO_COMPENSADO and selects it; any COM failure is swallowed.
    /// </summary>
    private void UnifyFabricCompensation(dynamic selection, IReadOnlyList<dynamic> extensions)
    {
        if (extensions.Count == 0) return;

        var forms = _app.CreateShapeRange();
        try
        {
            for (int i = 1; i <= Convert.ToInt32(selection.Count); i++) forms.Add(selection.Item(i));
        }
        catch
        {
            // If the selection cannot be enumerated by index, it is added as a single shape instead.
            try { forms.Add(selection); } catch { }
        }

        foreach (var ext in extensions)
        {
            try { forms.Add(ext); } catch { }
        }

        // A single shape or none leaves nothing to group.
        if (Convert.ToInt32(forms.Count) <= 1) return;

        try
        {
            var group = forms.Group();
            group.Name = "FP_TECIDO_COMPENSADO";
            group.CreateSelection();
        }
        catch { }
    }

    private static bool HasFabricCompensation(dynamic range)
    {
        for (int i = 1; i <= Convert.ToInt32(range.Count); i++)
        {
            try
            {
                if (HasFabricCompensationShape(range.Item(i)))
                    return true;
            }
            catch
            {
            }
        }

        // Falls back to testing the range object itself when no indexed item matched.
        return HasFabricCompensationShape(range);
    }
}
