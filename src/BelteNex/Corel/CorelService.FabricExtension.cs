/*
 * Extends a selected artwork with strips past its edges for UV and DTF jobs when
 * FabricShrinkCompensation is on. ApplyFabricExtension reads the selection's position and size and
 * builds up to four strips. Each strip comes from TryCreateFabricExtensionStrip, or from
 * CreateFabricFallbackStrip when that returns null. The collected strips and the selection then go
 * to UnifyFabricCompensation.
 */
using BelteNex.Models;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void ApplyFabricExtension(dynamic selection, JobOptions options)
    {
        // The method returns without changes unless compensation is enabled and the product is UV
        // or DTF.
        if (!options.FabricShrinkCompensation || options.Product is not (ProductType.Uv or ProductType.Dtf))
        {
            return;
        }
        // The AI variant is refused here, so callers must use the asynchronous routine instead.
        if (options.FabricUseAi)
        {
            throw new InvalidOperationException("Use a rotina assincrona para compensacao com IA.");
        }

        // The horizontal extra sizes the top and bottom strips, and the vertical extra sizes the
        // left and right strips.
        double horizontalExtra = FabricExtraInches(options, options.Product);
        double verticalExtra = FabricSideExtraInches(options, options.Product);
        dynamic left = Convert.ToDouble(selection.LeftX);
        dynamic bottom = Convert.ToDouble(selection.BottomY);
        dynamic width = Convert.ToDouble(selection.SizeWidth);
        dynamic height = Convert.ToDouble(selection.SizeHeight);
        // The method throws if the art has no area or if neither extra is positive. A single
        // positive extra is enough to continue.
        if (width <= 0 || height <= 0 || (horizontalExtra <= 0 && verticalExtra <= 0))
        {
            throw new InvalidOperationException("A arte selecionada nao possui tamanho valido para compensar.");
        }

        var extensionObjects = new List<dynamic>();
        if (options.Product == ProductType.Uv)
        {
            if (verticalExtra > 0)
            {
                // The strip overlaps the art by a quarter of the extra, capped at 0.03. For
                // example, an extra of 0.2 gives min(0.05, 0.03) = 0.03, so the left strip starts
                // at left - 0.2 and is 0.23 wide.
                double side = Math.Min(verticalExtra * 0.25, 0.03);
                // The last two arguments are the offset applied to the strip content, here shifted
                // outward by the full extra to the left.
                dynamic? leftStrip = TryCreateFabricExtensionStrip(selection, left - verticalExtra, bottom, verticalExtra + side, height, -verticalExtra, 0)
                    ?? CreateFabricFallbackStrip(left - verticalExtra, bottom, verticalExtra + side, height);
                // The right strip starts side units inside the art's right edge, so it covers the
                // same overlap mirrored.
                dynamic? rightStrip = TryCreateFabricExtensionStrip(selection, left + width - side, bottom, verticalExtra + side, height, verticalExtra, 0)
                    ?? CreateFabricFallbackStrip(left + width - side, bottom, verticalExtra + side, height);
                // A strip is skipped only if both the creation attempt and the fallback return
                // null.
                if (leftStrip is not null) extensionObjects.Add(leftStrip);
                if (rightStrip is not null) extensionObjects.Add(rightStrip);
            }
            if (horizontalExtra > 0)
            {
                double side = Math.Min(horizontalExtra * 0.25, 0.03);
                // The top strip starts side units below the art's top edge and extends
                // horizontalExtra above it.
                dynamic? topStrip = TryCreateFabricExtensionStrip(selection, left, bottom + height - side, width, horizontalExtra + side, 0, horizontalExtra)
                    ?? CreateFabricFallbackStrip(left, bottom + height - side, width, horizontalExtra + side);
                dynamic? bottomStrip = TryCreateFabricExtensionStrip(selection, left, bottom - horizontalExtra, width, horizontalExtra + side, 0, -horizontalExtra)
                    ?? CreateFabricFallbackStrip(left, bottom - horizontalExtra, width, horizontalExtra + side);
                if (topStrip is not null) extensionObjects.Add(topStrip);
                if (bottomStrip is not null) extensionObjects.Add(bottomStrip);
            }
            // UnifyFabricCompensation receives whatever strips were collected, which may be an
            // empty list.
            UnifyFabricCompensation(selection, extensionObjects);
            return;
        }

        // The DTF path runs the same strip geometry and unification as the UV path.
        if (verticalExtra > 0)
        {
            double side = Math.Min(verticalExtra * 0.25, 0.03);
            dynamic? leftStrip = TryCreateFabricExtensionStrip(selection, left - verticalExtra, bottom, verticalExtra + side, height, -verticalExtra, 0)
                ?? CreateFabricFallbackStrip(left - verticalExtra, bottom, verticalExtra + side, height);
            dynamic? rightStrip = TryCreateFabricExtensionStrip(selection, left + width - side, bottom, verticalExtra + side, height, verticalExtra, 0)
                ?? CreateFabricFallbackStrip(left + width - side, bottom, verticalExtra + side, height);
            if (leftStrip is not null) extensionObjects.Add(leftStrip);
            if (rightStrip is not null) extensionObjects.Add(rightStrip);
        }
        if (horizontalExtra > 0)
        {
            double side = Math.Min(horizontalExtra * 0.25, 0.03);
            dynamic? topStrip = TryCreateFabricExtensionStrip(selection, left, bottom + height - side, width, horizontalExtra + side, 0, horizontalExtra)
                ?? CreateFabricFallbackStrip(left, bottom + height - side, width, horizontalExtra + side);
            dynamic? bottomStrip = TryCreateFabricExtensionStrip(selection, left, bottom - horizontalExtra, width, horizontalExtra + side, 0, -horizontalExtra)
                ?? CreateFabricFallbackStrip(left, bottom - horizontalExtra, width, horizontalExtra + side);
            if (topStrip is not null) extensionObjects.Add(topStrip);
            if (bottomStrip is not null) extensionObjects.Add(bottomStrip);
        }
        // The selection and any created strips are handed over together, the same as in the UV
        // branch.
        UnifyFabricCompensation(selection, extensionObjects);
    }
}
