/*
 * Draws finishing marks around a selection: a frame enlarged by the bleed, an optional artwork
 * outline, the info text in each margin wide enough for it, and the signatures. Every created
 * shape goes through MarkVisualFinish.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Equals 2 cm in inches (2 / 2.54).
    /// </summary>
    private const double SignatureLogoEdgeOffsetInches = 0.7874015748031495;

    private void CloseCavalete(dynamic selection, JobOptions options, string info)
    {
        // Per-axis bleed falls back to the shared bleed; 0.5 cm becomes about 0.197 in.
        var visualLeftInches = (options.HorizontalBleedCentimeters ?? options.BleedCentimeters) / 2.54;
        var visualBottomInches = (options.VerticalBleedCentimeters ?? options.BleedCentimeters) / 2.54;
        // The frame extends the selection by the bleed on every side, so width grows by twice the
        // horizontal bleed.
        double x = selection.LeftX - visualLeftInches, y = selection.BottomY - visualBottomInches, width = selection.SizeWidth + visualLeftInches * 2, height = selection.SizeHeight + visualBottomInches * 2;
        MarkVisualFinish(Rectangle(x, y, width, height, true));
        if (options.AddArtworkLine)
        {
            MarkVisualFinish(Rectangle(selection.LeftX, selection.BottomY, selection.SizeWidth, selection.SizeHeight, false));
        }
        // Side labels need a margin above 0.04 in; they are centered in it and rotated 90 degrees.
        if (visualLeftInches > 0.04)
        {
            MarkVisualFinish(Text(info, x + visualLeftInches / 2, y + height / 2, 15, 90, visualLeftInches * .8, height * .92));
            MarkVisualFinish(Text(info, x + width - visualLeftInches / 2, y + height / 2, 15, 90, visualLeftInches * .8, height * .92));
        }
        if (visualBottomInches > 0.04)
        {
            MarkVisualFinish(Text(info, x + width / 2, y + height - visualBottomInches / 2, 15, 0, width * .94, visualBottomInches * .8));
            MarkVisualFinish(Text(info, x + width / 2, y + visualBottomInches / 2, 15, 0, width * .94, visualBottomInches * .8));
        }
        // The customer logo is inset 0.08 in plus 2 cm from the left edge; the brand signature is
        // always added.
        if (HasCustomerSignature(options)) MarkVisualFinish(SignatureAt(x + 0.08 + SignatureLogoEdgeOffsetInches, y + height - 0.08 - 0.22, 0, options.SignatureLogoPath));
        MarkVisualFinish(Signature(x, y, width, height, options.BrandSignatureLogoPath));
    }
}
