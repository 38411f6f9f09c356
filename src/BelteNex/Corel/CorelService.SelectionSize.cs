/*
 * Builds the order label text for a job and measures the current working shape range in
 * centimetres. The size read switches the active document's unit to inches and restores the
 * previous unit afterwards.
 */
using Corel.Interop.VGCore;
using BelteNex.Models;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static string BuildInfoText(JobOptions options)
    {
        var companySegment = options.IsReseller
            ? string.Empty
            : $"{options.CompanyName.Trim().ToUpperInvariant()} - ";

        var text = $"{companySegment}PED {options.OrderNumber} - {DateTime.Today:dd/MM/yyyy}";
        // A copy index takes priority over quantity. For example, CopyIndex 2 with CopyTotal 3
        // appends " - QTD 2/3" even when Quantity is 5.
        if (options.CopyTotal > 1 && options.CopyIndex > 0)
        {
            text += $" - QTD {options.CopyIndex}/{options.CopyTotal}";
        }
        else if (options.Quantity > 1)
        {
            text += $" - QTD {options.Quantity} UND";
        }

        return text;
    }

    private static string BuildInfoTextForAppliedFinish(JobOptions options)
    {
        // Setting Quantity to 1 and clearing both copy fields means neither branch matches, so no
        // QTD segment is added.
        return BuildInfoText(options with
        {
            Quantity = 1,
            CopyIndex = 0,
            CopyTotal = 0
        });
    }

    public (double WidthCm, double HeightCm) GetSelectionSize()
    {
        dynamic shapeRange = GetWorkingRange();
        dynamic doc = _app.ActiveDocument;
        dynamic oldUnit = doc.Unit;

        try
        {
            doc.Unit = cdrUnit.cdrInch;
            // The size is read in inches and converted, so 4 in becomes 10.16 cm.
            var widthCm = Convert.ToDouble(shapeRange.SizeWidth) * 2.54;
            var heightCm = Convert.ToDouble(shapeRange.SizeHeight) * 2.54;
            return (widthCm, heightCm);
        }
        finally
        {
            try
            {
                doc.Unit = oldUnit;
            }
            catch
            {
                // Ignore restore failures so they do not hide the original error.
            }
        }
    }
}
