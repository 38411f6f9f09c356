/*
 * Runs one production job on the document's working range and wraps all preparation in a single
 * command group, so one Undo reverts it. Cut tables are prepared and exported on their own path.
 * Other products may be resized, then finished by product and by whether a visual finish already
 * exists. After the group closes, the output is selected, an optional preview callback may approve
 * or cancel, and the result may be exported and then undone. On any exception the group is closed
 * and undone before the exception is rethrown.
 */
using System;
using System.IO;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Returns ExecutionResult.Canceled when the cut table is not completed or the preview is
    /// rejected. Otherwise it returns success with the exported path, which is null when ExportJpeg
    /// is off.
    /// </summary>
    private ExecutionResult ExecuteSingle(
        dynamic document,
        JobOptions options,
        Func<ProductionPreview, bool>? approvePreview,
        bool undoAfterExport)
    {
        dynamic workingRange = GetWorkingRange();
        // Shape ids are captured before any change so SelectOutputRange can later tell new shapes
        // from old ones.
        var originalShapeIds = ShapeIds(workingRange);
        var pageShapeIdsBeforePreparation = ShapeIds(_app.ActivePage.Shapes.All);
        // The catch block uses this flag to end the group only while one is still open.
        var commandGroupStarted = false;
        // When true, the step that ran has already set the selection, so SelectOutputRange is
        // skipped.
        var usedExisting = false;
        try
        {
            document.BeginCommandGroup("BelteNex");
            commandGroupStarted = true;

            if (options.Product == ProductType.MesaCorte)
            {
                var cutTableOutput = PrepareAndExportCutTable(workingRange, options, approvePreview, out bool completed);
                if (!completed)
                {
                    // The group is closed first, so this Undo reverts the whole preparation as one
                    // step and leaves no group open.
                    document.EndCommandGroup();
                    commandGroupStarted = false;
                    document.Undo();
                    return ExecutionResult.Canceled;
                }

                document.EndCommandGroup();
                commandGroupStarted = false;
                return new ExecutionResult(true, cutTableOutput);
            }

            if (options.Product == ProductType.Faixa &&
                options.FinalWidthCentimeters is > 0 and var finalWidthCentimeters &&
                options.FinalHeightCentimeters is > 0 and var finalHeightCentimeters &&
                !HasVisualFinish((object)workingRange))
            {
                // Divides by 2.54 to turn centimeters into inches, so 254 cm becomes 100. The
                // range is then re-read from the active selection.
                workingRange.SetSize(finalWidthCentimeters / 2.54, finalHeightCentimeters / 2.54);
                workingRange = _app.ActiveSelectionRange;
            }
            else if (options.Product == ProductType.Lona)
            {
                workingRange = ResizeLonaSelectionFromStructureIfNeeded(workingRange, options);
            }

            // Capture applies only to these six products, and not to panelized lona or to a range
            // that already has a visual finish.
            var capturesVisualFinish = options.Product is 
                ProductType.Faixa or
                ProductType.Banner or
                ProductType.Lona or
                ProductType.XBanner or
                ProductType.RollUp or
                ProductType.Cavalete &&
                !(options.Product == ProductType.Lona && options.LonaPanelize) &&
                !HasVisualFinish(workingRange);
            if (capturesVisualFinish)
            {
                // Capture starts before the Close steps so that the shapes they create can be
                // selected and grouped afterwards.
                BeginVisualFinishCapture();
            }

            var infoText = BuildInfoText(options);
            // For each finish product, a range without a finish gets one built by its Close step.
            // A range with a finish only has its info text rebuilt from that finish.
            if (options.Product == ProductType.Faixa && !HasVisualFinish(workingRange))
            {
                CloseFaixa(workingRange, options, infoText);
            }
            else if (options.Product == ProductType.Faixa)
            {
                UpdateVisualFinishInfoText(workingRange, BuildInfoTextFromExistingFinish(options, workingRange));
            }
            else if (options.Product == ProductType.Banner && !HasVisualFinish(workingRange))
            {
                CloseBanner(workingRange, options, infoText);
            }
            else if (options.Product == ProductType.Banner)
            {
                UpdateVisualFinishInfoText(workingRange, BuildInfoTextFromExistingFinish(options, workingRange));
            }
            else if (options.Product == ProductType.Lona && options.LonaPanelize)
            {
                // Painel lona: sem acabamento inferior de metadados.
            }
            else if (options.Product == ProductType.Lona && !HasVisualFinish(workingRange))
            {
                CloseLona(workingRange, options, infoText);
            }
            else if (options.Product == ProductType.Lona)
            {
                UpdateVisualFinishInfoText(workingRange, BuildInfoTextFromExistingFinish(options, workingRange));
            }
            else if (options.Product == ProductType.XBanner && !HasVisualFinish(workingRange))
            {
                CloseXBanner(workingRange, options, infoText);
            }
            else if (options.Product == ProductType.XBanner)
            {
                UpdateVisualFinishInfoText(workingRange, BuildInfoTextFromExistingFinish(options, workingRange));
            }
            else if (options.Product == ProductType.RollUp && !HasVisualFinish(workingRange))
            {
                CloseRollUp(workingRange, options, infoText);
            }
            else if (options.Product == ProductType.RollUp)
            {
                UpdateVisualFinishInfoText(workingRange, BuildInfoTextFromExistingFinish(options, workingRange));
            }
            else if (options.Product == ProductType.Cavalete && !HasVisualFinish(workingRange))
            {
                CloseCavalete(workingRange, options, infoText);
            }
            else if (options.Product == ProductType.Cavalete)
            {
                UpdateVisualFinishInfoText(workingRange, BuildInfoTextFromExistingFinish(options, workingRange));
            }
            else if (options.Product == ProductType.Adesivo)
            {
                if (options.AdhesivePanelize)
                {
                    // The existence checks here and on the boundary keep a rerun from adding
                    // duplicate panels or lines.
                    if (!HasAdhesivePanels(workingRange))
                    {
                        CreateAdhesivePanels(workingRange, options, keepOriginal: false);
                    }
                }
                else
                {
                    if (options.AddBoundaryLine && !HasArtworkBoundary(workingRange))
                    {
                        AddArtworkBoundary(workingRange, options.BoundaryLineThicknessMillimeters);
                    }
                }
            }
            else if (options.Product == ProductType.Etiqueta)
            {
                // Unlike the other branches, this one has no existence check, so a cut contour is
                // created on every run.
                CreateCutContour(workingRange, options);
            }
            else if (options.Product == ProductType.Imagem && !HasOptimizedImage(workingRange))
            {
                OptimizeSelectedImage(workingRange, options);
                usedExisting = true;
            }

            if (capturesVisualFinish)
            {
                // This runs before the group is closed, so selecting and grouping the finish output
                // is part of the undone group.
                SelectCapturedVisualFinishOutput(workingRange);
                GroupActiveSelectionAsVisualFinish();
                usedExisting = true;
            }

            // The group is closed before the preview, so rejecting it or undoing after export
            // reverts all preparation in one Undo.
            document.EndCommandGroup();
            commandGroupStarted = false;

            if (!usedExisting)
            {
                // Selects the output by comparing shapes against the ids captured before
                // preparation.
                SelectOutputRange(originalShapeIds, pageShapeIdsBeforePreparation);
            }

            if (approvePreview is not null)
            {
                var preview = CreateProductionPreview(options);
                try
                {
                    if (!approvePreview(preview))
                    {
                        // A rejected preview undoes the closed group, returning the document to
                        // its state before preparation.
                        document.Undo();
                        return ExecutionResult.Canceled;
                    }
                }
                finally
                {
                    // The preview image is deleted whether the callback approves, rejects or
                    // throws. Errors from the delete are ignored.
                    try
                    {
                        File.Delete(preview.ImagePath);
                    }
                    catch
                    {
                        // Ignora erro ao excluir a prévia.
                    }
                }
            }

            var exportedPath = options.ExportJpeg ? ExportProduction(options) : null;

            // After export this reverts the preparation. The result still reports success with the
            // exported path.
            if (undoAfterExport)
            {
                document.Undo();
            }

            return new ExecutionResult(true, exportedPath);
        }
        catch
        {
            // The open group must be ended before Undo so that the partial preparation is reverted
            // as a whole.
            if (commandGroupStarted)
            {
                try
                {
                    document.EndCommandGroup();
                }
                catch
                {
                    // Ignora erro de CommandGroup.
                }
            }

            // Errors from this cleanup are swallowed so that the original exception is the one
            // rethrown.
            try
            {
                document.Undo();
            }
            catch
            {
                // Ignora erro de Undo.
            }

            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }
}
