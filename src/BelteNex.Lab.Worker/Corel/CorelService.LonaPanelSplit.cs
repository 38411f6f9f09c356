
/*
 * Cuts a selected artwork into a row or column of equal lona panels. Each panel is a rectangle
 * over one slice plus an overlap margin, holding a PowerClip copy of the whole selection. Each
 * panel is then moved so that neighbouring panels sit a gap apart. A panel followed by an overlap
 * also gets a seam guide and an order label, grouped with it. The original is either hidden or
 * kept, with the panels placed below it, and the new panels end up selected.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void CreateLonaPanels(dynamic selection, JobOptions options, bool keepOriginal)
    {
        // Centimeter options are divided by 2.54 below, so these sizes are treated as inches.
        double width = Convert.ToDouble(selection.SizeWidth);
        double height = Convert.ToDouble(selection.SizeHeight);
        double left = Convert.ToDouble(selection.LeftX);
        double bottom = Convert.ToDouble(selection.BottomY);

        if (width <= 0 || height <= 0)
            return;

        // Vertical puts panels side by side along X; otherwise they stack along Y, and
        // coveredWidth is the length being split.
        bool vertical = options.LonaPanelDirection == PanelDirection.Vertical;
        var coveredWidth = vertical ? width : height;
        var coveredHeight = vertical ? height : width;

        double panelSize = Math.Max(1.0, options.LonaPanelSizeCentimeters / 2.54);
        double overlap = Math.Max(0.0, options.LonaPanelOverlapCentimeters / 2.54);
        // Example: a 100 in split with a 100 cm (39.37 in) panel size gives ceil(2.54) = 3 panels
        // of 33.33 in. The 1 in floor on panel size keeps a zero option from making the count
        // huge.
        int count = Math.Max(1, (int)Math.Ceiling(coveredWidth / panelSize));

        // Para uma unica lona nao faz sentido clonar.
        if (count <= 1)
            return;

        double segment = coveredWidth / count;
        // The gap is 2.5% of the split length, clamped to 0.25–1.2 in; 100 in gives 2.5, clamped
        // to 1.2.
        double gap = Math.Max(0.25, Math.Min(1.2, coveredWidth * 0.025));
        // When the original is kept, strips go below it so they do not cover it: one height plus
        // the gap for side-by-side strips, the whole stack (overlaps and gaps included) for stacked ones.
        double baseBottom = keepOriginal ? bottom - (vertical ? height : height + (count - 1) * (overlap + gap)) - gap : bottom;
        dynamic result = _app.CreateShapeRange();
        for (int i = 0; i < count; i++)
        {
            // The last panel gets no overlap, so the slices end exactly at the far edge.
            bool includeOverlapAfter = i < count - 1 && overlap > 0;
            double panelLength = segment + (includeOverlapAfter ? overlap : 0.0);
            double panelStart = (vertical ? left : bottom) + segment * i;
            // Targets advance by segment + overlap + gap, so moved panels, each up to segment +
            // overlap long, sit at least a gap apart.
            double targetStart = (vertical ? left : baseBottom) + i * (segment + overlap + gap);
            double panelX = vertical ? panelStart : left;
            double panelY = vertical ? bottom : panelStart;
            dynamic panel = _app.ActiveLayer.CreateRectangle2(panelX, panelY, vertical ? panelLength : coveredHeight, vertical ? coveredHeight : panelLength);
            panel.Name = $"FP_LONA_PARTE_{i + 1:00}_DE_{count:00}";
            panel.Fill.ApplyNoFill();
            panel.Outline.Width = 0.01;
            panel.Outline.Color.CMYKAssign(0, 0, 0, 100);

            // The whole selection is clipped into a rectangle drawn at the slice's original
            // position, so only that slice shows.
            var clone = selection.Duplicate();
            clone.AddToPowerClip(panel, false);

            double targetX = vertical ? targetStart : left;
            double targetY = vertical ? baseBottom : targetStart;
            // Moving the container carries its clipped copy; if Move throws, the edge properties
            // are set directly.
            try { panel.Move(targetX - panelX, targetY - panelY); }
            catch { panel.LeftX = targetX; panel.BottomY = targetY; }

            dynamic parts = _app.CreateShapeRange();
            parts.Add(panel);

            if (includeOverlapAfter)
            {
                // Identificacao textual sobrescrita no tracado da lona para facilitar a montagem manual.
                double textX = vertical ? targetX + segment + overlap / 2.0 : targetX + width / 2;
                double textY = vertical ? targetY + height / 2 : targetY + segment + overlap / 2.0;
                double guideX = vertical ? targetX + segment : targetX;
                double guideY = vertical ? targetY : targetY + segment;
                AddSeamGuide(parts, guideX, guideY, vertical ? height : width, vertical, options);
                dynamic ident = Text(
                    $"{SafeOrder(options.OrderNumber)} - LONA {i + 1:00}/{count:00}",
                    textX,
                    textY,
                    8,
                    vertical ? 90 : 0,
                    (vertical ? height : width) * 0.86,
                    Math.Max(0.05, overlap * 0.72));
                ident.Name = $"FP_LONA_IDENTIFICACAO_{i + 1:00}";
                StylePanelIdentification(ident);
                parts.Add(ident);
            }

            // A lone panel is not grouped and keeps its own shape.
            dynamic panelGroup = Convert.ToInt32(parts.Count) > 1 ? parts.Group() : panel;
            panelGroup.Name = $"FP_LONA_PARTE_{i + 1:00}_DE_{count:00}";
            result.Add(panelGroup);
        }

        if (!keepOriginal)
        {
            // A failure to hide is ignored, leaving the original visible.
            try { selection.Visible = false; } catch { }
        }

        // Selection only happens when panels were made.
        if (Convert.ToInt32(result.Count) > 0) result.CreateSelection();
    }
}
