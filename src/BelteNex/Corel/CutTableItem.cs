#if WINDOWS

namespace BelteNex.Corel;

internal sealed record CutTableMark(double X, double Y, double Diameter);

internal sealed record CutTableCut(string Layer, double OffsetMillimeters, int Cyan, int Magenta, int Yellow, int Black);

internal sealed record CutTableItem(
    double X,
    double Y,
    double Width,
    double Height,
    IReadOnlyList<CutTableCut> Cuts,
    int PageIndex = 0);
#endif
