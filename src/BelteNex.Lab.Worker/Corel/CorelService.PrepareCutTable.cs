/*
 * Prepares the active document for a cut table as one undoable command group. It sets units to
 * inches, finishes and arranges the working shapes, replaces the helper marks and lines, and
 * selects the arranged shapes plus helpers. It returns a summary of the counts. On failure the
 * group is ended and undone, and the original unit is restored either way.
 */
using Corel.Interop.VGCore;
using System.Collections;
using System.Collections.Generic;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string PrepareCutTable(JobOptions options)
    {
        dynamic doc = _app.ActiveDocument;
        // Captured before switching to inches so the finally block can put it back.
        dynamic oldUnit = doc.Unit;
        dynamic? group = null;
        var groupOpen = false;
        // Stays true after EndCommandGroup, so a failure while counting cuts still undoes the
        // finished group.
        var groupBegun = false;
        List<object> arrangedShapes;
        try
        {
            doc.Unit = cdrUnit.cdrInch;
            group = GetWorkingRange();
            doc.BeginCommandGroup("BelteNex - preparar mesa de corte");
            groupOpen = groupBegun = true;
            group = ApplyCutTableFinishAndGroup(group, options);
            dynamic correctedGroup = ArrangeForCutTable(group, options, out arrangedShapes);
            dynamic marks = CreateCutTableMarksForLayout(correctedGroup, options);
            DeleteAllCutTableHelpers();
            AddCutTableMarks(marks, null);
            AddCutTableLines(correctedGroup, null);
            dynamic shapes = _app.CreateShapeRange();
            foreach (object shape in arrangedShapes)
            {
                shapes.Add((dynamic)shape);
            }
            AddHelperShapesToRange(shapes);
            _app.ActiveDocument.ClearSelection();
            shapes.CreateSelection();
            doc.EndCommandGroup();
            groupOpen = false;
            var lineCount = 0;
            // Sums each shape's Cuts count; three shapes with two cuts each give 6.
            foreach (dynamic shape in (IEnumerable)correctedGroup)
            {
                lineCount += shape.Cuts.Count;
            }
            return $"Mesa preparada com {arrangedShapes.Count} arte(s), {marks.Count} marca(s) de registro e {lineCount} camada(s) de corte.";
        }
        catch
        {
            // The group is closed before undoing so that Undo reverts the whole step at once; a
            // failure before the group began undoes nothing.
            if (groupOpen)
            {
                try { doc.EndCommandGroup(); } catch { }
            }
            if (groupBegun) try { doc.Undo(); } catch { }
            throw;
        }
        finally
        {
            // Restore errors are swallowed so they cannot replace the result or the original
            // exception.
            try { doc.Unit = oldUnit; } catch { }
        }
    }
}
