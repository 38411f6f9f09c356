/*
 * Entry points for three image jobs on the active CorelDRAW document: building an optimization
 * preview, applying a preview, and vectorizing the selection. Each one switches the document unit
 * to inches and fetches the working range. It then calls a helper and restores the previous unit
 * in a finally block. The apply and vectorize jobs wrap their changes in a named command group, so
 * each shows up as a single undo step.
 */
using Corel.Interop.VGCore;
using System;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        public ImageOptimizationPreview CreateImageOptimizationPreview(JobOptions options)
        {
            dynamic doc = _app.ActiveDocument;
            var previousUnit = doc.Unit;
            try
            {
                // The unit is set before the range is fetched, so every helper below runs with
                // inch units.
                doc.Unit = cdrUnit.cdrInch;
                dynamic selection = GetWorkingRange();
                // Refuses a range that already holds an optimized image, so the preview always
                // starts from the original.
                if (HasOptimizedImage(selection))
                    throw new InvalidOperationException("Esta imagem ja foi melhorada. Se quiser comparar novamente, selecione a imagem original.");

                return CreateImageOptimizationPreview(selection, options);
            }
            finally
            {
                // Restore failures are swallowed so they cannot replace an exception from the work
                // above.
                try { doc.Unit = previousUnit; } catch { }
            }
        }

        public string ApplyImageOptimizationPreview(ImageOptimizationPreview preview, JobOptions options)
        {
            dynamic doc = _app.ActiveDocument;
            var previousUnit = doc.Unit;
            try
            {
                doc.Unit = cdrUnit.cdrInch;
                dynamic selection = GetWorkingRange();
                doc.BeginCommandGroup("BelteNex - aplicar imagem melhorada");
                try
                {
                    ImportOptimizedImage(selection, preview, options);
                    doc.EndCommandGroup();
                    return "Imagem melhorada aplicada. Confira no CorelDRAW e depois clique em Exportar.";
                }
                catch
                {
                    // The group is closed before rethrowing so the document is not left with an
                    // open command group.
                    try { doc.EndCommandGroup(); } catch { }
                    throw;
                }
            }
            finally
            {
                try { doc.Unit = previousUnit; } catch { }
            }
        }

        public string VectorizeSelectedImage(JobOptions options)
        {
            dynamic doc = _app.ActiveDocument;
            var previousUnit = doc.Unit;
            try
            {
                doc.Unit = cdrUnit.cdrInch;
                dynamic selection = GetWorkingRange();
                doc.BeginCommandGroup("BelteNex - vetorizar imagem");
                try
                {
                    VectorizeSelection(selection, options);
                    doc.EndCommandGroup();
                    return "Imagem vetorizada. O vetor foi criado no CorelDRAW para conferencia.";
                }
                catch
                {
                    // Same close-then-rethrow pattern as the apply path.
                    try { doc.EndCommandGroup(); } catch { }
                    throw;
                }
            }
            finally
            {
                try { doc.Unit = previousUnit; } catch { }
            }
        }
    }
}
