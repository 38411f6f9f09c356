/*
 * Applies a product-specific finish to the working range of the active CorelDRAW document as one
 * undoable command group, and returns a status message for the user. Document units are switched
 * to inches and Optimization is turned on during the work; both are restored in the finally block.
 * Faixa may first be resized to its final size and Lona may be resized by a helper. The product's
 * close method then draws the finish, and the captured output is selected and grouped.
 */
using Corel.Interop.VGCore;
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string ApplyVisualFinish(JobOptions options)
    {
        dynamic document = _app.ActiveDocument;
        dynamic previousUnit = document.Unit;
        bool previousOptimization = _app.Optimization;
        try
        {
            _app.Optimization = true;
            document.Unit = cdrUnit.cdrInch;

            dynamic range = GetWorkingRange();
            // An existing finish returns early, before any command group opens, so the document is
            // left unchanged.
            if (HasVisualFinish(range))
            {
                return "Este acabamento ja foi aplicado. Confira no CorelDRAW e depois clique em Exportar.";
            }

            document.BeginCommandGroup("BelteNex - acabamento");
            try
            {
                BeginVisualFinishCapture();
                if (options.Product == ProductType.Faixa &&
                    options.FinalWidthCentimeters is > 0 &&
                    options.FinalHeightCentimeters is > 0 &&
                    !HasVisualFinish(range))
                {
                    // Centimeters are divided by 2.54 because the unit is inches, e.g. 300 cm
                    // becomes 118.11 in.
                    range.SetSize(options.FinalWidthCentimeters.Value / 2.54, options.FinalHeightCentimeters.Value / 2.54);
                    // After the resize, the range is re-read from the active selection and capture
                    // begins again.
                    range = _app.ActiveSelectionRange;
                    BeginVisualFinishCapture();
                }
                else if (options.Product == ProductType.Lona)
                {
                    range = ResizeLonaSelectionFromStructureIfNeeded(range, options);
                }

                string info = BuildInfoTextForAppliedFinish(options);
                switch (options.Product)
                {
                    case ProductType.Faixa: CloseFaixa(range, options, info); break;
                    case ProductType.Banner: CloseBanner(range, options, info); break;
                    case ProductType.Lona: CloseLona(range, options, info); break;
                    case ProductType.XBanner: CloseXBanner(range, options, info); break;
                    case ProductType.RollUp: CloseRollUp(range, options, info); break;
                    case ProductType.Cavalete: CloseCavalete(range, options, info); break;
                    // Products without a case throw here; the catch below closes the group and
                    // rethrows.
                    default: throw new InvalidOperationException("Este acabamento não suporta aplicação separada.");
                }

                SelectCapturedVisualFinishOutput(range);
                GroupActiveSelectionAsVisualFinish();
                document.EndCommandGroup();
                return "Acabamento aplicado. Confira no CorelDRAW e depois clique em Exportar.";
            }
            catch
            {
                // The group is closed so it is not left open, and a failure while closing is
                // swallowed so the original exception propagates.
                try { document.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            // Each restore has its own try, so a failed unit restore does not skip the
            // Optimization restore.
            try { document.Unit = previousUnit; } catch { }
            try
            {
                _app.Optimization = previousOptimization;
                // The window is refreshed only when Optimization was off before, so the screen
                // shows the changes.
                if (!previousOptimization)
                {
                    _app.ActiveWindow.Refresh();
                }
            }
            catch { }
        }
    }
}
