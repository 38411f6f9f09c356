/*
 * Detects cut-table helper shapes in a COM shape range and writes a cut table to an ASCII DXF
 * file. The writer builds the header and entity sections in one StringBuilder through local
 * helpers. Each cut of each item becomes four LINE entities on the cut's layer, and each mark
 * becomes a CIRCLE on the REGISTRO layer.
 */
using System.Globalization;
using System.Text;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static bool HasCutTableHelpers(dynamic range)
    {
        // The range is indexed from 1, and Count is read again on every pass.
        for (var index = 1; index <= Convert.ToInt32(range.Count); index++)
        {
            if (IsCutTableHelper(range.Item(index))) return true;
        }
        return false;
    }

    /// <summary>
    /// Names match either helper name, ignoring case; any exception while reading Name counts as
    /// not a helper.
    /// </summary>
    private static bool IsCutTableHelper(dynamic shape)
    {
        try
        {
            var name = Convert.ToString(shape.Name);
            return string.Equals(name, CutTableMarkName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, CutTableLineName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static void WriteCutTableDxf(string file, IReadOnlyList<CutTableItem> items, IReadOnlyList<CutTableMark> marks)
    {
        var sb = new StringBuilder();
        // $INSUNITS 4 declares millimetres, so the inch coordinates are written times 25.4. If the
        // header says something other than what the coordinates are in, the cutter scales the job.
        Pair("0", "SECTION"); Pair("2", "HEADER"); Pair("9", "$INSUNITS"); Pair("70", "4"); Pair("0", "ENDSEC");
        Pair("0", "SECTION"); Pair("2", "ENTITIES");

        foreach (var item in items)
        {
            foreach (var cut in item.Cuts)
            {
                // Offsets are in millimetres and are divided by 25.4 to get inches, the unit of
                // the item coordinates. For example, a 3 mm offset becomes about 0.118.
                var offset = cut.OffsetMillimeters / 25.4;
                // The rectangle grows by the offset on every side: X 1 and Width 2 with a 3 mm
                // offset give left 0.882 and width 2.236.
                var left = item.X - offset;
                var top = item.Y - offset;
                var width = item.Width + offset * 2;
                var height = item.Height + offset * 2;

                // Each edge starts where the previous one ended, so the four lines close the
                // outline at its starting corner.
                DxfLine(cut.Layer, left, top, left + width, top);
                DxfLine(cut.Layer, left + width, top, left + width, top + height);
                DxfLine(cut.Layer, left + width, top + height, left, top + height);
                DxfLine(cut.Layer, left, top + height, left, top);
            }
        }

        // DXF circles take a radius (group 40), so the diameter is halved.
        foreach (var mark in marks) DxfCircle(mark.X, mark.Y, mark.Diameter / 2.0);

        Pair("0", "ENDSEC"); Pair("0", "EOF");
        File.WriteAllText(file, sb.ToString(), Encoding.ASCII);

        void Pair(string code, string value)
        {
            sb.AppendLine(code);
            sb.AppendLine(value);
        }

        void DxfLine(string layer, double x1, double y1, double x2, double y2)
        {
            Pair("0", "LINE"); Pair("8", layer);
            Pair("10", Mm(x1)); Pair("20", Mm(y1)); Pair("30", "0");
            Pair("11", Mm(x2)); Pair("21", Mm(y2)); Pair("31", "0");
        }

        void DxfCircle(double x, double y, double radius)
        {
            Pair("0", "CIRCLE"); Pair("8", "REGISTRO");
            Pair("10", Mm(x)); Pair("20", Mm(y)); Pair("30", "0");
            Pair("40", Mm(radius));
        }

        // Invariant culture keeps a dot as the decimal separator, and "0.###" trims trailing
        // zeros: 1.5 inches is written as 38.1.
        static string Mm(double inches) => (inches * 25.4).ToString("0.###", CultureInfo.InvariantCulture);
    }
}
