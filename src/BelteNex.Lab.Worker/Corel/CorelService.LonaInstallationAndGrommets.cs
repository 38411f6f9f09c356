/*
 * Works out a banner's finished and fabric sizes from a supporting structure's measurements,
 * resizes a CorelDRAW selection to the finished size, and draws eyelet marker circles around a
 * finished rectangle. CalculateLonaInstallation checks the options and throws
 * InvalidOperationException with user-facing messages on bad input.
 * ResizeLonaSelectionFromStructureIfNeeded calls it before resizing. AddGrommetMarks spaces
 * circles evenly inside the rectangle inset by the edge offset, and each circle is outlined and
 * passed to MarkVisualFinish.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private dynamic ResizeLonaSelectionFromStructureIfNeeded(dynamic selection, JobOptions options)
    {
        // The selection is returned unchanged when the option is off, when either dimension is
        // missing or not positive, or when HasVisualFinish reports it.
        if (!options.CalculateLonaFromStructure || options.StructureOuterWidthCentimeters is not > 0 || options.StructureOuterHeightCentimeters is not > 0 || HasVisualFinish(selection))
            return selection;

        var install = CalculateLonaInstallation(options);
        // Converts centimeters to inches for SetSize, so 254 cm becomes 100.
        selection.SetSize(install.FinishedWidthCm / 2.54, install.FinishedHeightCm / 2.54);
        // The application's active selection range is returned after the resize, not the object
        // passed in.
        return _app.ActiveSelectionRange;
    }

    internal static LonaInstallationSize CalculateLonaInstallation(JobOptions options)
    {
        if (options.StructureOuterWidthCentimeters is not > 0
            || options.StructureOuterHeightCentimeters is not > 0)
        {
            throw new InvalidOperationException(
                options.StructureMeasurement == StructureMeasurementMode.Internal
                    ? "Informe a largura e a altura internas da estrutura."
                    : "Informe a largura e a altura externas da estrutura.");
        }

        if (options.TubeFaceCentimeters <= 0)
            throw new InvalidOperationException("Informe a medida da face do tubo.");

        if (options.StructureGapCentimeters < 0)
            throw new InvalidOperationException("A folga da estrutura não pode ser negativa.");

        // In Internal mode the entered value is used as is. Otherwise two tube faces are
        // subtracted: 200 wide with a 4 cm tube gives 192.
        double externalWidth = options.StructureMeasurement == StructureMeasurementMode.Internal
            ? options.StructureOuterWidthCentimeters.Value
            : options.StructureOuterWidthCentimeters.Value - options.TubeFaceCentimeters * 2;

        double externalHeight = options.StructureMeasurement == StructureMeasurementMode.Internal
            ? options.StructureOuterHeightCentimeters.Value
            : options.StructureOuterHeightCentimeters.Value - options.TubeFaceCentimeters * 2;

        // Continuing the example, a 1 cm gap gives a finished width of 190. A 3 cm bleed then
        // gives a fabric width of 196.
        double finishedWidth = externalWidth - options.StructureGapCentimeters * 2;
        double finishedHeight = externalHeight - options.StructureGapCentimeters * 2;
        double fabricWidth = finishedWidth + (options.BleedCentimeters * 2);
        double fabricHeight = finishedHeight + (options.BleedCentimeters * 2);

        // Only the finished size is checked, since bleed only enlarges the fabric size.
        if (finishedWidth <= 0 || finishedHeight <= 0)
            throw new InvalidOperationException("As medidas informadas não deixam área suficiente para a lona. Revise estrutura, tubo e folga.");

        return new LonaInstallationSize(finishedWidth, finishedHeight, fabricWidth, fabricHeight);
    }

/// <summary>
/// Adds empty eyelet markers along the edges of the finished banner and, optionally,
/// reinforcement markers next to each corner.
/// </summary>
private void AddGrommetMarks(
    double x,
    double y,
    double w,
    double h,
    double maximumSpacing,
    double edgeOffset,
    bool cornerReinforcementMarks = false,
    double cornerReinforcementSpacing = 0.0)
{
    double usableWidth = w - (edgeOffset * 2);
    double usableHeight = h - (edgeOffset * 2);
    // A zero spacing would make the space counts below undefined, so it is rejected here too.
    if (usableWidth <= 0 || usableHeight <= 0 || maximumSpacing <= 0)
        throw new InvalidOperationException("A distância dos ilhoses até a borda é incompatível com o tamanho final da lona.");

    const double diameter = 5d / 25.4d;
    double radius = diameter / 2;
    // Rounding up keeps the real spacing at or under the maximum. For example, 100 usable with a
    // 30 maximum gives 4 spaces of 25.
    int horizontalSpaces = Math.Max(1, (int)Math.Ceiling(usableWidth / maximumSpacing));
    int verticalSpaces = Math.Max(1, (int)Math.Ceiling(usableHeight / maximumSpacing));

    void Mark(double centerX, double centerY)
    {
        Shape eyelet = null;
        try
        {
            eyelet = _app.ActiveDocument.ActivePage.Shapes.AddEllipse(
                centerX - radius,
                centerY - radius,
                centerX + radius,
                centerY - radius,
                centerX,
                centerY + radius,
                0);
            eyelet.Outline.SetProperties(0.25, null, 100.0, 100.0, new Cmyk100(0, 0, 0, 100), PenStyle.Solid);
            MarkVisualFinish(eyelet);
            _app.CommandBars["Menu"].FindControl(tbrIndex: 5, Id: 59).Execute();
        }
        catch
        {
            // Removes a circle that failed partway through setup, then rethrows, which stops the
            // remaining marks.
            eyelet?.Delete();
            throw;
        }
    }

    // The bound is inclusive, so the top and bottom rows include all four corners.
    for (int column = 0; column <= horizontalSpaces; column++)
    {
        double markX = x + edgeOffset + (usableWidth * column / horizontalSpaces);
        Mark(markX, y + edgeOffset);
        Mark(markX, y + h - edgeOffset);
    }

    // Starts at 1 and stops before verticalSpaces, so the side rows skip the corners already
    // marked.
    for (int row = 1; row < verticalSpaces; row++)
    {
        double markY = y + edgeOffset + (usableHeight * row / verticalSpaces);
        Mark(x + edgeOffset, markY);
        Mark(x + w - edgeOffset, markY);
    }

    if (cornerReinforcementMarks && cornerReinforcementSpacing > 0)
    {
        // The offset is capped at half the smaller usable side so the reinforcement marks stay on
        // their edge. Each corner gets two marks, one along each adjoining edge.
        double offset = Math.Min(cornerReinforcementSpacing, Math.Min(usableWidth, usableHeight) / 2);
        if (offset > 0)
        {
            Mark(x + edgeOffset + offset, y + edgeOffset);
            Mark(x + edgeOffset, y + edgeOffset + offset);
            Mark(x + w - edgeOffset - offset, y + edgeOffset);
            Mark(x + w - edgeOffset, y + edgeOffset + offset);
            Mark(x + edgeOffset + offset, y + h - edgeOffset);
            Mark(x + edgeOffset, y + h - edgeOffset - offset);
            Mark(x + w - edgeOffset - offset, y + h - edgeOffset);
            Mark(x + w - edgeOffset, y + h - edgeOffset - offset);
        }
    }
}
}
