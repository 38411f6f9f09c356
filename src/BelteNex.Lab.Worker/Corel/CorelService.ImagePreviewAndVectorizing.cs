/*
 * Three CorelDRAW image operations: creating an optimization preview, applying one, and
 * vectorizing the selection. Each switches the active document's unit to inches and reads the
 * working range. It does its work and restores the original unit in a finally block, even if the
 * work throws. Applying and vectorizing wrap their edits in a named command group, so CorelDRAW
 * records them as one undoable step. Success returns a status message, and errors reach the
 * caller.
 */
using System;
using CorelDRAW = Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public ImageOptimizationPreview CreateImageOptimizationPreview(JobOptions options)
    {
        var activeDocument = _app.ActiveDocument;
        var originalUnit = activeDocument.Unit;

        try
        {
            // The unit is switched before GetWorkingRange, so the range and every later helper
            // measure in inches.
            activeDocument.Unit = CorelDRAW.cdrUnit.cdrInch;
            var workingRange = GetWorkingRange();
            // A range that already holds an optimized image is rejected, so the user compares only
            // against the original.
            if (HasOptimizedImage(workingRange))
            {
                throw new InvalidOperationException("Esta imagem ja foi melhorada. Se quiser comparar novamente, selecione a imagem original.");
            }

            return CreateImageOptimizationPreview(workingRange, options);
        }
        finally
        {
            // Restoring the unit is guarded so that a failure here cannot replace the caller's
            // result or the exception already in flight.
            try
            {
                activeDocument.Unit = originalUnit;
            }
            catch
            {
            }
        }
    }

    public string ApplyImageOptimizationPreview(ImageOptimizationPreview preview, JobOptions options)
    {
        var activeDocument = _app.ActiveDocument;
        var originalUnit = activeDocument.Unit;

        try
        {
            activeDocument.Unit = CorelDRAW.cdrUnit.cdrInch;
            var workingRange = GetWorkingRange();

            activeDocument.BeginCommandGroup("BelteNex - aplicar imagem melhorada");
            try
            {
                ImportOptimizedImage(workingRange, preview, options);
                activeDocument.EndCommandGroup();
                return "Imagem melhorada aplicada. Confira no CorelDRAW e depois clique em Exportar.";
            }
            catch
            {
                // The group opened above is closed before rethrowing, and any error from closing
                // it is dropped so that throw keeps the original exception.
                try { activeDocument.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            try
            {
                activeDocument.Unit = originalUnit;
            }
            catch
            {
            }
        }
    }

    public string VectorizeSelectedImage(JobOptions options)
    {
        var activeDocument = _app.ActiveDocument;
        var originalUnit = activeDocument.Unit;

        try
        {
            activeDocument.Unit = CorelDRAW.cdrUnit.cdrInch;
            var workingRange = GetWorkingRange();

            activeDocument.BeginCommandGroup("BelteNex - vetorizar imagem");
            try
            {
                VectorizeSelection(workingRange, options);
                activeDocument.EndCommandGroup();
                return "Imagem vetorizada. O vetor foi criado no CorelDRAW para conferencia.";
            }
            catch
            {
                try { activeDocument.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            try
            {
                activeDocument.Unit = originalUnit;
            }
            catch
            {
            }
        }
    }
}
