/*
 * Recursively walks a late-bound object tree and rewrites the text of each shape whose text passes
 * LooksLikeProductionInfo.
 */
#nullable disable
#pragma warning disable CA1416
using System;
using System.Linq;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        /// <summary>
        /// Runs three independent passes: indexed items, the object's own text, then its Shapes
        /// collection. Each pass is wrapped in its own try, so an object that lacks a member simply
        /// skips that pass.
        /// </summary>
        private static void UpdateVisualFinishInfoText(dynamic range, string text)
        {
            string shapeText;

            try
            {
                for (int i = 1; i <= Convert.ToInt32(range.Count); i++)
                {
                    try
                    {
                        // The catch on each item lets the remaining siblings be processed when one
                        // child fails.
                        UpdateVisualFinishInfoText(range.Item(i), text);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (TryGetShapeText(range, out shapeText) && LooksLikeProductionInfo(shapeText))
                {
                    UpdateInfoInsideExistingBox(range, shapeText, text);
                }
            }
            catch
            {
            }

            try
            {
                dynamic shapes = range.Shapes;
                for (int i = 1; i <= Convert.ToInt32(shapes.Count); i++)
                {
                    // There is no catch on each shape here, so an exception from one shape ends
                    // the loop over the remaining shapes.
                    UpdateVisualFinishInfoText(shapes.Item(i), text);
                }
            }
            catch
            {
            }
        }
    }
}
