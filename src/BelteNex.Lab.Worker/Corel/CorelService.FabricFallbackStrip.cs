/*
 * Draws a named, zero-CMYK, outline-free rectangle on the active layer and sends it to the back.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    // ============================================================
    // RETÂNGULOS DE COMPENSAÇÃO (TECIDO)
    // ============================================================

    private object CreateFabricFallbackStrip(double x, double y, double w, double h)
    {
        try
        {
            dynamic strip = _app.ActiveLayer.CreateRectangle2(x, y, w, h);

            // satisfaz regra do plugin
            strip.Name = "FP_TECIDO_COMPENSACAO";

            // CMYK zerado + contorno 0
            strip.Fill.UniformColor.CMYKAssign(0, 0, 0, 0);
            strip.Outline.Width = 0;

            // Sending it back keeps the strip behind shapes already on the layer.
            strip.OrderToBack();
            return strip;
        }
        catch
        {
            // Any failure returns null, so callers must check for it; a rectangle created before
            // the failure stays on the layer.
            return null;
        }
    }
}
