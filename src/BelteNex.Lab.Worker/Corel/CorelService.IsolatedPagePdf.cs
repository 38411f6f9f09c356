/*
 * Exports the active page to PDF from a clone of the document, showing either only the cut-line
 * shapes or all the other shapes. The clone is filtered by shape name, converted to curves,
 * exported and checked for a non-empty file, and cleanup always closes the clone and reactivates
 * the original.
 */
using System.Drawing.Imaging;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void ExportIsolatedPageAsPdf(bool cutOnly, string file)
    {
        dynamic doc = _app.ActiveDocument;
        dynamic? tempDoc = null;
        var ok = false;

        try
        {
            tempDoc = doc.Clone();
            tempDoc.Activate();

            dynamic shapes = tempDoc.ActivePage.Shapes.All;
            var cutShapeIndexes = new HashSet<int>();

            for (var i = 1; i <= Convert.ToInt32(shapes.Count); i++)
            {
                var name = Convert.ToString(shapes.Item(i).Name);
                if (string.Equals(name, "FACA_CORTE", StringComparison.OrdinalIgnoreCase))
                {
                    cutShapeIndexes.Add(i);
                }
            }

            // If no shape is named FACA_CORTE, the first shape (index 1) counts as the cut shape;
            // an empty page leaves the set empty.
            if (cutShapeIndexes.Count == 0 && Convert.ToInt32(shapes.Count) > 0)
            {
                cutShapeIndexes.Add(1);
            }

            for (var i = 1; i <= Convert.ToInt32(shapes.Count); i++)
            {
                dynamic shape = shapes.Item(i);
                var visible = cutShapeIndexes.Contains(i);
                // With cutOnly true and the set {3}, only shape 3 shows; with cutOnly false, every
                // shape except 3 shows.
                shape.Visible = cutOnly ? visible : !visible;
            }

            ConvertDocumentObjectsToCurves(tempDoc);
            tempDoc.ClearSelection();

            var export = CorelInterop.ExportPdf(_app, tempDoc, file, currentPage: true);
            export.Finish();

            if (!File.Exists(file) || new FileInfo(file).Length == 0)
            {
                throw new InvalidOperationException("O CorelDRAW não retornou um arquivo PDF válido.");
            }

            ok = true;
            tempDoc.Dirty = false;
        }
        finally
        {
            CloseTemporaryDocument(tempDoc);
            SafeActivateDocument(doc);

            // ok is set only after the file check, so a failed or empty export deletes the output
            // file.
            if (!ok)
            {
                TryDeleteFile(file);
            }
        }
    }
}
