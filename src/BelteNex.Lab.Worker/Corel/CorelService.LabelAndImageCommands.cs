/*
 * Runs three CorelDRAW operations on the active document: applying a cut contour, exporting the
 * prepared label, and improving the selected image. Each one switches the document unit to inches
 * and restores the earlier unit in a finally block. The two editing operations wrap their changes
 * in a named command group, which makes them a single undo step.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public void ApplyCutContour(JobOptions options)
{
dynamic document = _app.ActiveDocument;
dynamic unit = document.Unit;
var groupOpen = false;
try
{
// The command group is flagged open only after BeginCommandGroup succeeds, so the catch closes it
// and Undo rolls back whatever the partial edit left only if it was opened; the original
// exception is rethrown.
try { document.Unit = cdrUnit.cdrInch; dynamic selection = GetWorkingRange(); document.BeginCommandGroup("BelteNex — aplicar faca"); groupOpen = true; CreateCutContour(selection, options); document.EndCommandGroup(); groupOpen = false; }
catch { if (groupOpen) { try { document.EndCommandGroup(); } catch { } try { document.Undo(); } catch { } } throw; }
}
finally { try { document.Unit = unit; } catch { } }
}

    public string ExportPreparedLabel(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        // The unit is saved before the switch so that finally can put it back.
        dynamic unit = document.Unit;
        try
        {
            document.Unit = cdrUnit.cdrInch;
            return ExportProduction(options);
        }
        finally
        {
            // A failed restore is ignored, so it never hides the returned path or the exception.
            try { document.Unit = unit; } catch { }
        }
    }

    public string ImproveSelectedImage(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        dynamic unit = document.Unit;
        try
        {
            document.Unit = cdrUnit.cdrInch;
            dynamic selection = GetWorkingRange();
            // If the selection already holds an optimized image, a message is returned and the
            // document is not changed.
            if (HasOptimizedImage(selection)) return "Esta imagem ja foi melhorada. Confira no CorelDRAW e depois clique em Exportar.";
            document.BeginCommandGroup("BelteNex - melhorar imagem");
            try
            {
                // On failure the group is closed but not undone, and the exception is rethrown.
                OptimizeSelectedImage(selection, options);
                document.EndCommandGroup();
                return "Imagem melhorada. Confira no CorelDRAW e depois clique em Exportar.";
            }
            catch { try { document.EndCommandGroup(); } catch { } throw; }
        }
        finally
        {
            try { document.Unit = unit; } catch { }
        }
    }
}
