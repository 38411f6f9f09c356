using Corel.Interop.VGCore;
using System.Text.Json;
using Microsoft.Win32;
namespace BelteNex.Corel;
internal sealed partial class CorelService
{
    public string ImportIconFromFile(string file)
    {
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) throw new InvalidOperationException("Ícone não encontrado.");
        string ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext is not ".svg" and not ".png") throw new InvalidOperationException("Use ícones em SVG ou PNG.");
        dynamic doc = _app.ActiveDocument;
        object previousUnit = doc.Unit;
        bool group = false;
        try
        {
            // Sizes and positions below are read in this unit. The finally block restores the
            // previous unit.
            doc.Unit = cdrUnit.cdrInch;
            doc.BeginCommandGroup("BelteNex - inserir icone");
            group = true;
            dynamic before = Convert.ToInt32(_app.ActiveLayer.Shapes.Count);
            dynamic imported = ext == ".png" ? CorelInterop.ImportPng(_app, _app.ActiveLayer, file) : CorelInterop.ImportFile(_app, _app.ActiveLayer, file);
            try { imported.Finish(); } catch { }
            dynamic shapes = _app.ActiveLayer.Shapes;
            // Success needs the active layer's shape count to rise above the count taken before the
            // import. Item(1), the layer's top shape, is then taken as the new icon.
            if (Convert.ToInt32(shapes.Count) <= before) throw new InvalidOperationException("O CorelDRAW não retornou o ícone importado.");
            dynamic icon = shapes.Item(1);
            // Each side is floored at 0.001, so the limit divisions below never divide by zero.
            dynamic width = Math.Max(.001, Convert.ToDouble(icon.SizeWidth)), height = Math.Max(.001, Convert.ToDouble(icon.SizeHeight));
            double limit = .75;
            dynamic scale = Math.Min(limit / width, limit / height);
            // The icon is resized only when it is larger than 0.75 on a side. The smaller ratio
            // keeps the aspect, so 1.5 by 0.5 becomes 0.75 by 0.25.
            if (scale < 1d || width > limit || height > limit)
            {
                icon.SetSize(width * scale, height * scale);
            }
            (double cx, double cy) = IconInsertCenter();
            icon.CenterX = cx; icon.CenterY = cy;
            try { icon.Name = "FP_ICONE_BIBLIOTECA"; } catch { }
            icon.CreateSelection();
            doc.EndCommandGroup();
            group = false;
            return "Ícone inserido no CorelDRAW.";
        }
        catch
        {
            // On failure, the group is closed before Undo so that the single Undo reverts the
            // whole insert; without a group there is nothing to undo.
            if (group) { try { doc.EndCommandGroup(); } catch { } try { doc.Undo(); } catch { } }
            throw;
        }
        finally { try { doc.Unit = previousUnit; } catch { } }
    }
}
