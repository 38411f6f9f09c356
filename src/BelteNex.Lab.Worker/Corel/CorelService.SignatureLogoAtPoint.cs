namespace BelteNex.Corel;

/// <summary>Desenha no CorelDRAW em tempo de execução.</summary>
internal sealed partial class CorelService
{
    /// <summary>Importa a logo (arquivo no disco) na posição desejada, com a largura e a rotação informadas.</summary>
    /// <remarks>
    /// Registra os IDs dos shapes existentes (via <see cref="PageShapeIds"/>), importa o arquivo e considera como
    /// shapes novos a diferença entre o estado pós-Import e o pré-Import. Havendo mais de um shape novo, eles são agrupados.
    /// </remarks>
    private object TryImportSignatureLogoAt(double centerX, double centerY, double targetWidth, double rotationDegrees, string? preferredLogoPath = null)
    {
        var logoPath = ResolveSignatureLogo(preferredLogoPath);
        if (logoPath is null) return null;
        try
        {
            // Snapshot dos shapes ANTES do Import.
            var idsBefore = PageShapeIds();

            var result = CorelInterop.ImportFile(_app, _app.ActiveLayer, logoPath);

            try { result.Finish(); } catch { /* ignorado */ }

            // Shapes novos = os que não existiam antes do Import.
            var newShapes = ShapesAddedSince(idsBefore);
            // Nothing new on the page after the import means nothing was placed, so there is no
            // logo to return.
            if (newShapes.Count == 0) return null;

            var range = _app.CreateShapeRange();
            foreach (var shape in newShapes) range.Add(shape);
            // With several new shapes they are grouped so sizing, rotation and centring act on the
            // logo as one unit; a single shape is used as is.
            var logo = Convert.ToInt32(range.Count) > 1 ? range.Group() : range.Item(1);

            // Tamanho alvo: largura fixa, altura proporcional (mínimo de 0.001 evita divisão por zero).
            var width = Math.Max(0.001, Convert.ToDouble(logo.SizeWidth));
            var height = Math.Max(0.001, Convert.ToDouble(logo.SizeHeight));
            // Height is scaled by the same factor as width to keep proportions, e.g. a 50×20 logo
            // with target width 100 gives scale 2 and a 100×40 result.
            var scale = targetWidth / width;
            logo.SetSize(targetWidth, height * scale);

            if (Math.Abs(rotationDegrees) > 0.01)
                logo.Rotate(rotationDegrees);

            // Centring happens after rotation so the rotated bounding box, not the unrotated one,
            // lands on the requested point.
            logo.CenterX = centerX;
            logo.CenterY = centerY;
            logo.Name    = "FP_ASSINATURA_LOGO";

            MarkVisualFinish(logo);
            return logo;
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex);
            return null;
        }
    }
}
