/*
 * Gathers the active page's shapes that were selected or are absent from the earlier ID snapshot
 * into one shape range, or returns null if none qualify.
 */
using System;
using System.Collections.Generic;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private dynamic? BuildOutputRange(HashSet<long> selectedShapeIds, HashSet<long> pageShapeIdsBefore)
    {
        dynamic range = _app.CreateShapeRange();
        dynamic shapes = _app.ActivePage.Shapes.All;
        int totalShapes = Convert.ToInt32(shapes.Count);

        // Items are read with indices 1 through Count.
        for (int shapeIndex = 1; shapeIndex <= totalShapes; shapeIndex++)
        {
            dynamic current = shapes.Item(shapeIndex);
            long currentId;

            try
            {
                currentId = Convert.ToInt64(current.StaticID);
            }
            catch
            {
                // A shape whose StaticID cannot be read or converted is left out.
                continue;
            }

            if (selectedShapeIds.Contains(currentId) || !pageShapeIdsBefore.Contains(currentId))
            {
                range.Add(current);
            }
        }

        // An empty range becomes null.
        return Convert.ToInt32(range.Count) > 0 ? range : null;
    }
}
