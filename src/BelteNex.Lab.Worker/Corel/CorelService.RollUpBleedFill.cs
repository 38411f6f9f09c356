/*
 * Draws a thin-outlined rectangle strip above or below a selection and fills it according to the
 * job's roll-up fill mode: no fill, CMYK white, or a vertically flipped duplicate of the selection
 * clipped inside the strip. If any step of the mirroring fails, the duplicate is deleted and the
 * strip is painted white.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void AddRollUpBleedFill(dynamic selection, JobOptions options, double x, double y, double w, double h, bool top)
    {
        dynamic strip = _app.ActiveLayer.CreateRectangle2(x, y, w, h);
        strip.Name = top ? "FP_ROLLUP_SOBRA_SUPERIOR" : "FP_ROLLUP_SOBRA_INFERIOR";
        strip.Outline.Width = 0.01;
        strip.Outline.Color.CMYKAssign(0, 0, 0, 100);
        MarkVisualFinish(strip);

        // A zero or negative height returns before any fill is set, so the strip keeps the fill it
        // was created with.
        if (h <= 0) return;

        if (options.RollUpFill == RollUpFillMode.None)
        {
            strip.Fill.ApplyNoFill();
            return;
        }

        if (options.RollUpFill == RollUpFillMode.WhiteBackground)
        {
            try
            {
                strip.Fill.UniformColor.CMYKAssign(0, 0, 0, 0);
            }
            catch
            {
                try
                {
                    // Used when assigning to the existing uniform color throws; a second failure
                    // is ignored.
                    strip.Fill.ApplyUniformFill(_app.CreateCMYKColor(0, 0, 0, 0));
                }
                catch { }
            }

            return;
        }

        dynamic? copy = null;
        try
        {
            strip.Fill.ApplyNoFill();
            copy = selection.Duplicate();
            TryFlipVertical(copy);

            double selectionHeight = Convert.ToDouble(selection.SizeHeight);
            // Shifts the flipped copy by one selection height, up for top and down otherwise: a
            // height of 10 gives +10 or -10.
            try { copy.Move(0, top ? selectionHeight : -selectionHeight); }
            catch
            {
                double copyCenterY = Convert.ToDouble(copy.CenterY);
                copy.CenterY = copyCenterY + (top ? selectionHeight : -selectionHeight);
            }

            copy.AddToPowerClip(strip, false);
            // Sending the strip back and the selection forward keeps the original artwork drawn
            // over the mirrored fill.
            strip.OrderToBack();
            try { selection.OrderToFront(); }
            catch { }
        }
        catch
        {
            // If mirroring fails anywhere, the flipped duplicate is removed and the strip falls
            // back to white fill.
            try { copy?.Delete(); } catch { }
            try
            {
                strip.Fill.UniformColor.CMYKAssign(0, 0, 0, 0);
            }
            catch { }
        }
    }
}
