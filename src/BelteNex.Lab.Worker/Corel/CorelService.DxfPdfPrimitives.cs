/*
 * Helpers that draw lines on the host's active layer and serialize geometry as DXF and PDF text.
 * The two line-drawing methods add each segment to a list carried in a ref context. The DXF
 * writers append group-code/value pairs to a shared StringBuilder and convert inch coordinates to
 * millimetres through Mm. The PDF helpers write ASCII to a stream and record each object's byte
 * offset by object number.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void DrawSegment(double x1, double y1, double x2, double y2, ref CreateUvFileCommandArgs b)
    {
        // Any failure while creating or styling the guide is swallowed, so that segment is skipped
        // and never added to the output.
        try
        {
            var seg = _app.ActiveLayer.CreateLineSegment(x1, y1, x2, y2);
            seg.Name = "FP_GUIA_DE_EMENDA";
            seg.Outline.Width = 0.004;
            seg.Outline.Color.CMYKAssign(b.guideColor.Item1, b.guideColor.Item2, b.guideColor.Item3, b.guideColor.Item4);
            b.output.Add(seg);
        }
        catch { }
    }

    private void DrawTraceLine(double x1, double y1, double x2, double y2, [Optional] double? lineWidth, ref TraceLineContext ctx)
    {
        var rect = _app.ActiveLayer.CreateLineSegment(x1, y1, x2, y2);
        // An explicit lineWidth wins; otherwise the context's stroke width is used.
        rect.Outline.Width = lineWidth.HasValue ? (object)lineWidth : ctx.stroke;
        rect.Outline.Color.CMYKAssign(0, 0, 0, 100);
        ctx.range.Add(rect);
    }

    private static void WriteDxfPair(string code, string value, ref DxfWriterState b)
    {
        b.sb.Append(code).Append('\n').Append(value).Append('\n');
    }

    /// <summary>
    /// Converts inches to millimetres with at most three decimals and a culture-independent '.',
    /// e.g. 1.5 gives "38.1".
    /// </summary>
    internal static string Mm(double value) => (value * 25.4d).ToString("0.###", CultureInfo.InvariantCulture);

    private static void WriteDxfLine(string layer, double x1, double y1, double x2, double y2, ref DxfWriterState b)
    {
        // Codes 10/20/30 hold the start point and 11/21/31 the end point, with Z always written as
        // 0.
        WriteDxfPair("0", "LINE", ref b);
        WriteDxfPair("8", layer, ref b);
        WriteDxfPair("10", Mm(x1), ref b);
        WriteDxfPair("20", Mm(y1), ref b);
        WriteDxfPair("30", "0", ref b);
        WriteDxfPair("11", Mm(x2), ref b);
        WriteDxfPair("21", Mm(y2), ref b);
        WriteDxfPair("31", "0", ref b);
    }

    private static void WriteDxfCircle(double x, double y, double radius, ref DxfWriterState b)
    {
        WriteDxfPair("0", "CIRCLE", ref b);
        WriteDxfPair("8", "REGISTRO", ref b);
        WriteDxfPair("10", Mm(x), ref b);
        WriteDxfPair("20", Mm(y), ref b);
        WriteDxfPair("30", "0", ref b);
        // Code 40 is the radius, converted to millimetres like the centre point.
        WriteDxfPair("40", Mm(radius), ref b);
    }

    private static void AppendAscii(string text, ref PdfWriterState b)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        b.stream.Write(bytes, 0, bytes.Length);
    }

    private static void SetPdfOffset(int number, ref PdfWriterState b)
    {
        while (b.offsets.Count <= number) b.offsets.Add(0L);
        // The offset is taken before the header is written, so it points at "N 0 obj". Gaps left
        // by out-of-order numbers stay 0.
        b.offsets[number] = b.stream.Position;
        AppendAscii($"{number} 0 obj\n", ref b);
    }

    private sealed partial class TickMarkDrawer
    {
        public int count;
        public CorelService service;

        internal void DrawEdgeTick(double x, double edgeY, bool fromBottom)
        {
            double length = 0.19685039370078738;
            // With edgeY 10, a bottom tick spans 10 to about 10.197, and a top tick spans about
            // 9.803 to 10.
            double startY = fromBottom ? edgeY : edgeY - length;
            double endY = fromBottom ? edgeY + length : edgeY;
            AddLine(x, startY, x, endY);
        }
    }
}
