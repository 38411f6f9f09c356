/*
 * Applies a finish to the active CorelDRAW document in inches, skipping it when one is already
 * present. The drawing steps run inside one command group, and the document's original unit is
 * restored at the end.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string ApplyLonaFinish(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        object unit = document.Unit;

        try
        {
            document.Unit = cdrUnit.cdrInch;
            dynamic searchRange = GetWorkingRange();
            // Returning here still runs the finally block, so the unit is restored.
            if (HasVisualFinish(searchRange))
            {
                return "Este acabamento ja foi aplicado. Confira no CorelDRAW e depois clique em Fatiar ou Exportar.";
            }
            document.BeginCommandGroup("BelteNex - acabamento lona");
            try
            {
                BeginVisualFinishCapture();
                CloseLona(searchRange, options, BuildInfoTextForAppliedFinish(options));
                SelectCapturedVisualFinishOutput(searchRange);
                GroupActiveSelectionAsVisualFinish();
                document.EndCommandGroup();
                return "Acabamento aplicado. Confira no CorelDRAW e depois clique em Fatiar ou Exportar.";
            }
            catch
            {
                // The group is closed before rethrowing, and errors from closing are swallowed so
                // the original exception surfaces.
                try { document.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            // Errors while restoring are swallowed so they cannot replace the returned message or
            // the pending exception.
            try { document.Unit = unit; } catch { }
        }
    }
}
