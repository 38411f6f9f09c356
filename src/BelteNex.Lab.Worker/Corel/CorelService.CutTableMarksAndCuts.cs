/*
 * Builds the cut-table layout: it counts how many items fit in a row, centers a finished row,
 * places registration marks around each page's items, and picks the cut passes and their CMYK
 * colors from the job options. Marks and cuts are computed by static methods from CutTableItem
 * records and JobOptions, in the same units as the item coordinates, which millimeters are divided
 * by 25.4 to reach. AddCutTableMarks and AddCutTableLines then draw them as shapes on the
 * application's active layer, through dynamic calls, and add each shape to the output collection
 * when one is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static int ColumnsThatFit(double usableWidth, double itemWidth, double gap)
    {
        if (itemWidth <= 0 || itemWidth > usableWidth) return 0;
        // Adding one gap to the width counts the trailing gap, since n items need only n-1 gaps:
        // usable 10, item 3, gap 0.5 gives floor(10.5/3.5) = 3 columns.
        return Math.Max(1, (int)Math.Floor((usableWidth + gap) / (itemWidth + gap)));
    }

    private static void CenterCutTableRow(
        List<(object Shape, CutTableItem Item)> placed,
        int startIndex,
        double rowRight,
        double startX,
        double usableWidth,
        bool enabled)
    {
        if (!enabled || startIndex >= placed.Count || rowRight <= startX) return;
        // The offset is half the leftover width, so a row spanning 7 of 10 usable units moves
        // right by 1.5.
        var offset = Math.Max(0, (usableWidth - (rowRight - startX)) / 2);
        if (offset <= 0) return;
        for (var index = startIndex; index < placed.Count; index++)
        {
            var row = placed[index];
            dynamic shape = row.Shape;
            shape.LeftX = Convert.ToDouble(shape.LeftX) + offset;
            // The record's X moves with the shape, so marks computed later from item positions
            // match what was drawn.
            placed[index] = (row.Shape, row.Item with { X = row.Item.X + offset });
        }
    }

    private static void TryRotateShape(object shape, double degrees)
    {
        // Any exception from the dynamic call is swallowed, so a shape that cannot rotate is left
        // as it is.
        try { ((dynamic)shape).Rotate(degrees); }
        catch { }
    }

    private static List<CutTableMark> CreateCutTableMarksForLayout(IReadOnlyList<CutTableItem> items, JobOptions options)
    {
        if (items.Count == 0) return [];

        // Millimeters become inches, with the diameter kept at 0.1 mm or more and the offset never
        // smaller than one diameter.
        var diameter = Math.Max(0.1, options.RegistrationMarkDiameterMillimeters) / 25.4;
        var offset = Math.Max(diameter, options.RegistrationMarkOffsetMillimeters / 25.4);
        var marks = new List<CutTableMark>();
        foreach (var pageItems in items.GroupBy(item => item.PageIndex))
        {
            var left = pageItems.Min(item => item.X);
            var top = pageItems.Min(item => item.Y);
            var right = pageItems.Max(item => item.X + item.Width);
            var bottom = pageItems.Max(item => item.Y + item.Height);
            // One mark sits diagonally outside each corner of the page's bounding box, one offset
            // away on both axes.
            marks.Add(new CutTableMark(left - offset, top - offset, diameter));
            marks.Add(new CutTableMark(right + offset, top - offset, diameter));
            marks.Add(new CutTableMark(left - offset, bottom + offset, diameter));
            marks.Add(new CutTableMark(right + offset, bottom + offset, diameter));

            if (!options.CutTableExtraMarks) continue;

            var spacing = Math.Max(1, options.CutTableExtraMarkSpacingCentimeters) / 2.54;
            var width = right - left;
            var height = bottom - top;
            // Extra marks run along the two longer sides. The loop stops a quarter spacing short
            // of the end so no mark crowds a corner: height 10, spacing 3 gives marks at +3, +6
            // and +9, because 9 < 9.25.
            if (height >= width)
            {
                for (var y = top + spacing; y < bottom - spacing * 0.25; y += spacing)
                {
                    marks.Add(new CutTableMark(left - offset, y, diameter));
                    marks.Add(new CutTableMark(right + offset, y, diameter));
                }
            }
            else
            {
                for (var x = left + spacing; x < right - spacing * 0.25; x += spacing)
                {
                    marks.Add(new CutTableMark(x, top - offset, diameter));
                    marks.Add(new CutTableMark(x, bottom + offset, diameter));
                }
            }
        }
        return marks;
    }

    private static List<CutTableCut> CreateCutTableCuts(JobOptions options)
    {
        var cuts = new List<CutTableCut>();
        if (options.CutTableHalfCutEnabled)
        {
            var color = CutColor(options.CutTableHalfCutColor);
            cuts.Add(new CutTableCut("KISS_CUT", options.CutTableHalfCutOffsetMillimeters, color.C, color.M, color.Y, color.K));
        }
        if (options.CutTableTotalCutEnabled)
        {
            var color = CutColor(options.CutTableTotalCutColor);
            cuts.Add(new CutTableCut("THROUGH_CUT", options.CutTableTotalCutOffsetMillimeters, color.C, color.M, color.Y, color.K));
        }
        // With neither cut enabled, one black through-cut at zero offset is still emitted, so the
        // list is never empty.
        if (cuts.Count == 0) cuts.Add(new CutTableCut("THROUGH_CUT", 0, 0, 0, 0, 100));
        return cuts;
    }

    private static (int C, int M, int Y, int K) CutColor(string value)
    {
        // An "r,g,b" triple is clamped to 0–255 and converted. Any other text is matched by name,
        // ignoring case, and an unknown name falls back to black.
        var normalized = (value ?? "").Trim();
        var parts = normalized.Split(',');
        if (parts.Length == 3
            && int.TryParse(parts[0], out var red)
            && int.TryParse(parts[1], out var green)
            && int.TryParse(parts[2], out var blue))
        {
            return RgbToCmyk(Math.Clamp(red, 0, 255), Math.Clamp(green, 0, 255), Math.Clamp(blue, 0, 255));
        }
        return normalized.ToLowerInvariant() switch
        {
            "vermelho" => (0, 100, 100, 0),
            "azul" => (100, 100, 0, 0),
            "verde" => (100, 0, 100, 0),
            "magenta" => (0, 100, 0, 0),
            _ => (0, 0, 0, 100)
        };
    }

    private static (int C, int M, int Y, int K) RgbToCmyk(int r, int g, int b)
    {
        double red = r / 255.0, green = g / 255.0, blue = b / 255.0;
        var k = 1 - Math.Max(red, Math.Max(green, blue));
        // Near-black returns pure K, which also avoids dividing by zero in 1 - k. For example,
        // (255,0,0) gives k = 0, c = 0, m = 1 and y = 1, which is (0,100,100,0).
        if (k >= 0.999) return (0, 0, 0, 100);
        var c = (1 - red - k) / (1 - k);
        var m = (1 - green - k) / (1 - k);
        var y = (1 - blue - k) / (1 - k);
        return ((int)Math.Round(c * 100), (int)Math.Round(m * 100), (int)Math.Round(y * 100), (int)Math.Round(k * 100));
    }
    
    private void AddCutTableMarks(IReadOnlyList<CutTableMark> marks, object? output)
    {
        foreach (var mark in marks)
        {
            var radius = mark.Diameter / 2;
            // Equal radii on both axes with a 0–360 arc draw a full circle centered on the mark
            // point.
            dynamic shape = _app.ActiveLayer.CreateEllipse2(mark.X, mark.Y, radius, radius, 0d, 360d, false);
            shape.Name = CutTableMarkName;
            shape.Outline.Width = 0;
            shape.Fill.UniformColor.CMYKAssign(0, 0, 0, 100);
            if (output is not null) ((dynamic)output).Add(shape);
        }
    }

    private void AddCutTableLines(IReadOnlyList<CutTableItem> items, object? output)
    {
        foreach (var item in items)
        {
            foreach (var cut in item.Cuts)
            {
                // Each item gets one rectangle line per cut pass, so two enabled cuts give two
                // outlines per item.
                var shape = CreateCutTableRectangleLine(item, cut);
                if (output is not null) ((dynamic)output).Add(shape);
            }
        }
    }
}
