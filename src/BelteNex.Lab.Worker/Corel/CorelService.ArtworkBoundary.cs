/*
 * Draws an unfilled rectangle on the active layer over the selection's bounds, giving it a fixed
 * name and a pure black CMYK outline.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private object AddArtworkBoundary(object selection, double thicknessMillimeters)

    {
        dynamic source = selection;

        dynamic boundary = _app.ActiveLayer.CreateRectangle2(
            Convert.ToDouble(source.LeftX),
            Convert.ToDouble(source.BottomY),
            Convert.ToDouble(source.SizeWidth),
            Convert.ToDouble(source.SizeHeight));

        boundary.Name = "FP_LIMITE_DA_ARTE";
        boundary.Fill.ApplyNoFill();
        // Millimeters are divided by 25.4 (2 mm gives about 0.0787), and the floor keeps zero or
        // negative thickness at 0.001.
        boundary.Outline.Width = Math.Max(0.001, thicknessMillimeters / 25.4);
        boundary.Outline.Color.CMYKAssign(0, 0, 0, 100);

        return boundary;
    }
}
