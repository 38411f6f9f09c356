using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Adds the named roll-up bleed strip at (x, y, w, h), below the artwork or above it when top
    /// is true; options.RollUpFill decides empty, white or mirrored fill.
    /// </summary>
    private void AddRollUpBleedFill(dynamic sr, JobOptions options, double x, double y, double w, double h, bool top)
    {
        dynamic rollUp = _app.ActiveLayer.CreateRectangle2(x, y, w, h);
        rollUp.Name = top ? "FP_ROLLUP_SOBRA_SUPERIOR" : "FP_ROLLUP_SOBRA_INFERIOR";
        rollUp.Outline.Width = 0.01;
        rollUp.Outline.Color.CMYKAssign(0, 0, 0, 100);
        MarkVisualFinish(rollUp);

        // The outlined, named strip is created even at zero or negative height; only the fill is
        // skipped.
        if (h <= 0) return;

        if (options.RollUpFill == RollUpFillMode.None)
        {
            rollUp.Fill.ApplyNoFill();
            return;
        }

        if (options.RollUpFill == RollUpFillMode.WhiteBackground)
        {
            try
            {
                rollUp.Fill.UniformColor.CMYKAssign(0, 0, 0, 0);
            }
            catch
            {
                try
                {
                    rollUp.Fill.ApplyUniformFill(_app.CreateCMYKColor(0, 0, 0, 0));
                }
                catch { }
            }

            return;
        }

        dynamic? copy = null;
        try
        {
            rollUp.Fill.ApplyNoFill();
            // Mirror mode: the strip itself stays unfilled, and a flipped duplicate shifted by one
            // artwork height is clipped inside it.
            copy = sr.Duplicate();
            TryFlipVertical(copy);

            double srBottom = Convert.ToDouble(sr.SizeHeight);
            try { copy.Move(0, top ? srBottom : -srBottom); }
            catch
            {
                double tempCopyBottom = Convert.ToDouble(copy.CenterY);
                copy.CenterY = tempCopyBottom + (top ? srBottom : -srBottom);
            }

            copy.AddToPowerClip(rollUp, false);
            // Strip behind, source artwork in front, so the original is never covered.
            rollUp.OrderToBack();
            try { sr.OrderToFront(); }
            catch { }
        }
        catch
        {
            // If mirroring fails anywhere, the flipped duplicate is removed and the strip falls
            // back to white fill.
            try { copy?.Delete(); } catch { }
            try
            {
                rollUp.Fill.UniformColor.CMYKAssign(0, 0, 0, 0);
            }
            catch { }
        }
    }
}
