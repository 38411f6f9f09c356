using System;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Extends the artwork frame by the top and bottom bleed and fills those bands; the label goes
    /// in the bottom band only, so it is drawn only when that band exists.
    /// </summary>
    private void CloseRollUp(dynamic sr, JobOptions o, string info)
    {
        double t = Math.Max(0, o.RollUpTopBleedCentimeters) / 2.54;
        double b = Math.Max(0, o.RollUpBottomBleedCentimeters) / 2.54;
        var graphicLeft = Convert.ToDouble(sr.LeftX);
        var graphicBottom = Convert.ToDouble(sr.BottomY);
        var graphicWidth = Convert.ToDouble(sr.SizeWidth);
        var graphicHeight = Convert.ToDouble(sr.SizeHeight);
        var outerLeft = graphicLeft;
        var outerBottom = graphicBottom - b;
        var outerWidth = graphicWidth;
        var outerHeight = graphicHeight + t + b;
        // Sizes go back to centimetres, floored at 0.01 so a degenerate selection never reports
        // zero.
        info = BuildInfoText(o, Math.Max(0.01, graphicWidth) * 2.54, Math.Max(0.01, graphicHeight) * 2.54, Math.Max(0.01, outerWidth) * 2.54, Math.Max(0.01, outerHeight) * 2.54);
        MarkVisualFinish(Rectangle(outerLeft, outerBottom, outerWidth, outerHeight, true));
        // The top fill starts 0.1181 in (0.3 cm) below the artwork top and grows by the same
        // amount, overlapping the artwork so no gap shows at the edge.
        if (t > 0) AddRollUpBleedFill(sr, o, outerLeft, graphicBottom + graphicHeight - 0.11811023622047244, outerWidth, t + 0.11811023622047244, true);
        if (b > 0) AddRollUpBleedFill(sr, o, outerLeft, outerBottom, outerWidth, b + 0.11811023622047244, false);
        if (t > 0)
        {
            MarkVisualFinish(Line(outerLeft, graphicBottom + graphicHeight, outerLeft + outerWidth, graphicBottom + graphicHeight));
        }
        if (b > 0)
        {
            MarkVisualFinish(Line(outerLeft, graphicBottom, outerLeft + outerWidth, graphicBottom));
        }
        if (b > 0)
        {
            // Label is centred in the bottom band, kept to 94% of its width and 78% of its height.
            MarkVisualFinish(Text(info, outerLeft + (outerWidth / 2), outerBottom + (b / 2), 12, 0, outerWidth * 0.94, b * 0.78));
        }
    }
}
