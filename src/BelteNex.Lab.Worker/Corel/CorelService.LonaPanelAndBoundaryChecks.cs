/*
 * Both checks ask HasNamedShape whether a dynamic shape range holds a given name, first item by
 * item and then on the whole range.
 */
using System;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        private static bool HasLonaPanels(dynamic range)
        {
            // Items are indexed from 1 to Count, which is re-read on each pass; an empty range
            // goes straight to the final check.
            for (int index = 1; index <= Convert.ToInt32(range.Count); index++)
            {
                // An item that throws is skipped, so the scan continues.
                try
                {
                    if (HasNamedShape(range.Item(index), "FP_LONA_"))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            // Reached only when no single item matched.
            return HasNamedShape(range, "FP_LONA_");
        }

        private static bool HasArtworkBoundary(dynamic range)
        {
            for (int index = 1; index <= Convert.ToInt32(range.Count); index++)
            {
                try
                {
                    if (HasNamedShape(range.Item(index), "FP_LIMITE_DA_ARTE"))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return HasNamedShape(range, "FP_LIMITE_DA_ARTE");
        }
    }
}
