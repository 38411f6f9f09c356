
/*
 * Tags shapes as a visual finish by renaming them and, while a capture collection is set, adding
 * them to it. TryMarkVisualFinish runs a shape-creating delegate and tags its result, and on an
 * exception logs it and tries an optional fallback delegate. HasVisualFinish checks a range item
 * by item, then checks the range itself.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void MarkVisualFinish(dynamic shape)
    {
        try
        {
            // A failure to rename is ignored, so the shape can still be captured.
            shape.Name = "FP_ACABAMENTO_VISUAL";
        }
        catch
        {
        }

        // Shapes are captured only while _visualFinishCapture is set; otherwise they are only
        // renamed.
        if (_visualFinishCapture != null)
        {
            try
            {
                _visualFinishCapture.Add(shape);
            }
            catch
            {
            }
        }
    }

    private void TryMarkVisualFinish(Func<object> createShape, Func<object>? fallback = null)
    {
        try
        {
            object? created = createShape();
            if (created != null)
            {
                MarkVisualFinish(created);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex);
            // The fallback runs only when createShape throws, not when it returns null.
            if (fallback == null) return;

            try
            {
                object? alternative = fallback();
                if (alternative != null)
                {
                    MarkVisualFinish(alternative);
                }
            }
            catch (Exception fallbackEx)
            {
                ErrorLog.Write(fallbackEx);
            }
        }
    }

    private static bool HasVisualFinish(dynamic range)
    {
        // Items are indexed from 1 up to Count, and Count is re-read on every pass; an item whose
        // check throws is skipped.
        for (int i = 1; i <= Convert.ToInt32(range.Count); i++)
        {
            try
            {
                if (HasVisualFinishShape(range.Item(i))) return true;
            }
            catch
            {
            }
        }

        // If no item matches, the range object itself is checked, and an exception here is not
        // caught.
        return HasVisualFinishShape(range);
    }
}
