// Stands in for the BelteNex licence server: the /api/v1/desktop/* paths that LicenseClient calls,
// on 127.0.0.1 at the port given on the command line. It is a licence server that always refuses:
// license-profile, activate, validate and deactivate answer allowed:false (status "invalid", never a
// receipt), whatever is sent. The other paths work on the data folder given on the command line:
// ads.json, equipment.json, ad-events.jsonl, closures.jsonl and the files under files/.
// Usage: mono LicenseServer.exe <port> <dataFolder>
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelteNex.LicenseServer;

/// <summary>
/// Main requires a port from 1 to 65535 and a data folder, creating the folder, or else exits with
/// code 2; it then serves requests in a loop until the listener stops. Handle sends GET requests
/// under /files/ to ServeFile and the others under the API prefix to Answer, which matches on
/// method and route and reads or appends the data files through ReadFile, ReadEquipment and Append.
/// Any other path gets a 404 JSON reply, and an exception becomes a 500 reply carrying its message.
/// </summary>
internal static class Program
{
    private const string Api = "/api/v1/desktop/";
    private const string FilesPrefix = "/files/";
    private const string Refusal = "Licença não encontrada ou não autorizada para este computador.";
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonSerializerOptions JsonIndented = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
    private static string _data = "";

    private static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
        {
            Console.Error.WriteLine("uso: mono LicenseServer.exe <porta> <pasta de dados>");
            return 2;
        }
        _data = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(_data);
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Ctrl+C stops the listener, which ends the loop below; a kill simply ends the process.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
        Console.WriteLine($"Servidor de licenças (substituto) em http://127.0.0.1:{port}/ — dados em {_data}");
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }
            Handle(context);
        }
        listener.Close();
        Console.WriteLine("Servidor encerrado.");
        return 0;
    }

    // Requests are handled one at a time, so the data files need no locking.
    private static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        int status;
        byte[] body;
        string contentType = "application/json; charset=utf-8";
        try
        {
            if (request.HttpMethod == "GET" && path.StartsWith(FilesPrefix, StringComparison.Ordinal))
                (status, body, contentType) = ServeFile(Uri.UnescapeDataString(path.Substring(FilesPrefix.Length)));
            else
            {
                JsonNode? reply;
                (status, reply) = path.StartsWith(Api, StringComparison.Ordinal)
                    ? Answer(request.HttpMethod, path.Substring(Api.Length).TrimEnd('/'), ReadBody(request))
                    : NotFound();
                body = Encoding.UTF8.GetBytes(reply!.ToJsonString(Json));
            }
        }
        catch (Exception ex)
        {
            status = 500;
            body = Encoding.UTF8.GetBytes(new JsonObject { ["error"] = "server_error", ["message"] = ex.Message }.ToJsonString(Json));
            contentType = "application/json; charset=utf-8";
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.PathAndQuery} -> {status}");
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
        // Mono's listener may have answered and closed the response itself (e.g. 411 for a POST
        // without a length), or the client may have gone away.
        catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or IOException) { }
    }

    private static (int, JsonNode?) Answer(string method, string route, JsonNode? body)
    {
        var segments = route.Split('/');
        switch (method, route)
        {
            case ("POST", "license-profile"):
                return (200, new JsonObject { ["allowed"] = false, ["companyName"] = null, ["regionCode"] = null, ["message"] = Refusal });
            case ("POST", "activate" or "validate" or "deactivate"):
                return (200, new JsonObject { ["allowed"] = false, ["status"] = "invalid", ["message"] = Refusal });
            case ("GET", "ads"):
                return (200, new JsonObject { ["ads"] = ReadFile("ads.json") as JsonArray ?? new JsonArray() });
            case ("POST", "ads/impressions"):
                if (body?["ids"] is not JsonArray ids) return BadRequest("Informe ids.");
                Append("ad-events.jsonl", new JsonObject { ["at"] = Now(), ["kind"] = "impression", ["ids"] = ids.DeepClone() });
                return Ok();
            case ("POST", _) when segments.Length == 3 && segments[0] == "ads" && segments[2] == "click":
                if (!long.TryParse(segments[1], out var adId)) return NotFound();
                Append("ad-events.jsonl", new JsonObject { ["at"] = Now(), ["kind"] = "click", ["id"] = adId });
                return Ok();
            case ("POST", "equipment"):
            {
                var stored = ReadEquipment();
                var reply = new JsonObject { ["equipment"] = stored["equipment"]!.DeepClone() };
                if (stored["finishNames"] is JsonObject finishNames) reply["finishNames"] = finishNames.DeepClone();
                return (200, reply);
            }
            case ("POST", "equipment/upsert"):
                return body is JsonObject profile ? (200, Upsert(profile)) : BadRequest("Envie o equipamento.");
            case ("POST", "events/closure"):
                if (body is not JsonObject closure) return BadRequest("Envie o fechamento.");
                closure["receivedAt"] = Now();
                Append("closures.jsonl", closure);
                return Ok();
            default:
                return NotFound();
        }
    }

    // The sent profile is kept as sent, without the licence credentials; a known id replaces the
    // stored entry, otherwise the profile gets the next id.
    private static JsonObject Upsert(JsonObject profile)
    {
        foreach (var credential in new[] { "email", "key", "fingerprint", "hardwareHash", "appVersion" })
            profile.Remove(credential);
        var stored = ReadEquipment();
        var list = (JsonArray)stored["equipment"]!;
        var ids = list.Select(item => IdOf(item?["id"]) ?? 0).ToList();
        var id = IdOf(profile["id"]) ?? (ids.Count == 0 ? 1 : ids.Max() + 1);
        var index = ids.IndexOf(id);
        profile["id"] = id;
        var entry = profile.DeepClone();
        if (index >= 0) list[index] = entry; else list.Add(entry);
        File.WriteAllText(Path.Combine(_data, "equipment.json"), stored.ToJsonString(JsonIndented));
        return new JsonObject { ["ok"] = true, ["equipment"] = profile.DeepClone() };
    }

    private static long? IdOf(JsonNode? node) => node is JsonValue value && value.TryGetValue<long>(out var id) ? id : null;

    private static JsonObject ReadEquipment()
    {
        var stored = ReadFile("equipment.json") as JsonObject ?? new JsonObject();
        if (stored["equipment"] is not JsonArray) stored["equipment"] = new JsonArray();
        return stored;
    }

    private static (int, byte[], string) ServeFile(string relative)
    {
        var parts = relative.Split('/', '\\');
        var file = Path.Combine(_data, "files", Path.Combine(parts));
        if (parts.Any(part => part is ".." or "") || !File.Exists(file))
            return (404, Encoding.UTF8.GetBytes(NotFound().Item2!.ToJsonString(Json)), "application/json; charset=utf-8");
        var type = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".svg" => "image/svg+xml",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".json" => "application/json",
            _ => "application/octet-stream"
        };
        return (200, File.ReadAllBytes(file), type);
    }

    private static JsonNode? ReadBody(HttpListenerRequest request)
    {
        if (!request.HasEntityBody) return null;
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        try { return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    private static JsonNode? ReadFile(string name)
    {
        var file = Path.Combine(_data, name);
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
    }

    private static void Append(string name, JsonNode entry)
        => File.AppendAllText(Path.Combine(_data, name), entry.ToJsonString(Json) + "\n");

    private static string Now() => DateTimeOffset.UtcNow.ToString("o");
    private static (int, JsonNode?) Ok() => (200, new JsonObject { ["ok"] = true });
    private static (int, JsonNode?) BadRequest(string message) => (400, new JsonObject { ["error"] = "bad_request", ["message"] = message });
    private static (int, JsonNode?) NotFound() => (404, new JsonObject { ["error"] = "not_found", ["message"] = "Caminho não encontrado." });
}
