/*
 * Draws an unfilled rectangle outline around a cut-table item, enlarged by the cut's offset, and
 * adds every page shape accepted by IsCutTableHelper to a caller's range.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private dynamic CreateCutTableRectangleLine(CutTableItem item, CutTableCut cut)
    {
        // Millimetres to inches, e.g. 5 mm gives about 0.197, so a 2-wide item grows to about
        // 2.394.
        var offset = cut.OffsetMillimeters / 25.4;
        var left = item.X - offset;
        var top = item.Y - offset;
        var width = item.Width + offset * 2;
        var height = item.Height + offset * 2;
        dynamic line = _app.ActiveLayer.CreateRectangle2(left, top, width, height);
        line.Name = CutTableLineName;
        line.Fill.ApplyNoFill();
        line.Outline.Width = 0.003;
        line.Outline.Color.CMYKAssign(cut.C, cut.M, cut.Y, cut.K);
        return line;
    }

    private void AddHelperShapesToRange(dynamic range)
    {
        dynamic all = _app.ActivePage.Shapes.All;
        // The shape collection is indexed from 1, so the loop runs through Count inclusive.
        for (var index = 1; index <= Convert.ToInt32(all.Count); index++)
        {
            dynamic shape = all.Item(index);
            if (IsCutTableHelper(shape))
            {
                range.Add(shape);
            }
        }
    }
}
