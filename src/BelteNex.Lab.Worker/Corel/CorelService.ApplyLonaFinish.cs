/*
 * Applies the lona finish to the active CorelDRAW document in inches, returning early with a
 * message if a finish already exists. The steps from resizing to grouping run as one command
 * group, and the caller's unit is restored afterwards.
 */
using Corel.Interop.VGCore;
using System.Text.Json;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string ApplyLonaFinish(JobOptions options)
    {
        dynamic doc = _app.ActiveDocument;
        dynamic previousUnit = doc.Unit;

        try
        {
            doc.Unit = cdrUnit.cdrInch;
            dynamic? range = GetWorkingRange();
            if (HasVisualFinish(range)) return "Este acabamento ja foi aplicado. Confira no CorelDRAW e depois clique em Fatiar ou Exportar.";

            doc.BeginCommandGroup("BelteNex - acabamento lona");
            try
            {
                // The range is reassigned because the later calls must work on whatever range the
                // resize returns.
                range = ResizeLonaSelectionFromStructureIfNeeded(range, options);
                BeginVisualFinishCapture();
                CloseLona(range, options, BuildInfoTextForAppliedFinish(options));
                SelectCapturedVisualFinishOutput(range);
                GroupActiveSelectionAsVisualFinish();
                doc.EndCommandGroup();
                return "Acabamento aplicado. Confira no CorelDRAW e depois clique em Fatiar ou Exportar.";
            }
            catch
            {
                // The group is closed before rethrowing so the document is not left inside an open
                // command group; any error from closing is dropped so the original exception
                // surfaces.
                try { doc.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            // Errors here are swallowed so they cannot replace the result or the exception from
            // the try.
            try { doc.Unit = previousUnit; } catch { }
        }
    }

}
