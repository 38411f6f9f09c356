/*
 * Applies a product-specific finish to the CorelDRAW working range and returns a status message
 * for the user. The synchronous path works in inches, skips work when a finish already exists, and
 * wraps its edits in one document command group. It dispatches to a close routine per product,
 * then selects the captured output and groups it. The async wrapper can first run a fabric
 * compensation step for Faixa or Lona.
 */
using Corel.Interop.VGCore;
using System;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    public string ApplyVisualFinish(JobOptions options)
    {
        var document = _app.ActiveDocument;
        var previousUnit = document.Unit;
        // All sizes below are in inches; the finally block restores the caller's unit even when
        // the finish fails.
        document.Unit = cdrUnit.cdrInch;
        try
        {
            var range = GetWorkingRange();

            // Running it twice leaves the document unchanged and returns a reminder instead.
            if (HasVisualFinish(range))
                return "Este acabamento ja foi aplicado. Confira no CorelDRAW e depois clique em Exportar.";

            document.BeginCommandGroup("BelteNex - acabamento");
            try
            {
                BeginVisualFinishCapture();
                if (options.Product == ProductType.Faixa
                    && options.FinalWidthCentimeters.HasValue
                    && options.FinalHeightCentimeters.HasValue
                    && options.FinalWidthCentimeters.Value > 0
                    && options.FinalHeightCentimeters.Value > 0
                    && !HasVisualFinish(range))
                {
                    // Centimetres become inches, e.g. 300 cm / 2.54 ≈ 118.11 in.
                    range.SetSize(options.FinalWidthCentimeters.Value / 2.54, options.FinalHeightCentimeters.Value / 2.54);
                    // The range is re-read from the active selection after the resize, and capture
                    // starts again before the close routines run.
                    range = _app.ActiveSelectionRange;
                    BeginVisualFinishCapture();
                }

                var info = BuildInfoTextForAppliedFinish(options);
                switch (options.Product)
                {
                    case ProductType.Faixa:
                        CloseFaixa(range, options, info);
                        break;
                    case ProductType.Banner:
                        CloseBanner(range, options, info);
                        break;
                    case ProductType.Lona:
                        CloseLona(range, options, info);
                        break;
                    case ProductType.Cavalete:
                        CloseCavalete(range, options, info);
                        break;
                    default:
                        // Any other product lands in the catch below, which closes the command
                        // group and rethrows.
                        throw new InvalidOperationException("Este acabamento não suporta aplicação separada.");
                }

                SelectCapturedVisualFinishOutput(range);
                GroupActiveSelectionAsVisualFinish();

                document.EndCommandGroup();
                return "Acabamento aplicado. Confira no CorelDRAW e depois clique em Exportar.";
            }
            catch
            {
                // A failure while ending the group is ignored, so the original exception is the
                // one that propagates.
                try { document.EndCommandGroup(); } catch { }
                throw;
            }
        }
        finally
        {
            try { document.Unit = previousUnit; } catch { }
        }
    }

    public async Task<string> ApplyVisualFinishAsync(JobOptions options, CancellationToken cancellationToken = default)
    {
        if (options.FabricUseAi && options.Product is ProductType.Faixa or ProductType.Lona)
        {
            var compensationInfo = await PrepareFabricCompensationAsync(options, cancellationToken);
            // The copy turns FabricUseAi off, and the synchronous finish then runs with the flag
            // cleared.
            var finish = ApplyVisualFinish(options with { FabricUseAi = false });
            return compensationInfo + Environment.NewLine + finish;
        }

        return ApplyVisualFinish(options);
    }
}
