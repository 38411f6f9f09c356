/*
 * Records the StaticIDs of shapes in a COM range, then lists active-page shapes whose IDs are
 * absent from that record; call ShapeIds before an operation and ShapesAddedSince after it.
 */
using System;
using System.Collections.Generic;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    // ──────────────────────────── helpers p/ shape bookkeeping ────────────────────
    private HashSet<long> ShapeIds(dynamic range)
    {
        var ids = new HashSet<long>();
        try
        {
            // Items are 1-based, and if reading Count fails the set stays empty.
            int count = Convert.ToInt32(range.Count);
            for (int i = 1; i <= count; i++)
            {
                try
                {
                    dynamic shape = range.Item(i);
                    ids.Add(Convert.ToInt64(shape.StaticID));
                }
                catch { /* ignora shapes inválidos */ }
            }
        }
        catch { /* ignora erros */ }
        return ids;
    }

    private List<dynamic> ShapesAddedSince(HashSet<long> previousIds)
    {
        var added = new List<dynamic>();
        dynamic shapes = _app.ActivePage.Shapes.All;
        int total = Convert.ToInt32(shapes.Count);
        for (int i = 1; i <= total; i++)
        {
            // Unlike in ShapeIds, a failing Item call here is not caught.
            dynamic shape = shapes.Item(i);
            try
            {
                long id = Convert.ToInt64(shape.StaticID);
                // Shapes without a readable StaticID are skipped rather than reported as added.
                if (!previousIds.Contains(id)) added.Add(shape);
            }
            catch { /* ignora */ }
        }
        return added;
    }
}
