/*
 * Adds fabric compensation and the visual finish to the active CorelDRAW document, and returns a
 * Portuguese status message for each. The async entry point picks the steps by product:
 * compensation alone for Adesivo, compensation then finish for Lona, and the finish alone
 * otherwise. Compensation works in inches and closes its command group before returning.
 */
using CorelDRAW = Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Adesivo and Lona jobs with FabricUseAi add the fabric compensation first, then the Lona
    /// gets the finish; Adesivo has no finish of its own. Other jobs get only the finish.
    /// </summary>
    public async Task<string> ApplyVisualFinishAsync(JobOptions options, CancellationToken cancellationToken = default)
    {
        if (options.FabricUseAi && options.Product is ProductType.Adesivo or ProductType.Lona)
        {
            // For Lona, the finish runs only after the compensation completes, and the two
            // messages are joined with a newline.
            var compensation = await PrepareFabricCompensationAsync(options, cancellationToken);
            if (options.Product == ProductType.Adesivo) return compensation;
            var finish = ApplyVisualFinish(options with { FabricUseAi = false });
            return compensation + Environment.NewLine + finish;
        }

        return ApplyVisualFinish(options);
    }

    public string PrepareFabricCompensation(JobOptions options)
    {
        var documento = _app.ActiveDocument;
        // Kept so the finally block can put back the user's unit.
        var unidadeAnterior = documento.Unit;
        try
        {
            documento.Unit = CorelDRAW.cdrUnit.cdrInch;
            var working = GetWorkingRange();
            // Art that is already compensated returns early, so a repeated call adds no second
            // extension.
            if (HasFabricCompensation(working))
                return "Esta arte já está com a compensação aplicada. Confira no CorelDRAW e clique em Exportar.";

            // Groups the edits into one undoable step.
            documento.BeginCommandGroup("BelteNex - compensar tecido");
            try
            {
                ApplyFabricExtension(working, options);
                documento.EndCommandGroup();
                return "Compensação aplicada e unificada com a arte. Confira no CorelDRAW e depois clique em Exportar.";
            }
            catch
            {
                // The group is closed even on failure, and close errors are swallowed so the
                // original exception is rethrown.
                try { documento.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            // Restore errors are ignored so they can't replace the returned message or the
            // exception in flight.
            try { documento.Unit = unidadeAnterior; } catch { }
        }
    }
}
