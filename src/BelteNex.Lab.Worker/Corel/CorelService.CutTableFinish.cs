/*
 * Applies a cut-table finish to each shape of a CorelDRAW selection and groups each shape with
 * whatever the finish added to the page. Selections that already carry helpers, use the Adesivo
 * finish or hold Lona panels come back unchanged, and a selection with a visual finish is only
 * grouped. Each remaining shape is handled in turn, and the results become the new active
 * selection.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CorelDRAW = Corel.Interop.VGCore.Application;
using CorelDocument = Corel.Interop.VGCore.Document;
using CorelShape = Corel.Interop.VGCore.Shape;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private dynamic ApplyCutTableFinishAndGroup(dynamic selection, JobOptions options)
    {
        if (HasCutTableHelpers(selection) || options.CutTableFinish == ProductType.Adesivo)
        {
            return selection;
        }

        if (HasLonaPanels(selection))
        {
            return selection;
        }

        if (HasVisualFinish(selection))
        {
            return GroupFinishedSelectionForCutTable(selection);
        }

        var finished = new List<object>();
        // Items are read 1-based, from 1 to Count inclusive.
        for (var index = 1; index <= Convert.ToInt32(selection.Count); index++)
        {
            var shape = selection.Item(index);
            if (!IsCutTableHelper(shape))
            {
                finished.Add(shape);
            }
        }
        // When the selection holds only helpers there is nothing to finish, so the original
        // selection is returned.
        if (finished.Count == 0)
        {
            return selection;
        }

        var finishedRange = _app.CreateShapeRange();
        foreach (var item in finished)
        {
            // The snapshot is taken per item, right before its Close call, so the later diff picks
            // up only shapes that appeared for this item.
            var shapesBefore = ShapeIds(_app.ActivePage.Shapes.All);
            var itemRange = _app.CreateShapeRange();
            itemRange.Add(item);
            var cutOptions = CutTableFinishOptions(options);
            var cutInfo = BuildInfoText(cutOptions, null, null, null, null);
            // Product kinds outside these four cases add nothing, so the item stays ungrouped.
            switch (cutOptions.Product)
            {
                case ProductType.Faixa:
                    CloseFaixa(itemRange, cutOptions, cutInfo);
                    break;
                case ProductType.Banner:
                    CloseBanner(itemRange, cutOptions, cutInfo);
                    break;
                case ProductType.Lona:
                    CloseLona(itemRange, cutOptions, cutInfo);
                    break;
                case ProductType.Cavalete:
                    CloseCavalete(itemRange, cutOptions, cutInfo);
                    break;
            }

            var visualGroup = _app.CreateShapeRange();
            visualGroup.Add(item);
            foreach (var shape in ShapesAddedSince(shapesBefore))
            {
                visualGroup.Add(shape);
            }

            // An item is grouped only when shapes were added for it; a lone item goes in
            // ungrouped.
            var finishedItem = Convert.ToInt32(visualGroup.Count) > 1 ? visualGroup.Group() : item;
            finishedRange.Add(finishedItem);
        }

        var document = _app.ActiveDocument;
        // Clearing first makes the returned active range hold only the finished items.
        document.ClearSelection();
        finishedRange.CreateSelection();
        return _app.ActiveSelectionRange;
    }
}
