using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Restores the given selection, converts it to curves inside one undo step and copies the
    /// result; on any failure the undo step is closed and undone, and the original exception is
    /// rethrown.
    /// </summary>
    private void CopySelectionAsCurvesFromOriginal(dynamic document, HashSet<long> originalSelectionIds)
    {
        var commandGroupOpen = false;
        try
        {
            SafeActivateDocument(document);
            RestoreSelectionByIds(originalSelectionIds);
            document.BeginCommandGroup("BelteNex - PDF em curvas");
            // Set only after BeginCommandGroup succeeds, so the catch closes just a group that was
            // actually opened.
            commandGroupOpen = true;
            ConvertActiveSelectionToCurves();

            dynamic selection = _app.ActiveSelectionRange;
            // Conversion can leave nothing selected; copying then would put no shapes on the
            // clipboard.
            if (Convert.ToInt32(selection.Count) == 0)
            {
                throw new InvalidOperationException("Não foi possível preparar a seleção para PDF.");
            }

            selection.Copy();
            document.EndCommandGroup();
            commandGroupOpen = false;
        }
        catch
        {
            if (commandGroupOpen)
            {
                // A failure while closing or undoing the group is swallowed so the original
                // exception is the one rethrown; the undo puts back what was already converted.
                try
                {
                    document.EndCommandGroup();
                }
                catch
                {
                }
                try
                {
                    document.Undo();
                }
                catch
                {
                }
            }

            throw;
        }
    }
}
