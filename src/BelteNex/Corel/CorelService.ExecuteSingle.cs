/*
 * Runs one production job on the active document inside a single undoable command group. It
 * records the working range and the page's shape ids, applies product-specific finishing, closes
 * the group, optionally asks the caller to approve a preview, and optionally exports a JPEG. The
 * cut-table product takes its own path and returns before any resizing or finishing. Because all
 * edits sit in one group, a single Undo reverts them; this happens on rejection, when
 * undoAfterExport is set, and on any exception. commandGroupStarted records whether the group is
 * still open, so the error path closes it only then.
 */
using BelteNex.Automation;
using BelteNex.Loyalty;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private ExecutionResult ExecuteSingle(dynamic document, JobOptions options, Func<ProductionPreview, bool>? approvePreview, bool undoAfterExport)
    {
        bool approved = false;
        dynamic sourceRange = GetWorkingRange();
        // Both id sets are taken before any edit. They are used later only by SelectOutputRange,
        // when no finish output was selected.
        var sourceShapeIds = ShapeIds(sourceRange);
        var pageShapeIds = ShapeIds(_app.ActivePage.Shapes.All);
        // Set right after BeginCommandGroup and cleared at every EndCommandGroup, so the catch
        // block knows whether the group still needs closing.
        bool commandGroupStarted = false;
        bool visualFinishOutputSelected = false;

        try
        {
            document.BeginCommandGroup("BelteNex");
            commandGroupStarted = true;

            if (options.Product == ProductType.MesaCorte)
            {
                var cutResult = PrepareAndExportCutTable(
                    sourceRange,
                    options,
                    approvePreview,
                    out approved);
                // The cut table path ends here; a rejected preview closes the group and undoes it,
                // an approved one only closes it.
                if (!approved)
                {
                    document.EndCommandGroup();
                    commandGroupStarted = false;
                    document.Undo();
                    return ExecutionResult.Canceled;
                }

                document.EndCommandGroup();
                commandGroupStarted = false;

                return new ExecutionResult(true, cutResult);
            }

            if (options.Product == ProductType.Faixa &&
                options.FinalWidthCentimeters is > 0 &&
                options.FinalHeightCentimeters is > 0 &&
                !HasVisualFinish(sourceRange))
            {
                // Centimeters are divided by 2.54 to give inches; for example, 300 cm by 90 cm
                // becomes about 118.11 by 35.43. Art that already has a visual finish is not
                // resized.
                sourceRange.SetSize(options.FinalWidthCentimeters.GetValueOrDefault() / 2.54, options.FinalHeightCentimeters.GetValueOrDefault() / 2.54);
                // After resizing, sourceRange is reread from the active selection, so all later
                // steps work on that range.
                sourceRange = _app.ActiveSelectionRange;
            }
            else if (options.Product == ProductType.Lona &&
                     options.CalculateLonaFromStructure &&
                     options.StructureOuterWidthCentimeters is > 0 &&
                     options.StructureOuterHeightCentimeters is > 0)
            {
                // For lona built from a structure, the size comes from CalculateLonaInstallation
                // rather than from the final size fields.
                var finished = CalculateLonaInstallation(options);
                sourceRange.SetSize(finished.FinishedWidthCm / 2.54, finished.FinishedHeightCm / 2.54);
                sourceRange = _app.ActiveSelectionRange;
            }

            // The technical margin applies to faixa, banner, lona and cavalete, except lona that
            // is panelized.
            bool addTechnicalMargin = options.Product is ProductType.Faixa or ProductType.Banner or ProductType.Lona or ProductType.Cavalete &&
                                      !(options.Product == ProductType.Lona && options.LonaPanelize);
            // Capture starts only when the art has no visual finish yet, so running the job again
            // on finished art captures nothing new.
            dynamic capturesVisualFinish = addTechnicalMargin && !HasVisualFinish(sourceRange);
            if (capturesVisualFinish)
            {
                BeginVisualFinishCapture();
            }

            string infoText = BuildInfoText(options);
            switch (options.Product)
            {
                case ProductType.Faixa:
                    // Art that already has a visual finish only gets its info text updated instead
                    // of being closed again. The same rule holds for banner, lona and cavalete.
                    if (!HasVisualFinish(sourceRange))
                    {
                        CloseFaixa(sourceRange, options, infoText);
                    }
                    else
                    {
                        UpdateVisualFinishInfoText(sourceRange, infoText);
                    }
                    break;
                case ProductType.Banner:
                    if (!HasVisualFinish(sourceRange))
                    {
                        CloseBanner(sourceRange, options, infoText);
                    }
                    else
                    {
                        UpdateVisualFinishInfoText(sourceRange, infoText);
                    }
                    break;
                case ProductType.Lona:
                    // Panelized lona gets neither closing nor an info text update here.
                    if (!options.LonaPanelize)
                    {
                        if (!HasVisualFinish(sourceRange))
                        {
                            CloseLona(sourceRange, options, infoText);
                        }
                        else
                        {
                            UpdateVisualFinishInfoText(sourceRange, infoText);
                        }
                    }
                    break;
                case ProductType.Cavalete:
                    if (!HasVisualFinish(sourceRange))
                    {
                        CloseCavalete(sourceRange, options, infoText);
                    }
                    else
                    {
                        UpdateVisualFinishInfoText(sourceRange, infoText);
                    }
                    break;
                case ProductType.Adesivo:
                    // Panels are created only when none exist yet. The boundary line is added only
                    // when panelizing is off, and only once.
                    if (options.AdhesivePanelize)
                    {
                        if (!HasAdhesivePanels(sourceRange))
                        {
                            CreateAdhesivePanels(sourceRange, options, keepOriginal: false);
                        }
                    }
                    else if (options.AddBoundaryLine && !HasArtworkBoundary(sourceRange))
                    {
                        AddArtworkBoundary(sourceRange, options.BoundaryLineThicknessMillimeters);
                    }
                    break;
                case ProductType.Etiqueta:
                    CreateCutContour(sourceRange, options);
                    break;
                case ProductType.Imagem:
                    if (!HasOptimizedImage(sourceRange))
                    {
                        OptimizeSelectedImage(sourceRange, options);
                        // Marks the optimized image as the selected output, so SelectOutputRange
                        // is skipped.
                        visualFinishOutputSelected = true;
                    }
                    break;
            }

            if (capturesVisualFinish)
            {
                // Grouping the captured finish happens before the command group is closed.
                SelectCapturedVisualFinishOutput(sourceRange);
                GroupActiveSelectionAsVisualFinish();
                visualFinishOutputSelected = true;
            }

            // The group closes before the preview, so a rejected preview can revert all finishing
            // with one Undo.
            document.EndCommandGroup();
            commandGroupStarted = false;

            // When nothing has been selected yet, the output selection is derived from the ids
            // recorded before the edits.
            if (!visualFinishOutputSelected)
            {
                SelectOutputRange(sourceShapeIds, pageShapeIds);
            }

            if (approvePreview is not null)
            {
                var preview = CreateProductionPreview(options);
                try
                {
                    if (!approvePreview(preview))
                    {
                        document.Undo();
                        return ExecutionResult.Canceled;
                    }
                }
                finally
                {
                    // The preview image is deleted whether or not it was approved. A failed delete
                    // is ignored, so it cannot replace the result or the canceled return.
                    try
                    {
                        File.Delete(preview.ImagePath);
                    }
                    catch
                    {
                    }
                }
            }

            string? exportedJpg = options.ExportJpeg ? ExportProduction(options) : null;

            // Undo runs after the export, which reverts the finishing in the document.
            if (undoAfterExport)
            {
                document.Undo();
            }

            return new ExecutionResult(true, exportedJpg);
        }
        catch
        {
            // The group is closed only if it is still open. Errors from closing and from Undo are
            // swallowed so that throw rethrows the original exception. Undo runs even when the
            // failure happens after the group closed, for example during export.
            if (commandGroupStarted)
            {
                try
                {
                    document.EndCommandGroup();
                }
                catch
                {
                }
            }

            try
            {
                document.Undo();
            }
            catch
            {
            }

            throw;
        }
    }
}
