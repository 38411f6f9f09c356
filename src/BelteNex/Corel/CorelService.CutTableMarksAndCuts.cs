/*
 * Lays out items for a cut table and draws the marks and cut lines it needs on the host
 * application's active layer. ColumnsThatFit and CenterCutTableRow work out row placement and keep
 * each placed shape and its recorded position in step. CreateCutTableMarksForLayout and
 * CreateCutTableCuts build marks and cut definitions as plain data first. CutColor turns an option
 * string into CMYK values for the cuts. AddCutTableMarks and AddCutTableLines then turn that data
 * into shapes and add them to an optional output collection.
 */
using System.Runtime.InteropServices;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// For n items to fit, n*item + (n-1)*gap must not exceed the usable width, so n =
    /// floor((usable+gap)/(item+gap)); e.g. usable 10, item 3, gap 0.5 gives 10.5/3.5 = 3. An item
    /// that is too wide, or has no positive width, gives 0.
    /// </summary>
    private static int ColumnsThatFit(double usableWidth, double itemWidth, double gap)
    {
        if (itemWidth <= 0 || itemWidth > usableWidth)
        {
            return 0;
        }

        return Math.Max(1, (int)Math.Floor((usableWidth + gap) / (itemWidth + gap)));
    }

    /// <summary>
    /// Shifts every entry from startIndex to the end of the list right by half the leftover width.
    /// For example, usable 10 with a row spanning 7 gives an offset of 1.5.
    /// </summary>
    private static void CenterCutTableRow(List<(dynamic Shape, CutTableItem Data)> placed, int startIndex, double rowRight, double startX, double usableWidth, bool enabled)
    {
        if (!enabled || startIndex >= placed.Count || rowRight <= startX)
        {
            return;
        }

        double rowWidth = rowRight - startX;
        double offset = Math.Max(0, (usableWidth - rowWidth) / 2);
        if (offset <= 0)
        {
            return;
        }

        for (int index = startIndex; index < placed.Count; index++)
        {
            (dynamic shape, CutTableItem data) = placed[index];
            shape.LeftX = Convert.ToDouble(shape.LeftX) + offset;
            // The stored X is updated with the shape's position so later bounding-box and mark
            // calculations see the centered layout.
            placed[index] = (shape, data with { X = data.X + offset });
        }
    }

    /// <summary>
    /// Any exception from Rotate is swallowed, so a failed rotation leaves the shape as it was and
    /// the layout goes on.
    /// </summary>
    private static void TryRotateShape(dynamic shape, double degrees)
    {
        try
        {
            shape.Rotate(degrees);
        }
        catch
        {
        }
    }

    private static List<CutTableMark> CreateCutTableMarksForLayout(IReadOnlyList<CutTableItem> items, JobOptions options)
    {
        if (items.Count == 0)
        {
            return [];
        }

        // Millimetres are divided by 25.4 to get inches. The offset is at least one mark diameter,
        // which keeps each mark centre at least that far outside the items' bounding box.
        double markDiameter = System.Math.Max(0.1, options.RegistrationMarkDiameterMillimeters) / 25.4;
        double safeOffset = System.Math.Max(markDiameter, options.RegistrationMarkOffsetMillimeters / 25.4);
        var marks = new List<CutTableMark>();

        // Each page gets four corner marks around the bounding box of its own items.
        foreach (var pageGroup in items.GroupBy(item => item.PageIndex))
        {
            double left = pageGroup.Min(item => item.X);
            double bottom = pageGroup.Min(item => item.Y);
            double right = pageGroup.Max(item => item.X + item.Width);
            double top = pageGroup.Max(item => item.Y + item.Height);

            marks.Add(new CutTableMark(left - safeOffset, bottom - safeOffset, markDiameter));
            marks.Add(new CutTableMark(right + safeOffset, bottom - safeOffset, markDiameter));
            marks.Add(new CutTableMark(left - safeOffset, top + safeOffset, markDiameter));
            marks.Add(new CutTableMark(right + safeOffset, top + safeOffset, markDiameter));

            if (options.CutTableExtraMarks)
            {
                // Centimetres are converted to inches, with a 1 cm minimum. Extra marks run along
                // the longer side. The loop stops a quarter spacing short of the far edge so no
                // extra mark lands nearly on a corner mark; e.g. a height of 10 with spacing 4
                // adds pairs only at bottom+4 and bottom+8.
                double spacing = System.Math.Max(1, options.CutTableExtraMarkSpacingCentimeters) / 2.54;
                double width = right - left;
                double height = top - bottom;

                if (height >= width)
                {
                    for (double y = bottom + spacing; y < top - spacing * 0.25; y += spacing)
                    {
                        marks.Add(new CutTableMark(left - safeOffset, y, markDiameter));
                        marks.Add(new CutTableMark(right + safeOffset, y, markDiameter));
                    }
                }
                else
                {
                    for (double x = left + spacing; x < right - spacing * 0.25; x += spacing)
                    {
                        marks.Add(new CutTableMark(x, bottom - safeOffset, markDiameter));
                        marks.Add(new CutTableMark(x, top + safeOffset, markDiameter));
                    }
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
            var halfColor = CutColor(options.CutTableHalfCutColor);
            cuts.Add(new CutTableCut("KISS_CUT", options.CutTableHalfCutOffsetMillimeters, halfColor.Cyan, halfColor.Magenta, halfColor.Yellow, halfColor.Black));
        }
        if (options.CutTableTotalCutEnabled)
        {
            var totalColor = CutColor(options.CutTableTotalCutColor);
            cuts.Add(new CutTableCut("THROUGH_CUT", options.CutTableTotalCutOffsetMillimeters, totalColor.Cyan, totalColor.Magenta, totalColor.Yellow, totalColor.Black));
        }
        // If neither cut is enabled, one through cut with zero offset in solid black is added, so
        // the list is never empty.
        if (cuts.Count == 0)
        {
            cuts.Add(new CutTableCut("THROUGH_CUT", 0, 0, 0, 0, 100));
        }

        return cuts;
    }

    /// <summary>
    /// An "r,g,b" triple is clamped per channel and converted. Any other text is matched by name
    /// after trimming and lowercasing. Null, empty or unknown values give black.
    /// </summary>
    private static (int Cyan, int Magenta, int Yellow, int Black) CutColor(string value)
    {
        string normalized = (value ?? "").Trim();
        string[] rgb = normalized.Split(',');
        if (rgb.Length == 3 &&
            int.TryParse(rgb[0], out int r) &&
            int.TryParse(rgb[1], out int g) &&
            int.TryParse(rgb[2], out int b))
        {
            return RgbToCmyk(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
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

    private static (int Cyan, int Magenta, int Yellow, int Black) RgbToCmyk(int r, int g, int b)
    {
        double red = r / 255d;
        double green = g / 255d;
        double blue = b / 255d;
        double black = 1 - Math.Max(red, Math.Max(green, blue));
        // Near-black input returns early because 1 - black would be about zero in the divisions
        // below. For example, (255,0,0) gives black 0 and the result (0,100,100,0).
        if (black >= 0.999)
        {
            return (0, 0, 0, 100);
        }

        double cyan = (1 - red - black) / (1 - black);
        double magenta = (1 - green - black) / (1 - black);
        double yellow = (1 - blue - black) / (1 - black);
        return ((int)Math.Round(cyan * 100), (int)Math.Round(magenta * 100), (int)Math.Round(yellow * 100), (int)Math.Round(black * 100));
    }

    private void AddCutTableMarks(IReadOnlyList<CutTableMark> marks, dynamic? output)
    {
        foreach (var mark in marks)
        {
            double radius = mark.Diameter / 2;
            // Each mark becomes a circle of half its diameter, with no outline and a solid black
            // fill, named so mark shapes can be told apart.
            dynamic shape = _app.ActiveLayer.CreateEllipse2(mark.X, mark.Y, radius, radius, 0, 360, false);
            shape.Name = CutTableMarkName;
            shape.Outline.Width = 0;
            shape.Fill.UniformColor.CMYKAssign(0, 0, 0, 100);
            output?.Add(shape);
        }
    }

    private void AddCutTableLines(IReadOnlyList<CutTableItem> items, dynamic? output)
    {
        // One line shape is made for each cut of each item, in item order and then cut order.
        foreach (CutTableItem item in items)
        {
            foreach (CutTableCut cut in item.Cuts)
            {
                dynamic line = CreateCutTableRectangleLine(item, cut);
                output?.Add(line);
            }
        }
    }
}
