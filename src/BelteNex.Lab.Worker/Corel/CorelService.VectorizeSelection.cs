/*
 * Vectorizes the current selection by exporting it to a temporary transparent PNG, importing that
 * bitmap back onto the active layer and running a trace over it. The bitmap is moved onto the
 * selection's centre before tracing. The traced shapes are tagged with a fixed name, optionally
 * moved below the original, and left selected. Cleanup in the finally block removes the imported
 * bitmap and the temporary file whether or not tracing succeeds.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void VectorizeSelection(dynamic selection, JobOptions options)
    {
        // Flooring size at 0.01 keeps the divisions in the dpi calculation finite for a zero-size
        // selection.
        var width = Math.Max(0.01, Convert.ToDouble(selection.SizeWidth));
        var height = Math.Max(0.01, Convert.ToDouble(selection.SizeHeight));
        var left = Convert.ToDouble(selection.LeftX);
        var bottom = Convert.ToDouble(selection.BottomY);
        var centerX = Convert.ToDouble(selection.CenterX);
        var centerY = Convert.ToDouble(selection.CenterY);
        // Picks the largest dpi that keeps the longer side near 2600 pixels, clamped to 96–300;
        // e.g. width 10, height 5 gives min(260, 520) = 260 dpi and a 2600×1300 image.
        int dpi = Math.Max(96, (int)Math.Min(300, Math.Floor(Math.Min(2600d / width, 2600d / height))));
        int pixelWidth = Math.Max(32, (int)Math.Round(width * dpi));
        int pixelHeight = Math.Max(32, (int)Math.Round(height * dpi));
        var tempPng = Path.Combine(Path.GetTempPath(), $"BelteNex-vectorize-{Guid.NewGuid():N}.png");
        dynamic? imported = null;
        try
        {
            selection.CreateSelection();
            var export = CorelInterop.ExportTransparentPng(_app, _app.ActiveDocument, tempPng, pixelWidth, pixelHeight, dpi);
            export.Finish();
            // The shape count is taken before import so the check below can tell whether the
            // import actually added a shape.
            var shapesBefore = Convert.ToInt32(_app.ActiveLayer.Shapes.Count);
            var import = CorelInterop.ImportPng(_app, _app.ActiveLayer, tempPng);
            import.Finish();
            var shapes = _app.ActiveLayer.Shapes;
            if (Convert.ToInt32(shapes.Count) <= shapesBefore) throw new InvalidOperationException("O CorelDRAW não retornou a imagem temporária para vetorizar.");
            // Item(1) is taken to be the active layer's top shape, which the import has just added;
            // the count check above ensures something new exists.
            imported = shapes.Item(1);
            imported.CenterX = centerX;
            imported.CenterY = centerY;
            imported.CreateSelection();
            var colors = Math.Max(2, Math.Min(64, options.VectorizeColors));
            var smoothing = (short)Math.Max(0, Math.Min(10, options.VectorizeSmoothing));
            var vector = StartPowerTrace(imported, smoothing, (short)90, colors, options.VectorizeRemoveBackground);
            // The bitmap is kept by the trace and removed in the finally block instead.
            vector.DeleteOriginalObject = false;
            vector.RemoveBackground = options.VectorizeRemoveBackground;
            vector.RemoveEntireBackColor = options.VectorizeRemoveBackground;
            vector.DetailLevelPercent = (short)90;
            vector.Smoothing = smoothing;
            vector.RemoveOverlap = true;
            // Each optional setter is tried on its own, so a property the trace object rejects
            // does not stop the trace.
            try { vector.KeepColors = true; } catch { }
            try { vector.PreserveColors = true; } catch { }
            try { vector.Colors = colors; } catch { }
            if (options.VectorizeReduceNodes)
            {
                try { vector.ReduceNodes = true; } catch { }
                try { vector.NodeReduction = (short)60; } catch { }
                try { vector.CornerSmoothness = (short)Math.Max(1, Math.Min(10, options.VectorizeSmoothing)); } catch { }
            }
            var traced = vector.Finish();
            // If ungrouping fails, traced stays the object returned by Finish.
            try { traced = traced.UngroupAllEx(); } catch { }
            var shapeRange = _app.CreateShapeRange();
            try
            {
                // Every traced shape gets the same name so it can be found later as vectorized
                // output.
                for (var i = 1; i <= Convert.ToInt32(traced.Count); i++)
                {
                    dynamic shape = traced.Item(i);
                    shape.Name = "FP_IMAGEM_VETORIZADA";
                    shapeRange.Add(shape);
                }
            }
            catch
            {
                // If the result cannot be iterated, it is named and added as a single shape.
                traced.Name = "FP_IMAGEM_VETORIZADA";
                shapeRange.Add(traced);
            }
            if (Convert.ToInt32(shapeRange.Count) == 0) { throw new InvalidOperationException("O CorelDRAW não gerou vetores para esta imagem."); }

            if (options.VectorizePlaceBelow)
            {
                // The gap is 8% of the original height but at least 0.25; e.g. height 5 gives 0.4.
                var offset = Math.Max(0.25, height * 0.08);
                var deltaX = left - Convert.ToDouble(shapeRange.LeftX);
                // Moves the range so its left edge matches the original and its top sits the gap
                // below the original's bottom.
                var deltaY = bottom - offset - Convert.ToDouble(shapeRange.SizeHeight) - Convert.ToDouble(shapeRange.BottomY);
                try { shapeRange.Move(deltaX, deltaY); }
                catch
                {
                    // If moving the range as a whole fails, each shape is shifted by the same
                    // deltas.
                    for (var i = 1; i <= Convert.ToInt32(shapeRange.Count); i++)
                    {
                        dynamic shape = shapeRange.Item(i);
                        shape.LeftX = Convert.ToDouble(shape.LeftX) + deltaX;
                        shape.BottomY = Convert.ToDouble(shape.BottomY) + deltaY;
                    }
                }
            }
            shapeRange.CreateSelection();
        }
        finally
        {
            // Delete errors are swallowed so cleanup cannot hide an earlier exception.
            if (imported is not null) { try { imported.Delete(); } catch { } }
            try { File.Delete(tempPng); } catch { }
        }
    }
}
