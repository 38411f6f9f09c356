namespace BelteNex.Corel;

/// <summary>Controller do CorelDRAW via COM (late-binding em object).</summary>
internal sealed partial class CorelService
{

    /// <summary>
    /// Aplica o texto no shape via Text.Story.Text; fallback atribui direto em Text.Story.
    /// </summary>
    private static void TrySetShapeText(object shape, string value)
    {
        dynamic s = shape;
        try
        {
            // Shapes without a Story.Text setter throw here; the catch lets the second form be
            // tried instead of failing the whole call.
            s.Text.Story.Text = value;
            return;
        }
        catch
        {
            /* outro shape */
        }

        try
        {
            // Reached only when the first assignment threw; any failure here is swallowed, so the
            // shape may be left unchanged.
            s.Text.Story = value;
        }
        catch
        {
            /* ignore */
        }
    }

    /// <summary>
    /// Cria um retângulo via CreateRectangle2 no layer ativo.
    /// Fill NoFill: sem isso, interior branco oculta retângulos do mesmo layer.
    /// </summary>
    private object Rectangle(double x, double y, double w, double h, bool toBack)
    {
        dynamic rectangle = _app.ActiveLayer.CreateRectangle2(x, y, w, h);
        rectangle.Fill.ApplyNoFill();
        rectangle.Outline.Width = 0.01;
        rectangle.Outline.Color.CMYKAssign(0, 0, 0, 100);
        // Optional reordering puts the frame behind existing shapes on the layer.
        if (toBack) rectangle.OrderToBack();
        return rectangle;
    }

    private object Line(double x1, double y1, double x2, double y2)
    {
        // Same thin black outline as the rectangles.
        dynamic line = _app.ActiveLayer.CreateLineSegment(x1, y1, x2, y2);
        line.Outline.Width = 0.01;
        line.Outline.Color.CMYKAssign(0, 0, 0, 100);
        return line;
    }
}
