/*
 * Outlines a selected banner artwork for finishing: a bleed rectangle around it, an optional
 * artwork line, optional grommet marks, size text in the top and bottom bleed strips, and
 * signature logos in the side strips.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    void CloseLona(dynamic selection, JobOptions options, string info)
    {
        // Dividing by 2.54 turns centimeters into the selection's units; for example, 2.54 cm
        // gives a bleed of 1 on each side.
        double bleed = options.BleedCentimeters / 2.54;
        double x = selection.LeftX - bleed, y = selection.BottomY - bleed, width = selection.SizeWidth + bleed * 2, height = selection.SizeHeight + bleed * 2;
        // Overwrites the incoming info. Sizes are clamped to at least 0.01 and turned back into
        // centimeters: a width of 10 with a bleed of 1 gives 12, or 30.48 cm.
        info = BuildInfoText(options, Math.Max(0.01, Convert.ToDouble(selection.SizeWidth)) * 2.54, Math.Max(0.01, Convert.ToDouble(selection.SizeHeight)) * 2.54, Math.Max(0.01, width) * 2.54, Math.Max(0.01, height) * 2.54);
        MarkVisualFinish(Rectangle(x, y, width, height, true));
        if (options.AddArtworkLine) MarkVisualFinish(Rectangle(selection.LeftX, selection.BottomY, selection.SizeWidth, selection.SizeHeight, false));
        // The edge offset is at least 0.25 cm and the corner spacing at least 0.1 cm.
        if (options.GrommetSpacingCentimeters > 0) AddGrommetMarks(selection.LeftX,selection.BottomY,selection.SizeWidth,selection.SizeHeight,options.GrommetSpacingCentimeters/2.54,Math.Max(0.25,options.GrommetEdgeOffsetCentimeters)/2.54,options.LonaCornerReinforcementMarks,Math.Max(0.1,options.LonaCornerReinforcementSpacingCentimeters)/2.54);
        // The text is centred in the top bleed strip and bounded to 94% of the width and 80% of
        // the bleed.
        MarkVisualFinish(Text(info, x + width / 2, y + height - bleed / 2, 15, 0, width * .94, bleed * .8));
        MarkVisualFinish(Text(info, x + width / 2, y + bleed / 2, 15, 0, width * .94, bleed * .8));
        // Logos are drawn only when there is a bleed strip. The brand logo goes on the left; the
        // customer logo goes on the right only when HasCustomerSignature is true.
        if (bleed > 0) { MarkVisualFinish(LonaSignatureAt(x + bleed / 2, y + height / 2, options.BrandSignatureLogoPath)); if (HasCustomerSignature(options)) MarkVisualFinish(LonaSignatureAt(x + width - bleed / 2, y + height / 2, options.SignatureLogoPath)); }
    }
}
