/*
 * Draws the finishing marks for a banner (faixa) around the current selection, working in inches.
 * It widens the artwork box by any fabric allowance, adds a side band on the left and right, and
 * draws an outer rectangle and a fold line in each band. Rotated job info is then placed in both
 * bands, with the brand signature on the left and an optional customer signature on the right,
 * followed by any extra wood marks.
 */
using System;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        private void CloseFaixa(dynamic selection, JobOptions options, string info)
        {
            // When the selection already carries fabric compensation, both allowances become zero
            // so the extra fabric is not added a second time.
            var compensated = HasFabricCompensation(selection);
            var fabric = compensated ? 0d : FabricExtraInches(options, ProductType.Faixa);
            var fabricSide = compensated ? 0d : FabricSideExtraInches(options, ProductType.Faixa);
            // Bounds are read before ApplyFabricExtension runs, and the fabric box is then derived
            // from these original edges by arithmetic.
            double left = Convert.ToDouble(selection.LeftX), right = Convert.ToDouble(selection.RightX);
            double bottom = Convert.ToDouble(selection.BottomY), top = Convert.ToDouble(selection.TopY);
            double height = Convert.ToDouble(selection.SizeHeight);
            if (fabric > 0 || fabricSide > 0) ApplyFabricExtension(selection, options);
            // Each band is half the bleed, and the fold sits at a quarter of it, midway across the
            // band; for example, 4 cm of bleed gives a band of about 0.787 in and a fold of about
            // 0.394 in.
            double bandWidth = options.BleedCentimeters / 2d / 2.54;
            double fold = options.BleedCentimeters / 4d / 2.54;
            double artworkLeft = left - fabricSide, artworkRight = right + fabricSide;
            double artworkBottom = bottom - fabric, artworkTop = top + fabric;
            double bandLeft = artworkLeft - bandWidth;
            double totalWidth = artworkRight - artworkLeft + bandWidth * 2d;
            double artworkHeight = artworkTop - artworkBottom;
            // Overwrites the info argument with sizes in centimetres, each clamped to at least
            // 0.01 in, giving the original width and height plus the finished width with bands.
            info = BuildInfoText(options, Math.Max(0.01, right - left) * 2.54, Math.Max(0.01, height) * 2.54, Math.Max(0.01, totalWidth) * 2.54, Math.Max(0.01, artworkHeight) * 2.54);
            TryMarkVisualFinish(() => Rectangle(bandLeft, artworkBottom, totalWidth, artworkHeight, true));
            TryMarkVisualFinish(() => Line(artworkLeft - fold, artworkBottom, artworkLeft - fold, artworkBottom + artworkHeight));
            TryMarkVisualFinish(() => Line(artworkRight + fold, artworkBottom, artworkRight + fold, artworkBottom + artworkHeight));
            double bandTextWidth = Math.Max(0.1, bandWidth - fold);
            // The text is centred between the band's outer edge and the fold line.
            double leftTextX = (artworkLeft - bandWidth + artworkLeft - fold) / 2;
            double rightTextX = (artworkRight + fold + artworkRight + bandWidth) / 2;
            double signatureMargin = SignatureLogoEdgeOffsetInches;
            // The signature sits at most twice the edge offset above the artwork bottom, falling
            // to height minus the offset on short artwork but never below one offset.
            double signatureOffsetY = Math.Min(signatureMargin + SignatureLogoEdgeOffsetInches, Math.Max(SignatureLogoEdgeOffsetInches, artworkHeight - SignatureLogoEdgeOffsetInches));
            // Each call is given a second variant with tighter size limits (0.82/0.75 instead of
            // 0.92/0.85).
            TryMarkVisualFinish(
                () => Text(info, leftTextX, artworkBottom + artworkHeight / 2d, 15, 90, artworkHeight * 0.92, bandTextWidth * 0.85),
                () => Text(info, leftTextX, artworkBottom + artworkHeight / 2d, 15, 90, artworkHeight * 0.82, bandTextWidth * 0.75));
            TryMarkVisualFinish(
                () => BrandSignatureAt(leftTextX, artworkBottom + signatureOffsetY, 90, options),
                () => Text("BELTENEX APP", leftTextX, artworkBottom + signatureOffsetY, 7, 90, bandTextWidth * 0.85, Math.Min(SignatureLogoWidthInches, artworkHeight * 0.82)));
            TryMarkVisualFinish(
                () => Text(info, rightTextX, artworkBottom + artworkHeight / 2d, 15, 90, artworkHeight * 0.92, bandTextWidth * 0.85),
                () => Text(info, rightTextX, artworkBottom + artworkHeight / 2d, 15, 90, artworkHeight * 0.82, bandTextWidth * 0.75));
            // The customer signature mirrors the brand signature, placed the same distance down
            // from the top.
            if (HasCustomerSignature(options))
                TryMarkVisualFinish(
                    () => SignatureAt(rightTextX, artworkBottom + artworkHeight - signatureOffsetY, 90, options.SignatureLogoPath),
                    () => Text("BELTENEX APP", rightTextX, artworkBottom + artworkHeight - signatureOffsetY, 7, 90, bandTextWidth * 0.85, Math.Min(SignatureLogoWidthInches, artworkHeight * 0.82)));
            // The width passed excludes both side bands.
            AddFaixaAdditionalWoodMarksIfNeeded(options, artworkLeft, artworkBottom, artworkRight - artworkLeft, artworkHeight);
        }
    }
}
