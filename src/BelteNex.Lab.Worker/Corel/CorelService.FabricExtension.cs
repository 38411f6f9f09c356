/*
 * Extends a selected CorelDRAW artwork for fabric products by placing strips beside its left and
 * right edges and above and below it, then merging them in through UnifyFabricCompensation. Side
 * strip depth comes from FabricSideExtraInches and top and bottom depth from FabricExtraInches.
 * Each strip reaches a small overlap into the artwork. Each strip is first requested from
 * TryCreateFabricExtensionStrip and, when that returns null, from CreateFabricFallbackStrip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using CorelDRAW = Corel.Interop.VGCore.Application;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Adds shrink-compensation strips around the selection and merges them into it; does
    /// nothing unless compensation is on and the product is Faixa or Baner.
    /// </summary>
    private void ApplyFabricExtension(dynamic selection, JobOptions options)
    {
        if (!options.FabricShrinkCompensation || (options.Product != ProductType.Faixa && options.Product != ProductType.Banner)) return;
        // AI-based compensation is rejected here; the message points callers to an asynchronous
        // routine instead.
        if (options.FabricUseAi) throw new InvalidOperationException("Use a rotina assincrona para compensacao com IA.");
        double widthInches = FabricExtraInches(options, options.Product);
        double heightInches = FabricSideExtraInches(options, options.Product);
        // The selection bounds are read once, before any strip exists, so every strip is
        // positioned against the original artwork.
        double originalLeft = Convert.ToDouble(selection.LeftX);
        double originalBottom = Convert.ToDouble(selection.BottomY);
        double originalWidth = Convert.ToDouble(selection.SizeWidth);
        double originalHeight = Convert.ToDouble(selection.SizeHeight);
        // Throws when the artwork has no positive size or when neither depth is positive, so at
        // least one pair of strips is always attempted.
        if (originalWidth <= 0 || originalHeight <= 0 || (widthInches <= 0 && heightInches <= 0)) throw new InvalidOperationException("A arte selecionada não possui tamanho válido para compensar.");
        var items = new List<dynamic>();

        if (options.Product == ProductType.Faixa)
        {
            if (heightInches > 0)
            {
                // The overlap is a quarter of the depth, capped at 0.03. A depth of 0.5 gives
                // 0.03, and a depth of 0.08 gives 0.02.
                double extension = Math.Min(heightInches * .25, .03);
                // The left strip starts heightInches left of the art and is heightInches plus the
                // overlap wide, so it ends the overlap inside the art. Its last two arguments are
                // -heightInches and 0.
                dynamic left = TryCreateFabricExtensionStrip(selection, originalLeft - heightInches, originalBottom, heightInches + extension, originalHeight, -heightInches, 0);
                if (left == null) left = CreateFabricFallbackStrip(originalLeft - heightInches, originalBottom, heightInches + extension, originalHeight);
                // The right strip starts the overlap inside the right edge. With left 0, width 10
                // and depth 0.5 it spans 9.97 to 10.5.
                dynamic right = TryCreateFabricExtensionStrip(selection, originalLeft + originalWidth - extension, originalBottom, heightInches + extension, originalHeight, heightInches, 0);
                if (right == null) right = CreateFabricFallbackStrip(originalLeft + originalWidth - extension, originalBottom, heightInches + extension, originalHeight);
                // A fallback strip can also be null; such strips are left out of the merge.
                if (left != null) items.Add(left);
                if (right != null) items.Add(right);
            }
            if (widthInches > 0)
            {
                double extension = Math.Min(widthInches * .25, .03);
                // The top strip begins the overlap below the top edge and reaches widthInches
                // above it.
                dynamic top = TryCreateFabricExtensionStrip(selection, originalLeft, originalBottom + originalHeight - extension, originalWidth, widthInches + extension, 0, widthInches);
                if (top == null) top = CreateFabricFallbackStrip(originalLeft, originalBottom + originalHeight - extension, originalWidth, widthInches + extension);
                // The bottom strip starts widthInches below the art and ends the overlap above its
                // bottom edge.
                dynamic bottom = TryCreateFabricExtensionStrip(selection, originalLeft, originalBottom - widthInches, originalWidth, widthInches + extension, 0, -widthInches);
                if (bottom == null) bottom = CreateFabricFallbackStrip(originalLeft, originalBottom - widthInches, originalWidth, widthInches + extension);
                if (top != null) items.Add(top);
                if (bottom != null) items.Add(bottom);
            }
        }
        else
        {
            // For Banner the strips are built with the same geometry as for Faixa.
            if (heightInches > 0)
            {
                double extension = Math.Min(heightInches * .25, .03);
                dynamic left = TryCreateFabricExtensionStrip(selection, originalLeft - heightInches, originalBottom, heightInches + extension, originalHeight, -heightInches, 0);
                if (left == null) left = CreateFabricFallbackStrip(originalLeft - heightInches, originalBottom, heightInches + extension, originalHeight);
                dynamic right = TryCreateFabricExtensionStrip(selection, originalLeft + originalWidth - extension, originalBottom, heightInches + extension, originalHeight, heightInches, 0);
                if (right == null) right = CreateFabricFallbackStrip(originalLeft + originalWidth - extension, originalBottom, heightInches + extension, originalHeight);
                if (left != null) items.Add(left);
                if (right != null) items.Add(right);
            }
            if (widthInches > 0)
            {
                double extension = Math.Min(widthInches * .25, .03);
                dynamic top = TryCreateFabricExtensionStrip(selection, originalLeft, originalBottom + originalHeight - extension, originalWidth, widthInches + extension, 0, widthInches);
                if (top == null) top = CreateFabricFallbackStrip(originalLeft, originalBottom + originalHeight - extension, originalWidth, widthInches + extension);
                dynamic bottom = TryCreateFabricExtensionStrip(selection, originalLeft, originalBottom - widthInches, originalWidth, widthInches + extension, 0, -widthInches);
                if (bottom == null) bottom = CreateFabricFallbackStrip(originalLeft, originalBottom - widthInches, originalWidth, widthInches + extension);
                if (top != null) items.Add(top);
                if (bottom != null) items.Add(bottom);
            }
        }

        // Called even when items is empty, which happens if every strip creation returned null.
        UnifyFabricCompensation(selection, items);
    }
}
