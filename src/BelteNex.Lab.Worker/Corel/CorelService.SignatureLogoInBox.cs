/*
 * Imports a signature logo into the active layer, finds the shapes it added by comparing page
 * shape IDs before and after, and groups them when there are several. It then scales the result to
 * fit a size derived from the box and pins it to the box's top-right corner; any failure is logged
 * and yields null.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private object TryImportSignatureLogo(double x, double y, double w, double h, string? preferredLogoPath = null)
    {
        var logoPath = ResolveSignatureLogo(preferredLogoPath);
        if (logoPath is null)
            return null;

        try
        {
            var before = PageShapeIds();
            dynamic importResult = CorelInterop.ImportFile(_app, _app.ActiveLayer, logoPath);

            try
            {
                // A failing Finish is ignored, because the shape comparison below decides whether
                // anything arrived.
                importResult.Finish();
            }
            catch
            {
                // ignore
            }

            var added = ShapesAddedSince(before);
            if (added.Count == 0)
                return null;

            dynamic range = _app.CreateShapeRange();
            foreach (var shape in added)
                range.Add(shape);

            var imported
                = Convert.ToInt32(range.Count) > 1
                    ? range.Group()
                    : range.Item(1);

            // Example: h=1 and w=1 give a height of 0.24 and a width of 0.42, which is raised to
            // 0.8.
            var logoHeight = Math.Max(0.18, Math.Min(h * 0.24, 0.45));
            var logoWidth = Math.Max(0.8, Math.Min(w * 0.42, 1.45));
            // The 0.001 floor keeps the divisions below from dividing by zero.
            var sourceWidth = Math.Max(0.001, Convert.ToDouble(imported.SizeWidth));
            var sourceHeight = Math.Max(0.001, Convert.ToDouble(imported.SizeHeight));
            // Taking the smaller ratio keeps the aspect ratio: a 2×1 source fits 0.8×0.24 at scale
            // 0.24, giving 0.48×0.24.
            var scale = Math.Min(logoWidth / sourceWidth, logoHeight / sourceHeight);
            imported.SetSize(sourceWidth * scale, sourceHeight * scale);

            var padding = 0.08d;

            // The right and top edges sit 0.08 inside the box's right edge x+w and top edge y+h.
            imported.RightX = x + w - padding;
            imported.TopY = y + h - padding;
            MarkVisualFinish(imported);

            return imported;
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex);
            return null;
        }
    }
}
