/*
 * Builds a named cut outline around the current selection. The selection is traced into a solid
 * silhouette, its pieces are welded into one shape, and a boundary is drawn around it. Helper
 * shapes are deleted, inner subpaths are removed, and the outline gets a magenta stroke. If a
 * nonzero offset is set, the outline is replaced by one piece of a contour drawn inside or outside
 * it. Last, the fill is set from the options.
 */
using System.IO.Compression;
using System.Text.Json;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private object CreateCutContour(dynamic selection, JobOptions options)
    {
        var temporaryShapes = new List<object>();
        var silhouette = CreateSolidMaskTrace(selection, temporaryShapes);
        // An empty trace throws here, so the weld loop below always has a first piece to start
        // from.
        if (System.Convert.ToInt32(silhouette.Count) == 0) throw new InvalidOperationException("Não foi possível identificar a silhueta da seleção.");
        // If ungrouping fails, the traced range is used as it is.
        try { silhouette = silhouette.UngroupAllEx(); } catch { }
        var connectedShapes = new List<object>();
        // Shape collections are indexed from 1 up to Count.
        for (var index = 1; index <= System.Convert.ToInt32(silhouette.Count); index++) connectedShapes.Add(silhouette.Item(index));
        dynamic joinedSilhouette = connectedShapes[0];
        for (var index = 1; index < connectedShapes.Count; index++)
        {
            // If Weld throws, the outline and the piece are combined instead. If both fail, the
            // piece stays out of the outline.
            try { joinedSilhouette = joinedSilhouette.Weld(connectedShapes[index], false, false); } catch { try { var pair = _app.CreateShapeRange(); pair.Add(joinedSilhouette); pair.Add(connectedShapes[index]); joinedSilhouette = pair.Combine(); } catch { } }
        }
        // The boundary is taken around the centre of the joined silhouette's range.
        var shapeRange = _app.CreateShapeRange();
        shapeRange.Add(joinedSilhouette);
        var centerX = System.Convert.ToDouble(shapeRange.CenterX);
        var centerY = System.Convert.ToDouble(shapeRange.CenterY);
        var cutOutline = shapeRange.CreateBoundary(centerX, centerY, true, false);
        foreach (dynamic temporaryShape in temporaryShapes)
        {
            try { temporaryShape.Delete(); } catch { }
        }
        try
        {
            joinedSilhouette.Delete();
        }
        catch { }
        // Inner subpaths are removed so the outline keeps only the outer path.
        RemoveInteriorSubpaths(cutOutline);
        cutOutline.Name = "FACA_CORTE";
        cutOutline.Fill.ApplyNoFill();
        // Millimetres become inches with a floor of 0.001 in. For example, 0.5 mm gives about
        // 0.0197 in, and zero or a negative value gives 0.001.
        cutOutline.Outline.Width = Math.Max(0.001, options.ContourThicknessMillimeters / 25.4);
        cutOutline.Outline.Color.CMYKAssign(0, 100, 0, 0);
        var offsetInches = Math.Abs(options.ContourOffsetMillimeters) / 25.4;
        // Offsets of 0.00001 in or less skip the contour and keep the plain boundary.
        if (offsetInches > 1e-05)
        {
            var cutMagenta = _app.CreateColor();
            cutMagenta.CMYKAssign(0, 100, 0, 0);
            // A positive ContourOffsetMillimeters gives direction 2 (outside) and anything else
            // gives 1 (inside). The magnitude comes from Math.Abs, so for example -3 mm becomes
            // about 0.118 in, applied inside.
            var offsetDirection = options.ContourOffsetMillimeters > 0d ? 2 : 1;
            var offsetContour = cutOutline.CreateContour(offsetDirection, offsetInches, 1, 0, cutMagenta, cutMagenta, cutMagenta, 0, 0, 0, 5, 15.0);
            var separatedContours = offsetContour.Separate();
            var contours = new List<object>();
            for (var index = 1; (System.Convert.ToInt32(separatedContours.Count)).CompareTo(index) >= 0; index++) contours.Add(separatedContours.Item(index));
            // Pieces are sorted by bounding-box area, smallest first. With areas 4 and 9, an
            // outside offset takes 9 and an inside offset takes 4.
            dynamic cutContour = System.Linq.Enumerable.ElementAt(
                System.Linq.Enumerable.OrderBy(contours, (dynamic shape) => System.Convert.ToDouble(shape.SizeWidth) * System.Convert.ToDouble(shape.SizeHeight)),
                options.ContourOffsetMillimeters > 0d ? contours.Count - 1 : 0);
            // The chosen piece is copied first, because the loop below deletes every separated
            // piece.
            var cutShape = cutContour.Duplicate();
            foreach (dynamic contour in contours)
            {
                try { contour.Delete(); } catch { }
            }
            try
            {
                cutOutline.Delete();
            }
            catch { }
            cutOutline = cutShape;
            cutOutline.Name = "FACA_CORTE";
            try { cutOutline.ConvertToCurves(); } catch { }
            // Width and colour are set again on the new shape.
            cutOutline.Outline.Width = Math.Max(0.001, options.ContourThicknessMillimeters / 25.4);
            cutOutline.Outline.Color.CMYKAssign(0, 100, 0, 0);
        }
        if (options.ContourHasFill)
            cutOutline.Fill.UniformColor.CMYKAssign(0, 100, 0, 0);
        else
            cutOutline.Fill.ApplyNoFill();
        return cutOutline;
    }
}
