using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void ImportAiFabricResult(dynamic selection, JobOptions options, AiFabricSource source)
    {
        // Shape count taken before import; if it has not grown afterwards, the import is treated
        // as failed rather than renaming and resizing whatever shape already sits first.
        int countBefore = Convert.ToInt32(_app.ActiveLayer.Shapes.Count);
        dynamic photo = CorelInterop.ImportPng(_app, _app.ActiveLayer, source.ResultFile);
        photo.Finish();
        dynamic shapes = _app.ActiveLayer.Shapes;
        if (Convert.ToInt32(shapes.Count) <= countBefore)
            throw new InvalidOperationException("O CorelDRAW não retornou a imagem compensada pela IA.");
        // Takes the active layer's first shape as the imported image.
        dynamic oi = shapes.Item(1);
        oi.Name = "FP_TECIDO_COMPENSADO_IA";
        if (options.Product == ProductType.Faixa)
        {
            // Faixas get the bleed on left and right, ExtraInches per side; e.g. 40 wide with 0.5
            // extra becomes 41, shifted 0.5 left.
            oi.SetSize(source.WidthInches + source.ExtraInches * 2, source.HeightInches);
            oi.LeftX = source.LeftX - source.ExtraInches;
            oi.BottomY = source.BottomY;
        }
        else
        {
            // Other products get the bleed on top and bottom instead.
            oi.SetSize(source.WidthInches, source.HeightInches + source.ExtraInches * 2);
            oi.LeftX = source.LeftX;
            oi.BottomY = source.BottomY - source.ExtraInches;
        }

        HideRange(selection);
        oi.CreateSelection();
    }
}
