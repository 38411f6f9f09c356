/*
 * Hides each item of a late-bound range, or else the range itself.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static void HideRange(dynamic? range)
    {
        try
        {
            // Indexing is 1-based; a null range or a failing Count drops to the fallback below.
            for (int i = 1; i <= Convert.ToInt32(range.Count); i++)
            {
                // Failing items are skipped so the rest still get hidden.
                try { range.Item(i).Visible = false; } catch { }
            }
        }
        catch
        {
            try { range.Visible = false; } catch { }
        }
    }
}
