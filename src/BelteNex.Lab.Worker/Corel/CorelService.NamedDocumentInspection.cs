/*
 * Gathers facts about the active drawing for one inspection call: the size and order number read
 * from its name, its path, and how many shapes are selected, with their size and whether they
 * already carry a finish.
 */
using System.Windows.Forms;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public (
        bool success,
        string? orderNumber,
        dynamic fullPath,
        double? widthCm,
        double? heightCm,
        double finishWidthCm,
        double finishHeightCm,
        dynamic selectionCount,
        dynamic hasPreparedFinish
    ) InspectNamedDocument()
    {
        dynamic doc = _app.ActiveDocument;
        var sizeFromName = TryGetSizeFromDocumentName();
        dynamic selectionCount = Convert.ToInt32(_app.ActiveSelectionRange.Count);
        // With nothing selected, the selection is not measured and the finish size is reported as
        // 0 by 0.
        var finish = selectionCount > 0
            ? GetSelectionSize()
            : (0.0, 0.0);

        // Success is always true here, and width and height stay null when the name gives no size.
        return (
            true,
            TryGetOrderNumberFromDocumentName(),
            Convert.ToString(doc.FullFileName) ?? Convert.ToString(doc.Name),
            sizeFromName?.Item1,
            sizeFromName?.Item2,
            finish.Item1,
            finish.Item2,
            selectionCount,
            selectionCount > 0 && HasPreparedFinish(_app.ActiveSelectionRange)
        );
    }

    /// <summary>
    /// A finish counts as prepared if any of the three checks matches, and checking stops at the
    /// first match.
    /// </summary>
    private static bool HasPreparedFinish(dynamic range)
    {
        return HasVisualFinish(range)
            || HasLonaPanels(range)
            || HasAdhesivePanels(range);
    }
}
