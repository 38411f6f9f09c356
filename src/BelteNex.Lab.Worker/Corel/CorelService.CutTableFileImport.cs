using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Etapa 1: IMPORTAR ARQUIVOS.
    /// Importa arquivos para a mesa de corte, lado a lado, com o espaçamento configurado entre objetos
    /// (mínimo de 0,2 polegada; unidade do CorelDRAW = polegada; 1 polegada = 2,54 cm).
    /// A organização dentro da largura da mídia é feita depois, em PREPARAR MESA.
    /// </summary>
    public string ImportFilesForCutTable(IReadOnlyList<string> files, JobOptions options)
    {
        if (files.Count == 0) throw new InvalidOperationException("Selecione pelo menos um arquivo para importar.");

        dynamic doc = _app.ActiveDocument;
        var oldUnit = doc.Unit;
        bool groupStarted = false;

        try
        {
            // Polegada como unidade interna do documento.
            doc.Unit = cdrUnit.cdrInch;
            doc.BeginCommandGroup("BelteNex - importar arquivos para mesa de corte");
            groupStarted = true;

            DeleteAllCutTableHelpers();

            dynamic importedShapes = _app.CreateShapeRange();
            int imported = 0;
            double x = 0;
            double y = 0;
            double margin = Math.Max(0.2, options.NestingGapCentimeters / 2.54);

            foreach (string file in files)
            {
                // Snapshot of existing shape ids, so only shapes created by this import are placed
                // and counted.
                dynamic before = ShapeIds(_app.ActivePage.Shapes.All);
                dynamic import = CorelInterop.ImportFile(_app, _app.ActiveLayer, file);
                import.Finish();

                foreach (dynamic shape in ShapesAddedSince(before))
                {
                    shape.LeftX = x;
                    shape.TopY = y;
                    importedShapes.Add(shape);

                    // Next object starts after this one's width plus the gap; with a 1 cm gap, 1 /
                    // 2.54 ≈ 0.39 in, while a gap under 0.508 cm falls back to 0.2 in.
                    x += Convert.ToDouble(shape.SizeWidth) + margin;
                    imported++;
                }
            }

            // Counts placed shapes, not files, so files that add no shapes still fail here.
            if (imported == 0)
                throw new InvalidOperationException("Nenhum objeto foi importado para o CorelDRAW.");

            _app.ActiveDocument.ClearSelection();
            importedShapes.CreateSelection();
            doc.EndCommandGroup();
            groupStarted = false;

            return $"{imported} arquivo(s)/objeto(s) importado(s). Clique em PREPARAR MESA para organizar dentro da largura da mídia.";
        }
        catch
        {
            // Rolls back the whole command group, so a failed run leaves none of the imported
            // objects or deleted helpers behind, and a run that failed before the group opened
            // undoes nothing; errors from the undo itself are swallowed so the original exception
            // is rethrown.
            if (groupStarted)
            {
                try { doc.EndCommandGroup(); } catch { }
                try { doc.Undo(); } catch { }
            }
            throw;
        }
        finally
        {
            // Runs on success and failure alike, so the user's unit setting is always restored.
            try { doc.Unit = oldUnit; } catch { }
        }
    }
}
