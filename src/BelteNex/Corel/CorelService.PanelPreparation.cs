/*
 * Splits the selected artwork in the active CorelDRAW document into panels for two job types,
 * adhesive and lona, and returns a status message for the user. Both methods follow the same
 * sequence: switch the document to inches, read the working range, and stop early if panels
 * already exist. Otherwise they build the panels inside one command group and always restore the
 * caller's unit.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string PrepareAdhesivePanels(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        dynamic previousUnit = document.Unit;

        try
        {
            // Inches are set before the range is read and the panels are built; the finally block
            // puts the previous unit back.
            document.Unit = cdrUnit.cdrInch;
            var range = GetWorkingRange();
            // This early return opens no command group, but the finally block still restores the
            // unit.
            if (HasAdhesivePanels(range))
                return "Este adesivo ja esta fatiado. Confira no CorelDRAW e clique em Exportar.";

            // The command group makes all panel creation a single undoable step.
            document.BeginCommandGroup("BelteNex - separar adesivo");
            try
            {
                CreateAdhesivePanels(range, options, keepOriginal: true);
                document.EndCommandGroup();
                return "Adesivo separado abaixo da arte original. Confira as partes e depois clique em Exportar.";
            }
            catch
            {
                // The group is closed on failure too, so it is not left open. Any error from
                // closing is swallowed so that throw rethrows the original exception.
                try
                {
                    document.EndCommandGroup();
                }
                catch
                {
                }

                throw;
            }
        }
        finally
        {
            // Errors while restoring the unit are swallowed so they cannot replace the returned
            // message or the exception in flight.
            try
            {
                document.Unit = previousUnit;
            }
            catch
            {
            }
        }
    }

    public string PrepareLonaPanels(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        dynamic previousUnit = document.Unit;

        try
        {
            document.Unit = cdrUnit.cdrInch;
            var range = GetWorkingRange();
            // Same guard, grouping and unit restore as the adhesive path, applied to lona panels.
            if (HasLonaPanels(range))
                return "As emendas já estão preparadas. Confira no CorelDRAW e clique em Exportar.";

            document.BeginCommandGroup("BelteNex - emendas e sobreposicao");
            try
            {
                CreateLonaPanels(range, options, keepOriginal: true);
                document.EndCommandGroup();
                return "Emendas preparadas abaixo da arte selecionada. Confira a sobreposição e depois clique em Exportar.";
            }
            catch
            {
                try
                {
                    document.EndCommandGroup();
                }
                catch
                {
                }

                throw;
            }
        }
        finally
        {
            try
            {
                document.Unit = previousUnit;
            }
            catch
            {
            }
        }
    }
}
