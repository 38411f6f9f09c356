/*
 * Converts a collection of shapes to curves, optionally only the visible ones, by gathering them
 * into one shape range and converting it in a single call. If building or converting that range
 * fails, or it ends up empty, each shape is converted one at a time instead.
 */
using Corel.Interop.VGCore;
using System;
using Application = Corel.Interop.VGCore.Application;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void ConvertShapesToCurves(dynamic shapes, bool visibleOnly)
    {
        int shapesCount = 0;

        try
        {
            // If the count cannot be read, nothing is converted.
            shapesCount = Convert.ToInt32(shapes.Count);
        }
        catch
        {
            return;
        }

        if (shapesCount == 0) return;

        dynamic shapeRange;
        try
        {
            shapeRange = _app.CreateShapeRange();

            // Items are read with indices from 1 up to the count.
            for (int i = 1; i <= shapesCount; i++)
            {
                var shape = shapes[i];

                if (!visibleOnly || IsShapeVisible(shape))
                {
                    // A shape that cannot be added is left out of the range.
                    try { shapeRange.Add(shape); }
                    catch { }
                }
            }

            if (Convert.ToInt32(shapeRange.Count) > 0)
            {
                try
                {
                    shapeRange.ConvertToCurves();
                    // Returning here skips the per-shape pass below.
                    return;
                }
                catch { }
            }
        }
        catch { }

        for (int i = 1; i <= shapesCount; i++)
        {
            dynamic shape;
            try { shape = shapes[i]; }
            catch { continue; }

            if (visibleOnly && !IsShapeVisible(shape))
                continue;

            TryConvertShapeToCurves(shape, visibleOnly);
        }
    }
}
