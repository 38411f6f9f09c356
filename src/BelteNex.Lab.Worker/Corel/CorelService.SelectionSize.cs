/*
 * Measures the working shape range in centimetres, and builds info text for one finished piece.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static string BuildInfoTextForAppliedFinish(JobOptions options)
    {
        // Sets quantity to 1 and copy index and total to 0 on a copy, leaving the caller's options
        // unchanged.
        return BuildInfoText(
            options with
            {
                Quantity = 1,
                CopyIndex = 0,
                CopyTotal = 0
            },
            null,
            null,
            null,
            null);
    }

    public (double WidthCm, double HeightCm) GetSelectionSize()
    {
        dynamic doc = _app.ActiveDocument;
        var previousUnit = doc.Unit;
        try
        {
            // Sizes are read in inches and then multiplied by 2.54, so a 4-inch width gives 10.16
            // cm.
            doc.Unit = cdrUnit.cdrInch;
            dynamic shapeRange = GetWorkingRange();
            double width = Convert.ToDouble(shapeRange.SizeWidth) * 2.54;
            double height = Convert.ToDouble(shapeRange.SizeHeight) * 2.54;
            return (width, height);
        }
        finally
        {
            // A failed unit restore is swallowed, so it cannot replace the returned size or an
            // earlier exception.
            try
            {
                doc.Unit = previousUnit;
            }
            catch { }
        }
    }
}
