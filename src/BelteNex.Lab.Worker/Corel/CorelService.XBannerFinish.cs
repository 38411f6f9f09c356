/*
 * Draws an X-banner finish around the selection: an outer rectangle enlarged by a reinforcement
 * return, an inner trim rectangle when a return exists, optional grommet marks, and an info label
 * and signatures inside the return bands. Sizes stay in inches and are converted to centimeters
 * only for the label text.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Lays out the X-banner finish around the selected shape range, whose position and size are read as
    /// inches; the incoming info text is replaced with one built from the measured sizes.
    /// </summary>
    private void CloseXBanner(dynamic selection, JobOptions options, string info)
    {
        // Return width in inches is zero when reinforcement is None, and negative centimeters are
        // clamped to zero; for example, 5 cm gives about 1.97 in.
        var fixedReturn = options.XBannerReinforcement == XBannerReinforcementMode.None ? 0d : Math.Max(0d, options.XBannerReinforcementCentimeters) / 2.54;
        // Only Reinforced mode widens the left and right sides; other modes grow only the top and
        // bottom.
        var sideReturn = options.XBannerReinforcement == XBannerReinforcementMode.Reinforced ? fixedReturn : 0d;
        var edgeReturn = fixedReturn;
        var leftX = Convert.ToDouble(selection.LeftX);
        var bottomY = Convert.ToDouble(selection.BottomY);
        var width = Convert.ToDouble(selection.SizeWidth);
        var height = Convert.ToDouble(selection.SizeHeight);
        var outerX = leftX - sideReturn;
        var outerY = bottomY - edgeReturn;
        var outerWidth = width + (sideReturn * 2);
        var outerHeight = height + (edgeReturn * 2);
        // Each size is floored at 0.01 in (0.0254 cm) before it is converted for the label.
        info = BuildInfoText(options, Math.Max(0.01, width) * 2.54, Math.Max(0.01, height) * 2.54, Math.Max(0.01, outerWidth) * 2.54, Math.Max(0.01, outerHeight) * 2.54);
        MarkVisualFinish(Rectangle(outerX, outerY, outerWidth, outerHeight, true));

        // Without a return, the inner rectangle would match the outer one, so it is drawn only
        // when a return exists.
        if (fixedReturn > 0)
        {
            MarkVisualFinish(Rectangle(leftX, bottomY, width, height, false));
        }

        if (options.XBannerGrommetMarks) AddGrommetMarks(leftX, bottomY, width, height, Math.Max(width, height) * 10, Math.Max(0.25, options.XBannerGrommetEdgeCentimeters) / 2.54);

        if (fixedReturn > 0)
        {
            // The label is centered in the top return band and limited to 94% of the outer width
            // and 75% of the band height.
            MarkVisualFinish(Text(info, outerX + (outerWidth / 2), bottomY + height + (edgeReturn / 2), 12, 0, outerWidth * 0.94, edgeReturn * 0.75));
            if (sideReturn > 0)
            {
                // Signatures go in the side returns, rotated 90 degrees: the brand on the left and
                // the customer on the right.
                MarkVisualFinish(BrandSignatureAt(outerX + (sideReturn / 2), outerY + (outerHeight / 2), 90, options));
                if (HasCustomerSignature(options)) MarkVisualFinish(SignatureAt(outerX + outerWidth - (sideReturn / 2), outerY + (outerHeight / 2), 90, options.SignatureLogoPath));
            }
            else
            {
                // Without side returns, both signatures sit in the bottom band at 28% and 72% of
                // the outer width.
                MarkVisualFinish(BrandSignatureAt(outerX + (outerWidth * 0.28), outerY + (edgeReturn / 2), 0, options));
                if (HasCustomerSignature(options)) MarkVisualFinish(SignatureAt(outerX + (outerWidth * 0.72), outerY + (edgeReturn / 2), 0, options.SignatureLogoPath));
            }
        }
    }
}
