/*
 * Detects cut-table helper shapes by name in a COM shape range and writes a cut-table DXF. Item
 * and mark coordinates arrive in inches and are scaled to millimeters only when formatted, so all
 * geometry math stays in inches. Each cut of an item becomes a closed four-line rectangle grown by
 * its offset, and each mark becomes a circle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static bool HasCutTableHelpers(dynamic range)
    {
        // Range items are indexed from 1 through Count inclusive, so an empty range returns false.
        for (int index = 1; index <= Convert.ToInt32(range.Count); index++)
        {
            if (IsCutTableHelper(range.Item(index)))
                return true;
        }
        return false;
    }

    private static bool IsCutTableHelper(dynamic shape)
    {
        try
        {
            string name = Convert.ToString(shape.Name);
            return String.Equals(name, CutTableMarkName, StringComparison.OrdinalIgnoreCase)
                || String.Equals(name, CutTableLineName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any failure reading the name, such as a shape without one, counts as not a helper.
            return false;
        }
    }

    private static void WriteCutTableDxf(string file, IReadOnlyList<CutTableItem> items, IReadOnlyList<CutTableMark> marks)
    {
        // Converts inches to millimeters with up to three decimals and a dot separator, so 1.5
        // becomes "38.1".
        static string N(double value) => (value * 25.4).ToString("0.###", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        void Pair(string code, string value) => sb.Append(code).Append('\n').Append(value).Append('\n');
        void Line(string layer, double x1, double y1, double x2, double y2)
        {
            Pair("0", "LINE");
            Pair("8", layer);
            Pair("10", N(x1)); Pair("20", N(y1)); Pair("30", "0");
            Pair("11", N(x2)); Pair("21", N(y2)); Pair("31", "0");
        }
        void Circle(double x, double y, double radius)
        {
            Pair("0", "CIRCLE");
            Pair("8", "REGISTRO");
            Pair("10", N(x)); Pair("20", N(y)); Pair("30", "0");
            Pair("40", N(radius));
        }
        Pair("0", "SECTION");
        Pair("2", "HEADER");
        Pair("9", "$INSUNITS");
        Pair("70", "4"); // Milimetros, para o importador de mesa de corte.
        Pair("0", "ENDSEC");
        Pair("0", "SECTION");
        Pair("2", "ENTITIES");
        foreach (CutTableItem item in items)
        {
            foreach (CutTableCut cut in item.Cuts)
            {
                // The offset is turned into inches to match the item. For example, 2.54 mm gives
                // 0.1, so X=1 and Width=2 yield lines from 0.9 to 3.1, written as 22.86 and 78.74.
                double offset = cut.OffsetMillimeters / 25.4;
                double x = item.X - offset, y = item.Y - offset;
                double w = item.Width + offset * 2, h = item.Height + offset * 2;
                Line(cut.Layer, x, y, x + w, y); Line(cut.Layer, x + w, y, x + w, y + h);
                Line(cut.Layer, x + w, y + h, x, y + h); Line(cut.Layer, x, y + h, x, y);
            }
        }
        foreach (CutTableMark mark in marks) Circle(mark.X, mark.Y, mark.Diameter / 2);
        Pair("0", "ENDSEC");
        Pair("0", "EOF");
        // Encoding.ASCII writes any non-ASCII character in a layer name as '?'.
        File.WriteAllText(file, sb.ToString(), Encoding.ASCII);
    }
}
