/*
 * Groups a selection's non-helper shapes for the cut table and makes that result the active
 * selection.
 */
using System;
using System.Windows.Forms;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        private object GroupFinishedSelectionForCutTable(dynamic selection)
        {
            var cutSelection = _app.CreateShapeRange();

            // Items are 1-based, so the loop ends at Count inclusive.
            for (int i = 1; i <= Convert.ToInt32(selection.Count); i++)
            {
                var shape = selection.Item(i);
                if (!IsCutTableHelper(shape))
                    cutSelection.Add(shape);
            }

            // An empty or helpers-only selection comes back unchanged.
            if (Convert.ToInt32(cutSelection.Count) == 0)
                return selection;

            var groupRange = _app.CreateShapeRange();
            // One shape is kept as is; two or more are grouped.
            var groupResult = Convert.ToInt32(cutSelection.Count) > 1
                ? cutSelection.Group()
                : cutSelection.Item(1);
            groupRange.Add(groupResult);

            _app.ActiveDocument.ClearSelection();
            groupRange.CreateSelection();

            return _app.ActiveSelectionRange;
        }
    }
}
