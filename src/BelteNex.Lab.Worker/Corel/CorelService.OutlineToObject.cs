/*
 * Converts a shape's visible outline into a separate object, then passes its child shapes and any
 * PowerClip contents to ConvertOutlinesToObjects so nested shapes are handled the same way.
 */
using System;
using System.Text.Json;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void TryConvertOutlineToObject(object shape, bool visibleOnly)
    {
        if (HasVisibleOutline(shape))
        {
            // Three member names are tried in turn through late binding; each failure falls
            // through to the next, and if all fail the shape is left unchanged.
            try { dynamic s = shape; s.Outline.ConvertToObject(); } catch
            {
                try { dynamic s = shape; s.ConvertOutlineToObject(); } catch
                {
                    try { dynamic s = shape; s.ConvertOutlineToObjects(); } catch { }
                }
            }
        }

        try
        {
            dynamic s = shape;
            // Shapes without child shapes throw here, and the catch skips them.
            object children = s.Shapes;
            ConvertOutlinesToObjects(children, visibleOnly);
        }
        catch { }

        // Shapes dentro de PowerClip
        try
        {
            dynamic s = shape;
            object powerClip = s.PowerClip;
            object contents = ((dynamic)powerClip).Shapes;
            ConvertOutlinesToObjects(contents, visibleOnly);
        }
        catch { }
    }

    private static bool HasVisibleOutline(object shape)
    {
        try
        {
            dynamic outline = ((dynamic)shape).Outline;

            try
            {
                // Width of zero or less means no visible outline; an unreadable width skips this
                // check.
                if (Convert.ToDouble(outline.Width, System.Globalization.CultureInfo.InvariantCulture) <= 0) return false;
            }
            catch { }

            try
            {
                if (Convert.ToBoolean(outline.IsNoOutline)) return false;
            }
            catch { }

            // An outline counts as visible unless a readable width or flag rules it out.
            return true;
        }
        catch
        {
            // A shape whose Outline cannot be read counts as having none.
            return false;
        }
    }
}
