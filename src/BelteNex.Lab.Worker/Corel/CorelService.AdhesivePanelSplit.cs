/*
 * Cuts a selected shape into equal vertical strips for adhesive printing and spreads them apart
 * side by side. Each strip is a rectangle with a duplicate of the selection clipped inside it,
 * moved by its index times the step, overlap and gap. Every strip except the last gets a seam
 * guide and a rotated order label in its overlap band. The strips are then selected as one range.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void CreateAdhesivePanels(dynamic selection, JobOptions options, bool keepOriginal)
    {
        if (HasAdhesivePanels(selection)) return;
        double width = Convert.ToDouble(selection.SizeWidth);
        double height = Convert.ToDouble(selection.SizeHeight);
        double x = Convert.ToDouble(selection.LeftX);
        double y = Convert.ToDouble(selection.BottomY);
        if (width <= 0 || height <= 0) return;

        // Centimeter options are divided by 2.54, giving inches; a panel is never narrower than 1.
        double panelWidth = Math.Max(1d, options.AdhesivePanelWidthCentimeters / 2.54);
        double overlap = Math.Max(0, options.AdhesiveOverlapCentimeters / 2.54);
        // Example: width 10 and panel width 4 give ceil(2.5) = 3 parts; a single part returns
        // without creating anything.
        int partCount = Math.Max(1, (int)Math.Ceiling(width / panelWidth));
        if (partCount <= 1) return;

        // Parts share the width equally (10 / 3 ≈ 3.33), so step can be smaller than panelWidth.
        double step = width / partCount;
        // The gap is 2.5% of the width, clamped to 0.25–1.2; a width of 10 gives 0.25.
        double gap = Math.Max(0.25, Math.Min(1.2, width * 0.025));
        // When the original is kept, the strips sit one height plus gap below it.
        double baseY = keepOriginal ? y - height - gap : y;
        dynamic panelShapes = _app.CreateShapeRange();
        for (int i = 0; i < partCount; i++)
        {
            // The last part has no following neighbour, so it gets no overlap.
            bool partOverlap = i < partCount - 1 && overlap > 0.0;
            double partWidth = step + (partOverlap ? overlap : 0d);
            double partLeft = x + (step * i);
            double targetLeft = x + (i * (step + overlap + gap));

            dynamic part = _app.ActiveLayer.CreateRectangle2(partLeft, y, partWidth, height);
            part.Name = $"FP_ADESIVO_PARTE_{i + 1:00}_DE_{partCount:00}";
            part.Fill.ApplyNoFill();
            part.Outline.Width = 0.01;
            part.Outline.Color.CMYKAssign(0, 0, 0, 100);

            dynamic clone = selection.Duplicate();
            // Clipping the duplicate into the rectangle makes each part show only its own slice.
            clone.AddToPowerClip(part, false);
            try
            {
                part.Move(targetLeft - partLeft, baseY - y);
            }
            catch
            {
                part.LeftX = targetLeft;
                part.BottomY = baseY;
            }

            dynamic parts = _app.CreateShapeRange();
            parts.Add(part);

            if (partOverlap)
            {
                // The seam falls where the next part's own area begins, and the label is centred
                // in the overlap band.
                double seamX = targetLeft + step;
                AddSeamGuide(parts, seamX, baseY, height, true, options);
                dynamic text = Text($"{SafeOrder(options.OrderNumber)} - PARTE {i + 1:00}/{partCount:00}", seamX + overlap / 2d, baseY + height / 2, 8, 90, height * 0.86, Math.Max(0.05, overlap * 0.72));
                text.Name = $"FP_ADESIVO_IDENTIFICACAO_{i + 1:00}";
                StylePanelIdentification(text);
                parts.Add(text);
            }

            // Only parts with a seam and label are grouped.
            dynamic grouped = Convert.ToInt32(parts.Count) > 1 ? parts.Group() : part;
            grouped.Name = $"FP_ADESIVO_PARTE_{i + 1:00}_DE_{partCount:00}";
            panelShapes.Add(grouped);
        }

        if (!keepOriginal)
        {
            try
            {
                selection.Visible = false;
            }
            catch
            {
            }
        }

        if (Convert.ToInt32(panelShapes.Count) > 0)
        {
            panelShapes.CreateSelection();
        }
    }
}
