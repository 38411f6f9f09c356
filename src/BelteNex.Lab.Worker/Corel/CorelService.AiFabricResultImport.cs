
/*
 * Imports the AI-compensated fabric PNG onto the active layer, confirms a new shape appeared, and
 * sizes it to the source area plus an extra margin along one axis. It then hides the original
 * selection and selects the imported image.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void ImportAiFabricResult(dynamic selection, JobOptions options, AiFabricSource source)
    {
        dynamic shapesBefore = Convert.ToInt32(_app.ActiveLayer.Shapes.Count);
        dynamic imported = CorelInterop.ImportPng(_app, _app.ActiveLayer, source.ResultFile);
        imported.Finish();
        dynamic shapes = _app.ActiveLayer.Shapes;
        // If the shape count did not grow, the import produced nothing, so the method stops with
        // an exception.
        if (Convert.ToInt32(shapes.Count) <= shapesBefore) throw new InvalidOperationException("O CorelDRAW não retornou a imagem compensada pela IA.");
        // Item(1) is taken to be the shape just imported: the import lands at index 1 of the
        // active layer's Shapes collection.
        dynamic importedShape = shapes.Item(1);
        importedShape.Name = "FP_TECIDO_COMPENSADO_IA";
        // For Faixa, the margin goes on both horizontal sides. For example, width 10 with extra
        // 0.5 gives 11 inches, and LeftX shifts 0.5 left so the image stays centred. Other
        // products get the same margin vertically.
        if (options.Product == ProductType.Faixa)
        {
            importedShape.SetSize(source.WidthInches + source.ExtraInches * 2d, source.HeightInches);
            importedShape.LeftX = source.LeftX - source.ExtraInches;
            importedShape.BottomY = source.BottomY;
        }
        else
        {
            importedShape.SetSize(source.WidthInches, source.HeightInches + source.ExtraInches * 2d);
            importedShape.LeftX = source.LeftX;
            importedShape.BottomY = source.BottomY - source.ExtraInches;
        }
        HideRange(selection);
        importedShape.CreateSelection();
    }
}
