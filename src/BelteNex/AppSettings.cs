/*
 * Reads appsettings.json from the executable's folder and binds it to this record's constructor,
 * matching property names without regard to case.
 */
using System.Text.Json;

namespace BelteNex;

internal sealed record AppSettings(string ApiBaseUrl, string ConnectivityUrl, string ReceiptPublicKeyPem, int ValidationMinutes, int OutageCacheHours)
{
    public static AppSettings Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) throw new InvalidOperationException("Arquivo appsettings.json não encontrado.");
        var json = File.ReadAllText(path);
        // A file holding the JSON literal null deserializes to null and is reported as an invalid
        // configuration.
        return JsonSerializer.Deserialize<AppSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("Configuração inválida.");
    }
}
