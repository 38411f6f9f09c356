/*
 * Lays out the selected shapes for a cut table. It gathers the shapes that are not cut-table
 * helpers and can copy each one. It then places them in left-to-right rows, starting at the
 * selection's top-left corner inside the material margins. A row wraps when the next shape would
 * pass the usable width, and each finished row goes to CenterCutTableRow. With automatic pages, a
 * shape that would pass the usable height starts a new page set beside the previous one. Option
 * values in centimetres are converted to inches, and one CutTableItem is returned per placed
 * shape, in placement order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using BelteNex.Realtime;
using BelteNex.Support;
using Microsoft.Win32;
using WeCantSpell.Hunspell;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
private List<CutTableItem> ArrangeForCutTable(dynamic selection, JobOptions options, out List<object> arrangedShapes)
{
    List<dynamic> shapes = [];
    // If the selection already holds cut-table helpers, no copies are made. Otherwise each shape
    // appears CutTableDuplicateQuantity times, and at least once. Selection items are indexed from
    // 1.
    int duplicateQuantity = HasCutTableHelpers(selection) ? 1 : Math.Max(1, options.CutTableDuplicateQuantity);
    for (int index = 1; index <= Convert.ToInt32(selection.Count); index++)
    {
        dynamic shape = selection.Item(index);
        if (!IsCutTableHelper(shape))
        {
            shapes.Add(shape);
            for (int copyIndex = 2; copyIndex <= duplicateQuantity; copyIndex++)
                shapes.Add(shape.Duplicate());
        }
    }

    // The out list keeps collection order, copies included, even when placement below sorts the
    // shapes.
    arrangedShapes = shapes;
    double materialWidthInches = options.MaterialWidthCentimeters / 2.54;
    double materialMaxHeightInches = Math.Max(0.0, options.MaterialMaxHeightCentimeters) / 2.54;
    double gap = Math.Max(0.0, options.NestingGapCentimeters) / 2.54;
    double verticalGap = Math.Max(0.0, options.NestingVerticalGapCentimeters) / 2.54;
    double marginLeft = Math.Max(0.0, options.MaterialMarginCentimeters) / 2.54;
    double marginRight = Math.Max(0.0, options.MaterialMarginRightCentimeters) / 2.54;
    double marginTop = Math.Max(0.0, options.MaterialMarginTopCentimeters) / 2.54;
    double marginBottom = Math.Max(0.0, options.MaterialMarginBottomCentimeters) / 2.54;
    // Example: 100 cm material with 1 cm side margins gives 98 cm, about 38.58 in. The 0.1 in
    // floor keeps the width positive when the margins exceed the material.
    double usableMaterialWidth = Math.Max(0.1, materialWidthInches - marginLeft - marginRight);
    // A zero or negative maximum height means no height limit, so neither the page break nor the
    // height error below can happen.
    double usableMaterialHeight = materialMaxHeightInches > 0.0
        ? Math.Max(0.1, materialMaxHeightInches - marginTop - marginBottom)
        : double.MaxValue;
    dynamic selectionLeft = Convert.ToDouble(selection.LeftX);
    // Example: a 0.5 cm gap times four is 2 cm, below the 5 cm floor, so pages stand 5 cm apart.
    // Only gaps above 1.25 cm widen this.
    double pageGap = Math.Max(gap * 4.0, 5.0 / 2.54);
    int pageIndex = 0;
    dynamic pageLeft = selectionLeft;
    dynamic rowStartX = pageLeft + marginLeft;
    dynamic cursorX = rowStartX;
    // Y falls going down the material, so each new row subtracts from cursorY.
    dynamic pageTopY = Convert.ToDouble(selection.TopY) - marginTop;
    dynamic cursorY = pageTopY;
    double rowHeight = 0.0;
    List<(object Shape, CutTableItem Item)> rowItems = [];
    int rowStartIndex = 0;

    // With optimisation, shapes with the longest side come first. OrderByDescending is stable, so
    // equal sizes keep collection order.
    List<dynamic> orderedShapes = options.CutTableOptimizeAll
        ? shapes.OrderByDescending(shape => Math.Max(Convert.ToDouble(shape.SizeWidth), Convert.ToDouble(shape.SizeHeight))).ToList()
        : shapes;
    foreach (dynamic shape in orderedShapes)
    {
        dynamic cutWidth = Convert.ToDouble(shape.SizeWidth);
        dynamic cutHeight = Convert.ToDouble(shape.SizeHeight);
        dynamic columnsThatFit = ColumnsThatFit(usableMaterialWidth, cutWidth, gap);
        dynamic rotatedColumnsThatFit = options.CutTableAllowRotation ? ColumnsThatFit(usableMaterialWidth, cutHeight, gap) : 0;
        // The shape is turned 90 degrees when turning gives it columns across the width and the
        // upright shape fits no columns, fits fewer, or is wider than the usable width. Its sizes
        // are then read again.
        if (rotatedColumnsThatFit > 0 && (columnsThatFit == 0 || rotatedColumnsThatFit > columnsThatFit || cutWidth > usableMaterialWidth))
        {
            TryRotateShape(shape, 90);
            cutWidth = Convert.ToDouble(shape.SizeWidth);
            cutHeight = Convert.ToDouble(shape.SizeHeight);
        }

        if (cutWidth > usableMaterialWidth)
            throw new InvalidOperationException(string.Format("Uma das artes tem {0:0.##} cm de largura e não cabe no material de {1:0.##} cm.", cutWidth * 2.54, options.MaterialWidthCentimeters));

        // Only a row that already holds a shape wraps, so the first shape of a row is always
        // placed. The row's right edge is passed without its trailing gap. The next row starts
        // below the row's tallest shape plus the vertical gap.
        if (cursorX > rowStartX && cursorX + cutWidth > rowStartX + usableMaterialWidth)
        {
            CenterCutTableRow(rowItems, rowStartIndex, cursorX - gap, rowStartX, usableMaterialWidth, options.CutTableCenterOnMaterial);
            cursorX = rowStartX;
            cursorY -= rowHeight + verticalGap;
            rowHeight = 0.0;
            rowStartIndex = rowItems.Count;
        }

        // A shape that would pass the usable height begins a new page, also partway through a
        // row; the shapes already in that row stay on the page before. Every page keeps the first
        // page's top.
        if (options.CutTableAutoPages && materialMaxHeightInches > 0.0 && cursorY - cutHeight < pageTopY - usableMaterialHeight)
        {
            CenterCutTableRow(rowItems, rowStartIndex, cursorX - gap, rowStartX, usableMaterialWidth, options.CutTableCenterOnMaterial);
            pageIndex++;
            pageLeft = selectionLeft + pageIndex * (materialWidthInches + pageGap);
            rowStartX = pageLeft + marginLeft;
            cursorX = rowStartX;
            cursorY = pageTopY;
            rowHeight = 0.0;
            rowStartIndex = rowItems.Count;
        }
        else if (!options.CutTableAutoPages && materialMaxHeightInches > 0.0 && cursorY - cutHeight < pageTopY - usableMaterialHeight)
        {
            throw new InvalidOperationException("A montagem ultrapassa a altura máxima configurada para o material.");
        }

        shape.LeftX = cursorX;
        shape.TopY = cursorY;
        // BottomY is read after the move, so the item records the placed position and the page the
        // shape landed on.
        rowItems.Add((shape, new CutTableItem(Convert.ToDouble(shape.LeftX), Convert.ToDouble(shape.BottomY), cutWidth, cutHeight, CreateCutTableCuts(options), pageIndex)));
        cursorX += cutWidth + gap;
        rowHeight = Math.Max(rowHeight, cutHeight);
    }

    // The loop never closes the last row, so it is centred here.
    CenterCutTableRow(rowItems, rowStartIndex, cursorX - gap, rowStartX, usableMaterialWidth, options.CutTableCenterOnMaterial);

    return rowItems.Select(item => item.Item).ToList();
}
}
