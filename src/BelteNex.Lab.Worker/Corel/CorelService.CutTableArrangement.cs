/*
 * Arranges a selection of shapes in left-to-right rows on material of a given width and returns
 * one CutTableItem per placed shape, with its position, size, contours and page index. Non-helper
 * shapes are first collected and optionally duplicated, and that list is passed back through
 * arrangedShapes. Each shape may be sorted by size or rotated before it is placed. When a shape
 * overflows the row width, the current row is handed to CenterCutTableRow and a new row begins.
 * When a shape overflows the maximum height, either a new page starts to the right of the last one
 * or an exception is thrown.
 */
using System.Collections.Concurrent;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private List<CutTableItem> ArrangeForCutTable(dynamic selection, JobOptions options, out List<object> arrangedShapes)
    {
        var shapes = new List<object>();
        var hasCutTableHelpers = HasCutTableHelpers(selection);
        // If the selection already contains helper shapes, no copies are made. Otherwise each
        // shape appears CutTableDuplicateQuantity times, at least once; for example, a quantity of
        // 3 gives the original plus two duplicates.
        var helperCopyCount = hasCutTableHelpers ? 1 : Math.Max(1, options.CutTableDuplicateQuantity);

        // The selection is read with indices running from 1 to Count inclusive, and helper shapes
        // are neither placed nor returned.
        for (var index = 1; index <= Convert.ToInt32(selection.Count); index++)
        {
            var original = selection.Item(index);
            if (IsCutTableHelper(original))
            {
                continue;
            }

            shapes.Add(original);

            for (var copy = 2; copy <= helperCopyCount; copy++)
            {
                var duplicate = original.Duplicate();
                shapes.Add(duplicate);
            }
        }

        arrangedShapes = shapes;

        // The option values are divided by 2.54 to give inches, the document unit. For example,
        // 60 cm becomes 23.62.
        var materialWidth = options.MaterialWidthCentimeters / 2.54;
        var materialHeight = Math.Max(0, options.MaterialMaxHeightCentimeters) / 2.54;
        var gap = Math.Max(0, options.NestingGapCentimeters) / 2.54;
        var verticalGap = Math.Max(0, options.NestingVerticalGapCentimeters) / 2.54;
        var leftMargin = Math.Max(0, options.MaterialMarginCentimeters) / 2.54;
        var rightMargin = Math.Max(0, options.MaterialMarginRightCentimeters) / 2.54;
        var topMargin = Math.Max(0, options.MaterialMarginTopCentimeters) / 2.54;
        var bottomMargin = Math.Max(0, options.MaterialMarginBottomCentimeters) / 2.54;
        // Usable width never drops below 0.1 inch, even when the margins add up to more than the
        // material width.
        var usableWidth = Math.Max(0.1, materialWidth - leftMargin - rightMargin);
        // A maximum height of zero or less means there is no height limit, and the page checks
        // below are skipped.
        var usableHeight = materialHeight > 0
            ? Math.Max(0.1, materialHeight - topMargin - bottomMargin)
            : double.MaxValue;

        var pageLeftX = Convert.ToDouble(selection.LeftX);
        // Pages are separated by four nesting gaps, but never by less than 50 mm, which is about
        // 1.97 inches.
        var pageGap = Math.Max(gap * 4, 50.0 / 25.4);
        var pageIndex = 0;
        var pageOriginX = pageLeftX;
        var rowStartX = pageOriginX + leftMargin;
        var currentX = rowStartX;
        // Y decreases downward, so currentY is the top of the current row and each new row
        // subtracts from it.
        var pageTopY = Convert.ToDouble(selection.TopY) - topMargin;
        var currentY = pageTopY;
        double rowHeight = 0;
        var placedShapes = new List<(object Shape, CutTableItem Item)>();
        var rowStartIndex = 0;

        // With optimize-all, shapes are placed longest side first; otherwise duplicates follow
        // their originals in selection order.
        var placementOrder = options.CutTableOptimizeAll
            ? shapes.OrderByDescending(s => Math.Max(Convert.ToDouble(((dynamic)s).SizeWidth), Convert.ToDouble(((dynamic)s).SizeHeight))).ToList()
            : shapes;

        foreach (dynamic shape in placementOrder)
        {
            var width = Convert.ToDouble(shape.SizeWidth);
            var height = Convert.ToDouble(shape.SizeHeight);
            var columnsThatFit = ColumnsThatFit(usableWidth, width, gap);
            var columnsAfterRotation = options.CutTableAllowRotation ? ColumnsThatFit(usableWidth, height, gap) : 0;

            // A shape is rotated by 90 degrees when the rotated form fits at least one column and
            // the unrotated form fits none, the rotated form fits more columns, or the unrotated
            // width exceeds the usable width. Width and height are read again because rotation
            // swaps them.
            if (columnsAfterRotation > 0 && (columnsThatFit == 0 || columnsAfterRotation > columnsThatFit || width > usableWidth))
            {
                TryRotateShape(shape, 90);
                width = Convert.ToDouble(shape.SizeWidth);
                height = Convert.ToDouble(shape.SizeHeight);
            }

            if (width > usableWidth)
            {
                throw new InvalidOperationException(
                    $"Uma das artes tem {width * 2.54:0.##} cm de largura e não cabe no material de {options.MaterialWidthCentimeters:0.##} cm.");
            }

            // A row wraps only if it already holds a shape, so a lone shape as wide as the usable
            // width still gets placed. currentX - gap is the right edge of the row's last shape.
            if (currentX > rowStartX && currentX + width > rowStartX + usableWidth)
            {
                CenterCutTableRow(placedShapes, rowStartIndex, currentX - gap, rowStartX, usableWidth, options.CutTableCenterOnMaterial);
                currentX = rowStartX;
                currentY -= rowHeight + verticalGap;
                rowHeight = 0;
                rowStartIndex = placedShapes.Count;
            }

            // A shape that would pass the usable height starts the next page, also partway through
            // a row; the shapes already in that row stay on the page before. Every page keeps the
            // first page's top.
            if (options.CutTableAutoPages && materialHeight > 0 && currentY - height < pageTopY - usableHeight)
            {
                CenterCutTableRow(placedShapes, rowStartIndex, currentX - gap, rowStartX, usableWidth, options.CutTableCenterOnMaterial);
                pageIndex++;
                // Pages run to the right; page index 1 starts at pageLeftX + materialWidth +
                // pageGap.
                pageOriginX = pageLeftX + pageIndex * (materialWidth + pageGap);
                rowStartX = pageOriginX + leftMargin;
                currentX = rowStartX;
                currentY = pageTopY;
                rowHeight = 0;
                rowStartIndex = placedShapes.Count;
            }
            else if (!options.CutTableAutoPages && materialHeight > 0 && currentY - height < pageTopY - usableHeight)
            {
                throw new InvalidOperationException("A montagem ultrapassa a altura máxima configurada para o material.");
            }

            shape.LeftX = currentX;
            shape.TopY = currentY;

            // The position is read back from the shape after being set, and the bottom comes from
            // BottomY.
            var left = Convert.ToDouble(shape.LeftX);
            var bottom = Convert.ToDouble(shape.BottomY);
            var contours = CreateCutTableCuts(options);
            var item = new CutTableItem(left, bottom, width, height, contours, pageIndex);
            placedShapes.Add((shape, item));

            currentX += width + gap;
            rowHeight = Math.Max(rowHeight, height);
        }

        // The last row is closed here because the loop only closes rows when it wraps. Items come
        // back in placement order, which differs from arrangedShapes when sorting is on.
        CenterCutTableRow(placedShapes, rowStartIndex, currentX - gap, rowStartX, usableWidth, options.CutTableCenterOnMaterial);
        return placedShapes.Select(item => item.Item).ToList();
    }
}
