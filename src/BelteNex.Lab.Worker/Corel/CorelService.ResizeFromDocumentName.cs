/*
 * Resizes the active document's current selection to the centimetre size read from the document's
 * name. It first checks that the document is still the expected one, the size is within 10000 cm,
 * and the art has no prepared finish. The resize runs in inches, and the original unit is always
 * restored.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public void ResizeFromDocumentName(string expectedPath)
    {
        var doc = _app.ActiveDocument;

        // Falls back to Name when FullFileName converts to null; case is ignored.
        if (
            !string.Equals(
                Convert.ToString(doc.FullFileName) ?? Convert.ToString(doc.Name),
                expectedPath,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("O documento ativo mudou. Confira a arte e tente novamente.");

        var size = TryGetSizeFromDocumentName()
                   ?? throw new InvalidOperationException("Medida não encontrada no nome do documento.");

        if (size.WidthCm > 10000 || size.HeightCm > 10000)
            throw new InvalidOperationException("Medida do nome fora do limite de 10000 cm.");

        if (HasPreparedFinish(_app.ActiveSelectionRange))
            throw new InvalidOperationException("A arte já possui acabamento. Ajuste o tamanho a partir da arte original.");

        var restoreUnit = doc.Unit;

        try
        {
            // SetSize takes values in the document unit, so inches are set here; the outer finally
            // restores the unit even if resizing throws.
            doc.Unit = cdrUnit.cdrInch;
            doc.BeginCommandGroup("BelteNex - medida do nome do arquivo");

            try
            {
                // Centimetres become inches, e.g. 254 cm / 2.54 = 100 in.
                _app.ActiveSelectionRange.SetSize(size.WidthCm / 2.54, size.HeightCm / 2.54);
            }
            finally
            {
                doc.EndCommandGroup();
            }
        }
        finally
        {
            doc.Unit = restoreUnit;
        }
    }
}
