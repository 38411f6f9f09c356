/*
 * Rebuilds the document selection from the original selection plus any shapes held in
 * _visualFinishCapture, then always clears that capture. AddRangeItems copies a shape range item
 * by item, or adds the source as one object when it cannot be read as a range. Shapes that fail to
 * add are skipped without error.
 */
using System;
using CorelDRAW = Corel.Interop.VGCore;
using System.Linq;
using Microsoft.Win32;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        private void SelectCapturedVisualFinishOutput(dynamic originalSelection)
        {
            try
            {
                dynamic selection = _app.CreateShapeRange();
                AddRangeItems(selection, originalSelection);
                if (_visualFinishCapture != null)
                {
                    foreach (dynamic shape in _visualFinishCapture)
                    {
                        try { selection.Add(shape); } catch { }
                    }
                }
                // The selection is replaced only when at least one shape was collected, so an
                // empty result leaves the current selection as it was.
                if (Convert.ToInt32(selection.Count) > 0)
                {
                    _app.ActiveDocument.ClearSelection();
                    selection.CreateSelection();
                }
            }
            catch { }
            finally { _visualFinishCapture = null; }
        }

        private static void AddRangeItems(dynamic target, dynamic source)
        {
            try
            {
                int count = Convert.ToInt32(source.Count);
                // Range items are 1-based, so a count of 3 adds Item(1) through Item(3).
                for (int i = 1; i <= count; i++)
                {
                    try { target.Add(source.Item(i)); } catch { }
                }
                return;
            }
            catch { }

            // This is reached only when reading Count failed, so the source is treated as a single
            // shape.
            try { target.Add(source); } catch { }
        }
    }
}
