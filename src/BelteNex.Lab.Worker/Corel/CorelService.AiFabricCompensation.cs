/*
 * Applies fabric compensation to the working range. With AI off, it delegates to
 * PrepareFabricCompensation; otherwise it sets the document to inches, skips art already
 * compensated, exports source material, has AiImageExtensionService extend it, and imports the
 * result as one command group. Temporary files are deleted and the previous unit restored on every
 * path.
 */
using System.Windows.Forms;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public async Task<string> ApplyFabricCompensationAsync(JobOptions options, CancellationToken cancellationToken)
    {
        if (!options.FabricUseAi)
            return PrepareFabricCompensation(options);

        dynamic doc = _app.ActiveDocument;
        dynamic previousUnit = doc.Unit;
        try
        {
            // The unit is switched before the range is read and exported, and put back in the
            // outer finally even if those steps throw.
            doc.Unit = cdrUnit.cdrInch;
            dynamic range = GetWorkingRange();
            if (HasFabricCompensation(range))
                return "Esta arte já está com a compensação aplicada. Confira no CorelDRAW e clique em Exportar.";

            dynamic material = ExportAiFabricSource(range, options);
            try
            {
                await AiImageExtensionService.ExtendAsync(
                    material.ApiKey,
                    material.OriginalFile,
                    material.ResultFile,
                    options.Product,
                    material.WidthInches,
                    material.HeightInches,
                    material.ExtraInches,
                    cancellationToken);

                // Grouping the import lets CorelDRAW undo it as a single step.
                doc.BeginCommandGroup("BelteNex - compensar tecido IA");
                try
                {
                    ImportAiFabricResult(range, options, material);
                    doc.EndCommandGroup();
                    return "Compensação com IA aplicada. Confira no CorelDRAW e depois clique em Exportar.";
                }
                catch
                {
                    // The group is closed on failure too, and errors from closing are swallowed so
                    // the original exception is rethrown.
                    try { doc.EndCommandGroup(); } catch { }
                    throw;
                }
            }
            finally
            {
                // Both temporary files are removed whether extension, import or cancellation ended
                // the work, and delete failures are ignored.
                try
                {
                    if (File.Exists(material.OriginalFile))
                        File.Delete(material.OriginalFile);
                }
                catch
                {
                }

                try
                {
                    if (File.Exists(material.ResultFile))
                        File.Delete(material.ResultFile);
                }
                catch
                {
                }
            }
        }
        finally
        {
            try
            {
                // A failed restore is swallowed so it cannot replace the returned message or the
                // exception in flight.
                doc.Unit = previousUnit;
            }
            catch
            {
            }
        }
    }
}
