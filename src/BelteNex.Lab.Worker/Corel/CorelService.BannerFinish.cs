/*
 * Draws the finishing layout for a banner around the current selection, after optionally widening
 * it for fabric. It adds a bleed rectangle, two horizontal guide lines, a centered info text in
 * the top band and signature logos, each passed through MarkVisualFinish.
 */
using System;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void CloseBanner(dynamic selection, JobOptions options, string info)
    {
        // When the selection already has compensation, both margins are zero, so
        // ApplyFabricExtension is skipped.
        bool hasCompensation = HasFabricCompensation(selection);
        double extra = hasCompensation ? 0 : FabricExtraInches(options, ProductType.Banner);
        double sideExtra = hasCompensation ? 0 : FabricSideExtraInches(options, ProductType.Banner);
        // Bounds are read before the extension, so the outer edges are the original size plus the
        // extra margins.
        var left = Convert.ToDouble(selection.LeftX);
        var bottom = Convert.ToDouble(selection.BottomY);
        var top = Convert.ToDouble(selection.TopY);
        var width = Convert.ToDouble(selection.SizeWidth);
        if (extra > 0 || sideExtra > 0)
            ApplyFabricExtension(selection, options);

        // Centimeters become inches. With 4 cm, the bleed is 0.787 in and the guide lines sit
        // 0.394 in outside the outer edges.
        double bleedJobIn = options.BleedCentimeters / 2.0 / 2.54;
        double markIn = options.BleedCentimeters / 4.0 / 2.54;
        var outerLeft = left - sideExtra;
        var outerRight = left + width + sideExtra;
        var outerBottom = bottom - extra;
        var outerTop = top + extra;
        double x = outerLeft;
        double y = outerBottom - bleedJobIn;
        double fullW = outerRight - outerLeft;
        double fullH = outerTop - outerBottom + bleedJobIn * 2;
        // The sizes are passed in centimeters, each floored at 0.01 in, and the result replaces
        // the incoming info.
        info = BuildInfoText(options, Math.Max(0.01, width) * 2.54, Math.Max(0.01, top - bottom) * 2.54, Math.Max(0.01, fullW) * 2.54, Math.Max(0.01, fullH) * 2.54);
        MarkVisualFinish(Rectangle(x, y, fullW, fullH, true));
        MarkVisualFinish(Line(x, outerTop + markIn, x + fullW, outerTop + markIn));
        MarkVisualFinish(Line(x, outerBottom - markIn, x + fullW, outerBottom - markIn));

        double edgeOffsetIn = SignatureLogoEdgeOffsetInches;
        double signatureReserveIn = Math.Min(edgeOffsetIn + SignatureLogoEdgeOffsetInches, fullW / 2.0);
        double signatureVisualSizeIn = 0.8674015748031495;
        double signatureStartIn = x + (HasCustomerSignature(options)
            ? signatureReserveIn + signatureVisualSizeIn
            : 0.08);
        double signatureEndIn = x + fullW - (signatureReserveIn + signatureVisualSizeIn);
        double signatureFreeIn = signatureEndIn - signatureStartIn;
        // If logos leave under 28% of the width free, the text spans the middle 84% instead.
        if (signatureFreeIn < fullW * 0.28)
        {
            signatureStartIn = x + fullW * 0.08;
            signatureEndIn = x + fullW * 0.92;
            signatureFreeIn = signatureEndIn - signatureStartIn;
        }
        // The band runs from the top guide line up to the rectangle's top edge (outerTop + bleed).
        var bandCenterY = (outerTop + markIn + outerTop + bleedJobIn) / 2;
        MarkVisualFinish(Text(info, (signatureStartIn + signatureEndIn) / 2, bandCenterY, 15, 0, Math.Max(0.15, signatureFreeIn), Math.Max(0.10, bleedJobIn - markIn) * 0.85));
        if (HasCustomerSignature(options))
            MarkVisualFinish(SignatureAt(x + signatureReserveIn, bandCenterY, 0, options.SignatureLogoPath));
        // The brand logo is always placed at the right end.
        MarkVisualFinish(SignatureAt(x + fullW - signatureReserveIn, bandCenterY, 0, options.BrandSignatureLogoPath));
    }
}
