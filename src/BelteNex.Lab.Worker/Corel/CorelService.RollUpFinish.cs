/*
 * Adds finishing marks around a roll-up graphic: it widens the frame by the top and bottom bleeds,
 * fills each non-zero bleed band, draws lines at the graphic's edges and writes size info into the
 * bottom band. Each drawn shape passes through MarkVisualFinish.
 */
using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void CloseRollUp(dynamic selection, JobOptions options, string info)
    {
        // Negative bleeds clamp to zero, and dividing by 2.54 turns centimetres into inches, so
        // 5.08 cm becomes 2.
        double topBleed = Math.Max(0, options.RollUpTopBleedCentimeters) / 2.54;
        double bottomBleed = Math.Max(0, options.RollUpBottomBleedCentimeters) / 2.54;
        var graphicLeft = Convert.ToDouble(selection.LeftX);
        var graphicBottom = Convert.ToDouble(selection.BottomY);
        var graphicWidth = Convert.ToDouble(selection.SizeWidth);
        var graphicHeight = Convert.ToDouble(selection.SizeHeight);
        var outerLeft = graphicLeft;
        var outerBottom = graphicBottom - bottomBleed;
        var outerWidth = graphicWidth;
        var outerHeight = graphicHeight + topBleed + bottomBleed;
        // The info text is rebuilt from sizes converted back to centimetres, each floored at 0.01.
        info = BuildInfoText(options, Math.Max(0.01, graphicWidth) * 2.54, Math.Max(0.01, graphicHeight) * 2.54, Math.Max(0.01, outerWidth) * 2.54, Math.Max(0.01, outerHeight) * 2.54);
        MarkVisualFinish(Rectangle(outerLeft, outerBottom, outerWidth, outerHeight, true));
        // Each fill extends a fixed 0.118 inch past its band so it overlaps the graphic edge.
        if (topBleed > 0) AddRollUpBleedFill(selection, options, outerLeft, graphicBottom + graphicHeight - 0.11811023622047244, outerWidth, topBleed + 0.11811023622047244, true);
        if (bottomBleed > 0) AddRollUpBleedFill(selection, options, outerLeft, outerBottom, outerWidth, bottomBleed + 0.11811023622047244, false);
        if (topBleed > 0)
        {
            MarkVisualFinish(Line(outerLeft, graphicBottom + graphicHeight, outerLeft + outerWidth, graphicBottom + graphicHeight));
        }
        if (bottomBleed > 0)
        {
            MarkVisualFinish(Line(outerLeft, graphicBottom, outerLeft + outerWidth, graphicBottom));
        }
        if (bottomBleed > 0)
        {
            // The text is centred in the bottom band and bounded to 94% of its width and 78% of
            // its height.
            MarkVisualFinish(Text(info, outerLeft + (outerWidth / 2), outerBottom + (bottomBleed / 2), 12, 0, outerWidth * 0.94, bottomBleed * 0.78));
        }
    }
}
