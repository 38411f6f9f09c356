/*
 * Draws a registration target on the active layer: a circle of target.radius and a cross whose
 * arms reach 0.55 of that radius, each drawn first with a wide unprinted CMYK 0,0,0,0 stroke and
 * then a thin pure-black stroke. The white halo sits beneath the black mark. A pixel helper queues
 * unvisited free pixels for a flood fill.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void DrawRegistrationTarget(double cx, double cy, ref RegistrationTargetContext target)
    {
        DrawTargetCircle(cx, cy, 0.026, 0, 0, 0, 0, ref target);
        DrawTargetCircle(cx, cy, 0.008, 0, 0, 0, 100, ref target);
        // Arms span ±0.55·radius, e.g. radius 2.0 gives a line from cx−1.1 to cx+1.1.
        DrawTargetLine(cx - target.radius * 0.55, cy, cx + target.radius * 0.55, cy, 0.026, 0, 0, 0, 0, ref target);
        DrawTargetLine(cx, cy - target.radius * 0.55, cx, cy + target.radius * 0.55, 0.026, 0, 0, 0, 0, ref target);
        DrawTargetLine(cx - target.radius * 0.55, cy, cx + target.radius * 0.55, cy, 0.008, 0, 0, 0, 100, ref target);
        DrawTargetLine(cx, cy - target.radius * 0.55, cx, cy + target.radius * 0.55, 0.008, 0, 0, 0, 100, ref target);
    }

    private void DrawTargetCircle(double x, double y, double width, int c, int m, int yellow, int k, ref RegistrationTargetContext target)
    {
        dynamic shape = _app.ActiveLayer.CreateEllipse2(x, y, target.radius, target.radius, 0.0, 360.0, false);
        shape.Fill.ApplyNoFill();
        shape.Outline.Width = width;
        shape.Outline.Color.CMYKAssign(c, m, yellow, k);
        MarkVisualFinish(shape);
        // Bringing each new shape forward keeps later thin strokes above earlier wide ones;
        // reorder failures are ignored.
        try { shape.OrderToFront(); } catch { }
    }

    private void DrawTargetLine(double x1, double y1, double x2, double y2, double width, int c, int m, int yellow, int k, ref RegistrationTargetContext target)
    {
        dynamic segment = _app.ActiveLayer.CreateLineSegment(x1, y1, x2, y2);
        segment.Outline.Width = width;
        segment.Outline.Color.CMYKAssign(c, m, yellow, k);
        MarkVisualFinish(segment);
        try { segment.OrderToFront(); } catch { }
    }

    private static void MarkOutsidePixel(int x, int y, ref BitmapContext image, ref OutsideFillContext fill)
    {
        // Row-major index: width 100, pixel (3,2) gives 203.
        int index = y * image.bitmap.Width + x;
        // Occupied or already-marked pixels are skipped, so each index is enqueued at most once.
        if (!fill.occupied[index] && !fill.outside[index])
        {
            fill.outside[index] = true;
            fill.queue.Enqueue(index);
        }
    }
}
