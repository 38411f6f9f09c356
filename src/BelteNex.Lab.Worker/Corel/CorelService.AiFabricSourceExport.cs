/*
 * Exports the current selection to a temporary transparent PNG and packages it with the trimmed
 * OpenAI key, the selection's position and size, and the extra fabric margin in inches as an
 * AiFabricSource. A second temporary path for the result image is reserved but not written here.
 * If anything fails after the paths are chosen, both temporary files are deleted before the error
 * is rethrown.
 */
using System.IO;
using System.Runtime.InteropServices;
using BelteNex.Security;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private AiFabricSource ExportAiFabricSource(dynamic selection, JobOptions options)
    {
        var apiKey = new OpenAiKeyStore().Load();
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("Configure sua chave OpenAI antes de usar a compensação com IA.");

        // Centimetres to inches, e.g. 5 cm gives about 1.97 in.
        var extraInches = options.FabricExtraCentimeters / 2.54;
        var leftX = Convert.ToDouble(selection.LeftX);
        var bottomY = Convert.ToDouble(selection.BottomY);
        var width = Convert.ToDouble(selection.SizeWidth);
        var height = Convert.ToDouble(selection.SizeHeight);
        if (width <= 0 || height <= 0 || extraInches <= 0)
            throw new InvalidOperationException("A arte selecionada não possui tamanho válido para compensar com IA.");

        var original = Path.Combine(Path.GetTempPath(), $"BelteNex-ai-original-{Guid.NewGuid():N}.png");
        var mask = Path.Combine(Path.GetTempPath(), $"BelteNex-ai-result-{Guid.NewGuid():N}.png");
        try
        {
            // DPI is clamped to 96–200, so 300 becomes 200 and a 4 in wide selection exports at
            // 800 pixels; each side is at least 64 pixels.
            var exportDpi = Math.Max(96, Math.Min(200, options.Dpi));
            int pixelWidth = Math.Max(64, (int)Math.Round(width * exportDpi));
            int pixelHeight = Math.Max(64, (int)Math.Round(height * exportDpi));
            selection.CreateSelection();
            var exported = CorelInterop.ExportTransparentPng(_app, _app.ActiveDocument, original, pixelWidth, pixelHeight, exportDpi);
            exported.Finish();

            return new AiFabricSource(apiKey.Trim(), original, mask, leftX, bottomY, width, height, extraInches);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception is the one rethrown.
            try { if (File.Exists(original)) File.Delete(original); } catch { }
            try { if (File.Exists(mask)) File.Delete(mask); } catch { }
            throw;
        }
    }
}
