/*
 * Surrounds a selection with finishing marks by widening its bounds by the bleed on each side and
 * drawing shapes into that margin. Every shape created here goes through MarkVisualFinish. The
 * info text is rebuilt from the options and the measured sizes, so whatever the caller passed in
 * is discarded.
 */
using System;
using Corel.Interop.VGCore;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        /// <summary>
        /// Draws the finishing marks around the selection: bleed frame, optional artwork outline,
        /// rotated info text in the side bleeds, and signatures in the top and bottom bleeds. The
        /// incoming info value is always replaced.
        /// </summary>
        private void CloseCavalete(dynamic selection, JobOptions options, string info)
        {
            // A per-axis bleed falls back to the general bleed when unset and is divided by 2.54,
            // turning centimeters into the inch units the selection coordinates are combined with.
            double horizontalBleed =
                (options.HorizontalBleedCentimeters ?? options.BleedCentimeters) / 2.54;
            double verticalBleed =
                (options.VerticalBleedCentimeters ?? options.BleedCentimeters) / 2.54;
            // Bleed is added on both sides: a 10 wide selection with 0.5 bleed gives a frame 11
            // wide starting 0.5 further left.
            double left = selection.LeftX - horizontalBleed;
            double bottom = selection.BottomY - verticalBleed;
            double width = selection.SizeWidth + (horizontalBleed * 2d);
            double height = selection.SizeHeight + (verticalBleed * 2d);
            // Each size is floored at 0.01 and converted back to centimeters, so a zero-sized
            // selection still passes a positive value.
            info = BuildInfoText(
                options,
                Math.Max(0.01d, Convert.ToDouble(selection.SizeWidth)) * 2.54,
                Math.Max(0.01d, Convert.ToDouble(selection.SizeHeight)) * 2.54,
                Math.Max(0.01d, width) * 2.54,
                Math.Max(0.01d, height) * 2.54);

            MarkVisualFinish(Rectangle(
                left,
                bottom,
                width,
                height,
                true));

            if (options.AddArtworkLine)
            {
                MarkVisualFinish(Rectangle(
                    selection.LeftX,
                    selection.BottomY,
                    selection.SizeWidth,
                    selection.SizeHeight,
                    false));
            }
            // Side text is skipped when the strip is 0.04 or narrower (about 0.1 cm), e.g. a 0.5
            // cm bleed gives about 0.197 and is drawn; the same text is centred in both side
            // strips.
            if (horizontalBleed > 0.04d)
            {
                MarkVisualFinish(Text(
                    info,
                    left + (horizontalBleed / 2d),
                    bottom + (height / 2d),
                    8d,
                    90d,
                    height * 0.92d,
                    horizontalBleed * 0.8d));
                MarkVisualFinish(Text(
                    info,
                    left + width - (horizontalBleed / 2d),
                    bottom + (height / 2d),
                    8d,
                    90d,
                    height * 0.92d,
                    horizontalBleed * 0.8d));
            }

            if (verticalBleed > 0.04d)
            {
                // Centres of the top and bottom bleed strips, used to place the signatures.
                double topCenter = bottom + height - (verticalBleed / 2d);
                double bottomCenter = bottom + (verticalBleed / 2d);
                MarkVisualFinish(BrandSignatureAt(
                    left + (width / 2d),
                    topCenter,
                    0d,
                    options));
                // The bottom strip shows the customer logo when one is configured, otherwise a
                // second brand signature.
                MarkVisualFinish(HasCustomerSignature(options)
                    ? SignatureAt(
                        left + (width / 2d),
                        bottomCenter,
                        0d,
                        options.SignatureLogoPath)
                    : BrandSignatureAt(
                        left + (width / 2d),
                        bottomCenter,
                        0d,
                        options));
            }
        }
    }
}
