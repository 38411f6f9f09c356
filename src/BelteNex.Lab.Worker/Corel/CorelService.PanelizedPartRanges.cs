/*
 * Groups shapes from a CorelDRAW range into panelized export parts. Each shape whose name starts
 * with the part prefix becomes one part, and every shape whose label index equals that part's
 * index is added to a new shape range with it.
 */
using CorelDRAW = Corel.Interop.VGCore;
using System;
using System.Text.Json;
using System.Collections.Generic;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private System.Collections.Generic.List<PanelizedExportPart> FindPanelizedPartRanges(object rangeObject, string partPrefix, string labelPrefix)
    {
        dynamic range = rangeObject;
        var shapes = new List<dynamic>();
        try
        {
            // If the object has no usable Count or Item, the catch treats it as a single shape.
            var count = Convert.ToInt32(range.Count);
            for (int i = 1; i <= count; i++)
            {
                shapes.Add(range.Item(i));
            }
        }
        catch
        {
            shapes.Add(range);
        }

        var grouped = new List<PanelizedExportPart>();
        foreach (var shapeCandidate in shapes)
        {
            var shapeName = ShapeName(shapeCandidate);
            if (!(shapeName.StartsWith(partPrefix, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            var partIndex = ParsePanelPartIndex(shapeName, partPrefix);
            dynamic partRange = _app.CreateShapeRange();
            partRange.Add(shapeCandidate);

            // The full list is rescanned for each part, so a label matching several parts joins
            // each of them.
            foreach (var labelCandidate in shapes)
            {
                var labelName = ShapeName(labelCandidate);
                if (!(labelName.StartsWith(labelPrefix, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                if (ParsePanelLabelIndex(labelName, labelPrefix) == partIndex)
                {
                    try
                    {
                        // A failed add is ignored so the part is still returned.
                        partRange.Add(labelCandidate);
                    }
                    catch
                    {
                    }
                }
            }

            // Only a leading "FP_" is stripped, whatever partPrefix is; for example, "FP_3" gives
            // the label "3".
            var label = shapeName.StartsWith("FP_", StringComparison.OrdinalIgnoreCase) ? shapeName.Substring(3) : shapeName;
            grouped.Add(new PanelizedExportPart(partIndex, label, partRange));
        }

        return grouped;
    }
}
