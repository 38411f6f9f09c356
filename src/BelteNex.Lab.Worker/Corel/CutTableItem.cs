/*
 * Immutable records for cut-table layout: an item's position, size and page with its cuts, each
 * naming a layer, an offset and CMYK values, plus circular marks.
 */
using CorelVGCore = global::Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed record CutTableMark(
    double X,
    double Y,
    double Diameter);

internal sealed record CutTableCut(
    string Layer,
    double OffsetMillimeters,
    int C,
    int M,
    int Y,
    int K);

internal sealed record CutTableItem(
    double X,
    double Y,
    double Width,
    double Height,
    IReadOnlyList<CutTableCut> Cuts,
    int PageIndex = 0);
