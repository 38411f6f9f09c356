/*
 * Applies fabric compensation to the active document's working range as one undo step, skips art
 * already compensated, and returns a Portuguese status message; the async wrapper runs it off the
 * UI thread.
 */
using Corel.Interop.VGCore;
using System.Threading;
using System.Threading.Tasks;
using BelteNex.Services;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string PrepareFabricCompensation(JobOptions options)
    {
        dynamic doc = _app.ActiveDocument;
        // Saved so the finally block restores it after early return or exception.
        dynamic originalUnit = doc.Unit;
        bool undoGroupStarted = false;
        try
        {
            // The check and extension below run in inches whatever unit the document uses.
            doc.Unit = cdrUnit.cdrInch;
            dynamic workingRange = GetWorkingRange();
            if (HasFabricCompensation(workingRange))
            {
                return "Esta arte já está com a compensação aplicada. Confira no CorelDRAW e clique em Exportar.";
            }

            doc.BeginCommandGroup("BelteNex - compensar tecido");
            undoGroupStarted = true;
            ApplyFabricExtension(workingRange, options);
            doc.EndCommandGroup();
            undoGroupStarted = false;
            return "Compensação aplicada e unificada com a arte. Confira no CorelDRAW e depois clique em Exportar.";
        }
        catch
        {
            // Closes the group left open by a failed extension; errors from closing are swallowed
            // so the original exception is rethrown.
            if (undoGroupStarted)
            {
                try { doc.EndCommandGroup(); } catch { }
            }
            throw;
        }
        finally
        {
            try { doc.Unit = originalUnit; } catch { }
        }
    }

    public async Task<string> PrepareFabricCompensationAsync(JobOptions options, CancellationToken cancellationToken = default) =>
        await RunOffUiThread(() => PrepareFabricCompensation(options), cancellationToken);
}
