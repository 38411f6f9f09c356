/*
 * Converts the application's active selection to curves in three passes, and provides best-effort
 * helpers that close a temporary document or activate a document, swallowing every exception so
 * that neither helper throws.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void ConvertActiveSelectionToCurves()
    {
        dynamic selection = _app.ActiveSelectionRange;
        // An empty selection returns before any conversion pass runs.
        if (Convert.ToInt32(selection.Count) == 0)
            return;

        ConvertOutlinesToObjects(selection, visibleOnly: true);
        try
        {
            // The selection is re-read after each pass, since a pass may replace shapes; if
            // reading fails, the previous reference is kept.
            selection = _app.ActiveSelectionRange;
        }
        catch
        {
        }

        ConvertShapesToCurves(selection, visibleOnly: true);
        try
        {
            selection = _app.ActiveSelectionRange;
        }
        catch
        {
        }

        // Outlines are converted again after the curve pass, giving an outlines, curves, outlines
        // order.
        ConvertOutlinesToObjects(selection, visibleOnly: true);
        try
        {
            selection = _app.ActiveSelectionRange;
        }
        catch
        {
        }

        // The remaining shapes are reselected only when the final range is non-empty.
        if (Convert.ToInt32(selection.Count) > 0)
            selection.CreateSelection();
    }

    private static void CloseTemporaryDocument(object document)
    {
        if (document == null)
            return;

        // Each flag is set in its own try, so a missing property skips only that step.
        try
        {
            ((dynamic)document).Dirty = false;
        }
        catch
        {
        }

        try
        {
            ((dynamic)document).Saved = true;
        }
        catch
        {
        }

        // Close overloads are tried in turn (no arguments, false, then 0), and the first that
        // succeeds returns.
        try
        {
            ((dynamic)document).Close();
            return;
        }
        catch
        {
        }

        try
        {
            ((dynamic)document).Close(false);
            return;
        }
        catch
        {
        }

        try
        {
            ((dynamic)document).Close(0);
            return;
        }
        catch
        {
        }

        try
        {
            // As a reflection fallback, bool parameters get false, others their default or
            // Type.Missing; for example Close(bool, int = 5) is invoked as (false, 5).
            var documentType = document.GetType();
            var closeMethod = documentType.GetMethod("Close");
            if (closeMethod != null)
            {
                var parameters = closeMethod.GetParameters();
                var arguments = parameters
                    .Select(parameter =>
                        parameter.ParameterType == typeof(bool) ? (object)false
                        : parameter.HasDefaultValue ? parameter.DefaultValue
                        : Type.Missing)
                    .ToArray();
                closeMethod.Invoke(document, arguments);
            }
        }
        catch
        {
        }
    }

    private static void SafeActivateDocument(object document)
    {
        if (document == null)
            return;

        try
        {
            ((dynamic)document).Activate();
        }
        catch
        {
        }
    }
}
