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
            dynamic app = _app;
            // Rectangle goes on whichever layer is active at call time.
            dynamic r = app.ActiveLayer.CreateRectangle2(x, y, w, h);

            // satisfaz regra do plugin
            r.Name = "FP_TECIDO_COMPENSACAO";

            // CMYK zerado + contorno 0
            r.Fill.UniformColor.CMYKAssign(0, 0, 0, 0);
            r.Outline.Width = 0;

            // Sent to back last, so the styled strip sits behind every existing shape on the
            // layer.
            r.OrderToBack();
            return r;
        }
        catch
        {
            // Any failure yields null instead of throwing, so callers must check for null.
            return null;
        }
    }
}
