/*
 * Runs a job on the active document with the unit switched to inches, and restores the earlier
 * unit afterwards even when the job throws. For a JPEG export of each copy with a quantity above
 * one, it runs one pass per copy from the same starting shapes and joins the exported paths.
 * Otherwise it runs one pass.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public ExecutionResult Execute(JobOptions options, Func<ProductionPreview, bool>? approvePreview = null)
    {
        // With no document open, GetWorkingRange throws the code's own message before the unit is read.
        if (_app.Documents.Count == 0) GetWorkingRange();
        dynamic document = _app.ActiveDocument;
        dynamic previousUnit = document.Unit;
        try
        {
            document.Unit = cdrUnit.cdrInch;
            if (options.ExportJpeg && options.ExportEachQuantityCopy && options.Quantity > 1)
            {
                var files = new List<string>();
                // Shape IDs are read once so that every copy restarts from the same selection,
                // because each pass asks for an undo after export.
                var shapeIds = ShapeIds(GetWorkingRange());
                for (var copyIndex = 1; copyIndex <= options.Quantity; copyIndex++)
                {
                    RestoreSelectionByIds(shapeIds);
                    var shifted = options with { CopyIndex = copyIndex, CopyTotal = options.Quantity };
                    // Only the first copy gets the approval callback, so the preview is asked for
                    // once.
                    var copyResult = ExecuteSingle(document, shifted, copyIndex == 1 ? approvePreview : null, undoAfterExport: true);
                    // If any copy is rejected, the whole run is canceled and the files collected
                    // so far are dropped from the result.
                    if (!copyResult.Approved) return ExecutionResult.Canceled;
                    if (!string.IsNullOrWhiteSpace(copyResult.ExportedFile)) files.Add(copyResult.ExportedFile);
                }
                // For example, a quantity of 3 gives up to three paths joined by newlines, with
                // blank exports left out.
                return new ExecutionResult(true, string.Join(Environment.NewLine, files));
            }

            return ExecuteSingle(document, options, approvePreview, undoAfterExport: false);
        }
        finally
        {
            // An error while restoring the unit is swallowed, so it cannot replace the job's
            // result or its exception.
            try
            {
                document.Unit = previousUnit;
            }
            catch
            {
            }
        }
    }
}
