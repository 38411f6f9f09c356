/*
 * Exports the current CorelDRAW selection to a PDF whose page is sized to the selection's bounds.
 * The selection's shape IDs are recorded before the original document is changed. The art then
 * goes into a temporary document, is moved to the page origin, is converted to curves and is
 * published as a PDF. The finally block always closes the temporary document and reactivates the
 * original. If the original was changed, it also undoes one step there. It then reselects the
 * recorded shapes and deletes the output file unless the export succeeded.
 */
using VGCore = global::Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void ExportSelectionAsNativePdf(string file)
    {
        dynamic document = _app.ActiveDocument;
        dynamic sourceSelection = _app.ActiveSelectionRange;

        // An empty selection throws before anything is modified, so nothing needs restoring.
        if (System.Convert.ToInt32(sourceSelection.Count) == 0)
        {
            throw new InvalidOperationException(
                "Selecione a arte que deseja exportar em PDF.");
        }

        // The 0.01 floor keeps the page positive when a side is zero, as with a perfectly vertical
        // line.
        double pageWidth = Math.Max(
            0.01,
            System.Convert.ToDouble(sourceSelection.SizeWidth));

        double pageHeight = Math.Max(
            0.01,
            System.Convert.ToDouble(sourceSelection.SizeHeight));

        dynamic sourceIds = ShapeIds(sourceSelection);

        dynamic? tempDocument = null;

        bool savedSuccessfully = false;
        bool originalConverted = false;

        try
        {
            CopySelectionAsCurvesFromOriginal(
                document,
                sourceIds);

            // This is set only after the call returns, so the finally block issues Undo only when
            // the original document was actually touched.
            originalConverted = true;

            try
            {
                // If CreateDocument throws, Documents.Add is tried instead.
                tempDocument = _app.CreateDocument();
            }
            catch
            {
                tempDocument = _app.Documents.Add();
            }

            tempDocument.Unit = VGCore.cdrUnit.cdrInch;

            TrySetPageSize(
                tempDocument.ActivePage,
                pageWidth,
                pageHeight);

            tempDocument.ActiveLayer.Paste();

            dynamic pastedSelection =
                _app.ActiveSelectionRange;

            // Moves the pasted art to the page origin. If setting LeftX/BottomY fails, it shifts
            // by the negated offsets, e.g. LeftX 2.5 and BottomY 1 give Move(-2.5, -1). If both
            // fail, the art stays where it was pasted.
            if (System.Convert.ToInt32(pastedSelection.Count) > 0)
            {
                try
                {
                    pastedSelection.LeftX = 0;
                    pastedSelection.BottomY = 0;
                }
                catch
                {
                    try
                    {
                        pastedSelection.Move(
                            -System.Convert.ToDouble(
                                pastedSelection.LeftX),
                            -System.Convert.ToDouble(
                                pastedSelection.BottomY));
                    }
                    catch
                    {
                    }
                }
            }

            ConvertDocumentObjectsToCurves(tempDocument);

            CorelInterop.PublishPdf(
                _app,
                tempDocument,
                file);

            // A missing file or a zero-length file counts as failure.
            if (File.Exists(file) == false || new System.IO.FileInfo(file).Length == 0)
            {
                throw new InvalidOperationException("O CorelDRAW não retornou um arquivo PDF válido.");
            }

            savedSuccessfully = true;
            tempDocument.Dirty = false;
        }
        finally
        {
            CloseTemporaryDocument(tempDocument);
            SafeActivateDocument(document);

            if (originalConverted)
            {
                try
                {
                    document.Undo();
                }
                catch
                {
                }

                SafeActivateDocument(document);
            }

            RestoreSelectionByIds(sourceIds);

            // On any failure, including an exception, a partial or empty output file is removed.
            if (savedSuccessfully == false)
            {
                TryDeleteFile(file);
            }
        }
    }
}
