/*
 * Selects the output range built from two shape-id sets, or marks the active selection as a visual
 * finish, grouping it first when it holds several shapes. Both paths swallow any exception and
 * leave the selection unchanged from that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Corel.Interop.VGCore;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        private void SelectOutputRange(HashSet<long> selectedShapeIds, HashSet<long> pageShapeIdsBefore)
        {
            try
            {
                dynamic output = BuildOutputRange(selectedShapeIds, pageShapeIdsBefore);
                if (output == null) return;
                if (Convert.ToInt32(output.Count) > 0) { _app.ActiveDocument.ClearSelection(); output.CreateSelection(); }
            }
            catch { }
        }

        private void GroupActiveSelectionAsVisualFinish()
        {
            try
            {
                dynamic selection = _app.ActiveSelectionRange;
                int count = Convert.ToInt32(selection.Count);
                if (count <= 0) return;
                // A single shape is marked as it is, without grouping.
                if (count <= 1)
                {
                    dynamic child = selection.Item(1);
                    MarkVisualFinish(child);
                    child.CreateSelection();
                }
                else
                {
                    // Two or more shapes become one group, which is marked and reselected.
                    dynamic group = selection.Group();
                    MarkVisualFinish(group);
                    group.CreateSelection();
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces any earlier capture list with a new empty one.
        /// </summary>
        private void BeginVisualFinishCapture() => _visualFinishCapture = new List<dynamic>();
    }
}
