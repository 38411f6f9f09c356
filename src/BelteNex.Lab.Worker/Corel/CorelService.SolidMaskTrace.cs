/*
 * Traces a selection into vector shapes by way of a temporary PNG. The selection is exported at a
 * resolution derived from its size, and the file is passed through BuildSolidAlphaMask. The result
 * is imported onto the active layer, moved to the selection's center and traced. Traced shapes go
 * into a returned shape range and into the caller's temporaryShapes list. The finally block
 * deletes the imported bitmap and the file whether tracing succeeds or throws, and swallows its
 * own errors so they cannot hide the original exception.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private object CreateSolidMaskTrace(
        dynamic selection,
        List<object> temporaryShapes)
    {
        // Sizes are floored at 0.01 so the dpi formula below never divides by zero.
        double width =
            Math.Max(
                0.01,
                Convert.ToDouble(selection.SizeWidth));

        double height =
            Math.Max(
                0.01,
                Convert.ToDouble(selection.SizeHeight));

        // Aims at about 2600 pixels on the larger side, clamped to 150–600: a 4-unit side gives
        // 650, capped to 600; a 20-unit side gives 130, raised to 150.
        int dpi =
            Math.Max(
                150,
                (int)Math.Min(
                    600,
                    Math.Floor(
                        Math.Min(
                            2600d / width,
                            2600d / height))));

        // Pixel size is size times dpi, at least 8; a 20-unit side at 150 dpi gives 3000.
        int bitmapWidth =
            Math.Max(
                8,
                (int)Math.Round(
                    width * dpi));

        int bitmapHeight =
            Math.Max(
                8,
                (int)Math.Round(
                    height * dpi));

        // The center is read before import so the mask can be placed back over the original.
        double centerX =
            Convert.ToDouble(selection.CenterX);

        double centerY =
            Convert.ToDouble(selection.CenterY);

        // A GUID in the name keeps separate calls from sharing one file.
        string maskPath =
            Path.Combine(
                Path.GetTempPath(),
                $"BelteNex-mask-{Guid.NewGuid():N}.png");

        dynamic? maskSelection = null;

        try
        {
            selection.CreateSelection();

            dynamic exportedMask =
                CorelInterop.ExportTransparentPng(
                    _app,
                    _app.ActiveDocument,
                    maskPath,
                    bitmapWidth,
                    bitmapHeight,
                    dpi);

            exportedMask.Finish();

            BuildSolidAlphaMask(maskPath);

            // This count lets the check below tell whether the import added any shape.
            int shapeCountBefore =
                Convert.ToInt32(
                    _app.ActiveLayer.Shapes.Count);

            dynamic importedMask =
                CorelInterop.ImportPng(
                    _app,
                    _app.ActiveLayer,
                    maskPath);

            importedMask.Finish();

            dynamic importedShapes =
                _app.ActiveLayer.Shapes;

            if (
                Convert.ToInt32(importedShapes.Count) <= shapeCountBefore)
            {
                throw new InvalidOperationException(
                    "O CorelDRAW não retornou a " +
                    "máscara temporária importada.");
            }

            // The newly imported shape is the first item in the active layer's shapes.
            maskSelection =
                importedShapes.Item(1);

            if (maskSelection == null)
            {
                throw new InvalidOperationException(
                    "Não foi possível acessar a " +
                    "máscara temporária.");
            }

            maskSelection.CenterX = centerX;
            maskSelection.CenterY = centerY;

            dynamic mask =
                maskSelection.Bitmap.Trace(
                    1,
                    (short)5,
                    (short)95,
                    8,
                    0,
                    2,
                    false,
                    true,
                    true);

            // The original is kept because the finally block deletes the imported bitmap itself.
            mask.DeleteOriginalObject = false;
            mask.RemoveBackground = true;
            mask.RemoveEntireBackColor = true;
            mask.DetailLevelPercent = (short)95;
            mask.Smoothing = (short)5;
            mask.RemoveOverlap = true;

            dynamic trace = mask.Finish();

            dynamic result = trace;

            // If ungrouping throws, the trace result is iterated as Finish returned it.
            try
            {
                result =
                    trace.UngroupAllEx();
            }
            catch
            {
            }

            dynamic outputShapes =
                _app.CreateShapeRange();

            // Shape collections are 1-based, so the index runs from 1 to Count inclusive.
            for (int index = 1;
                 index <= Convert.ToInt32(result.Count);
                 index++)
            {
                object traceItem =
                    result.Item(index);

                outputShapes.Add(
                    traceItem);

                temporaryShapes.Add(
                    traceItem);
            }

            return outputShapes;
        }
        finally
        {
            // maskSelection stays null if the import failed, and then there is nothing to delete.
            if (maskSelection != null)
            {
                try
                {
                    maskSelection.Delete();
                }
                catch
                {
                    // cleanup best effort
                }
            }

            try
            {
                File.Delete(maskPath);
            }
            catch
            {
                // cleanup best effort
            }
        }
    }
}
