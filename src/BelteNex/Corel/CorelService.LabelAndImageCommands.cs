/*
 * Runs three commands on the active CorelDRAW document. Each one switches the document unit to
 * inches, calls a helper (cut contour, production export or image improvement) and restores the
 * earlier unit in a finally block. The cut contour and image edits run inside named command groups
 * so that each is recorded as one action. Only the cut contour is undone on failure.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public void ApplyCutContour(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        var previousUnit = document.Unit;
        var groupOpen = false;
        try
        {
            // The unit is switched before GetWorkingRange, so the range lookup and the helper both
            // run in inches.
            document.Unit = cdrUnit.cdrInch;
            var range = GetWorkingRange();
            document.BeginCommandGroup("BelteNex — aplicar faca");
            groupOpen = true;
            CreateCutContour(range, options);
            document.EndCommandGroup();
            groupOpen = false;
        }
        catch
        {
            // The flag is true only while the command group is open, so it is closed before Undo
            // and the whole contour step is reverted as one action.
            // A failure before the group opens undoes nothing; the original exception is then
            // rethrown unchanged.
            if (groupOpen)
            {
                try { document.EndCommandGroup(); } catch { }
                try { document.Undo(); } catch { }
            }
            throw;
        }
        finally
        {
            // This runs on success and on failure. Any error while restoring the unit is swallowed
            // so that it cannot replace the original exception.
            try { document.Unit = previousUnit; }
            catch { }
        }
    }

    public string ExportPreparedLabel(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        var previousUnit = document.Unit;
        try
        {
            document.Unit = cdrUnit.cdrInch;
            return ExportProduction(options);
        }
        finally
        {
            try { document.Unit = previousUnit; }
            catch { }
        }
    }

    public string ImproveSelectedImage(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        var previousUnit = document.Unit;
        try
        {
            document.Unit = cdrUnit.cdrInch;
            var range = GetWorkingRange();
            // An image that is already optimized returns a message without opening a command group
            // or calling OptimizeSelectedImage.
            if (HasOptimizedImage(range))
            {
                return "Esta imagem ja foi melhorada. Confira no CorelDRAW e depois clique em Exportar.";
            }

            document.BeginCommandGroup("BelteNex - melhorar imagem");
            try
            {
                OptimizeSelectedImage(range, options);
                document.EndCommandGroup();
                return "Imagem melhorada. Confira no CorelDRAW e depois clique em Exportar.";
            }
            catch
            {
                // The group is only closed here, with no Undo. Partial edits from
                // OptimizeSelectedImage stay in the document when the exception is rethrown.
                try { document.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            try { document.Unit = previousUnit; }
            catch { }
        }
    }
}
