/*
 * Collects the trimmed, non-blank text of shapes on `_app`'s active page, pairing each text with
 * its position in the page's shape collection; shapes whose text can't be read are skipped.
 */
using System;
using System.Collections.Generic;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public IReadOnlyList<CorelTextItem> GetEditableTexts()
    {
        var items = new List<CorelTextItem>();
        dynamic shapes = _app.ActivePage.Shapes.All;
        int count = Convert.ToInt32(shapes.Count);
        // Positions run from 1 to count and go to `Item`; the same `i` is stored in each
        // `CorelTextItem`.
        for (int i = 1; i <= count; i++)
        {
            try
            {
                dynamic shape = shapes.Item(i);
                string? text = Convert.ToString(shape.Text.Story.Text)?.Trim();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    items.Add(new CorelTextItem(i, text));
                }
            }
            catch
            {
                // shape pode não ter texto editável
            }
        }

        return items;
    }
}
