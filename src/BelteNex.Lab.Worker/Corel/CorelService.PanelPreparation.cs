/*
 * Prepares panels in the active CorelDRAW document from the current working range, in one of two
 * variants: adhesive or lona. Both methods follow the same flow: switch to inches, skip the work
 * if panels already exist, and create the panels inside one command group. Each returns a status
 * message for the user.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string PrepareAdhesivePanels(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        var unit = document.Unit;
        try
        {
            // Inches are set before the range is read and panels are created, so all measurements
            // use that unit. The finally block restores the caller's unit even when an exception
            // is thrown.
            document.Unit = cdrUnit.cdrInch;
            dynamic workingRange = GetWorkingRange();
            // Returning here, before any command group opens, stops a repeated call from adding a
            // second set of panels.
            if (HasAdhesivePanels(workingRange)) return "Este adesivo ja esta fatiado. Confira no CorelDRAW e clique em Exportar.";
            document.BeginCommandGroup("BelteNex - separar adesivo");
            try
            {
                CreateAdhesivePanels(workingRange, options, keepOriginal: true);
                document.EndCommandGroup();
                return "Adesivo separado abaixo da arte original. Confira as partes e depois clique em Exportar.";
            }
            catch
            {
                // The group is closed even on failure, and any error from closing it is swallowed
                // so the original exception is the one rethrown.
                try { document.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            try { document.Unit = unit; } catch { }
        }
    }

    /// <summary>
    /// Same flow as PrepareAdhesivePanels, but it uses the lona check and lona panel creation.
    /// </summary>
    public string PrepareLonaPanels(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        var unit = document.Unit;
        try
        {
            document.Unit = cdrUnit.cdrInch;
            dynamic workingRange = GetWorkingRange();
            if (HasLonaPanels(workingRange)) return "As emendas já estão preparadas. Confira no CorelDRAW e clique em Exportar.";
            document.BeginCommandGroup("BelteNex - emendas e sobreposicao");
            try
            {
                CreateLonaPanels(workingRange, options, keepOriginal: true);
                document.EndCommandGroup();
                return "Emendas preparadas abaixo da arte selecionada. Confira a sobreposição e depois clique em Exportar.";
            }
            catch
            {
                try { document.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            try { document.Unit = unit; } catch { }
        }
    }
}
