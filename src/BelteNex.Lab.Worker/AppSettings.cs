/*
 * Loads the worker's settings record from appsettings.json in the executable's folder, matching
 * JSON property names without regard to case.
 */
using System.Text.Json;

namespace BelteNex;

internal sealed record AppSettings(string ApiBaseUrl, string ConnectivityUrl,
    string ReceiptPublicKeyPem, int ValidationMinutes, int OutageCacheHours, string? DictionaryBaseUrl = null)
{
    public static AppSettings Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) throw new InvalidOperationException("Arquivo appsettings.json não encontrado.");
        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Deserialize returns null only for a JSON null literal. That case becomes an error here
        // rather than a null settings object.
        return settings ?? throw new InvalidOperationException("Configuração inválida.");
    }
}
