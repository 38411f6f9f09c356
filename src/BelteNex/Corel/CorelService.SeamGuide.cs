/*
 * Draws seam guide marks as thin CMYK-colored line segments on the active layer and collects them
 * into the caller's output, along a horizontal or vertical run starting at x, y. The mark style
 * comes from the job options. A helper reports whether a shape range contains adhesive panels.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// A blank or whitespace-only order gets a fixed label; anything else is trimmed and prefixed.
    /// </summary>
    private static string SafeOrder(string order) => string.IsNullOrWhiteSpace(order) ? "SEM PEDIDO" : "PED " + order.Trim();
    private void AddSeamGuide(dynamic output, double x, double y, double length, bool vertical, JobOptions options)
    {
        if (options.SeamGuide == SeamGuideMode.Off || length <= 0) return;
        // Centimeter settings are divided by 2.54 to get inches, and the floors keep zero or
        // negative settings from producing empty marks or gaps.
        double markLength = Math.Max(0.1, options.SeamGuideMarkLengthCentimeters / 2.54);
        double spacing = Math.Max(0.2, options.SeamGuideDashSpacingCentimeters / 2.54);
        var guideColor = CutColor(options.SeamGuideColor);
        // Each segment has its own try, so a failed creation drops only that segment.
        void Add(double x1, double y1, double x2, double y2)
        {
            try
            {
                var item = _app.ActiveLayer.CreateLineSegment(x1, y1, x2, y2);
                item.Name = "FP_GUIA_DE_EMENDA";
                item.Outline.Width = 0.004;
                item.Outline.Color.CMYKAssign(guideColor.C, guideColor.M, guideColor.Y, guideColor.K);
                output.Add(item);
            }
            catch { }
        }
        switch (options.SeamGuide)
        {
            case SeamGuideMode.ShortMark:
                // With markLength 0.5, a length of 0.8 gets one mark spanning 0.15 to 0.65, while
                // a length of 4 gets marks spanning 0–0.5, 1.75–2.25 and 3.5–4.
                foreach (double pos in length <= markLength * 2 ? new[] { length / 2 } : new[] { markLength / 2, length / 2, length - markLength / 2 })
                {
                    if (vertical) Add(x, y + pos - markLength / 2, x, y + pos + markLength / 2);
                    else Add(x + pos - markLength / 2, y, x + pos + markLength / 2, y);
                }
                break;
            case SeamGuideMode.SolidLine:
                if (vertical) Add(x, y, x, y + length);
                else Add(x, y, x + length, y);
                break;
            case SeamGuideMode.Dotted:
                // With spacing 1 and length 10, dot is min(0.35, 0.3) = 0.3, giving dashes at 0,
                // 1, … 9.
                double dot = Math.Min(spacing * 0.35, Math.Max(0.08, length * 0.03));
                for (double pos = 0; pos < length; pos += spacing)
                {
                    // This keeps the final dash from running past the run's end.
                    double end = Math.Min(length, pos + dot);
                    if (vertical) Add(x, y + pos, x, y + end);
                    else Add(x + pos, y, x + end, y);
                }
                break;
        }
    }
    private static bool HasAdhesivePanels(dynamic range)
    {
        // Items are indexed from 1, and items that throw are skipped.
        for (var i = 1; i <= Convert.ToInt32(range.Count); i++)
        {
            try { if (HasNamedShape(range.Item(i), "FP_ADESIVO_")) return true; }
            catch { }
        }
        return false;
    }
}
