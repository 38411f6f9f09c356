using System.Text.Json;

namespace BelteNex.Laboratorio;

/// <summary>
/// Folders of the on-demand modules: Store is the add-on's store (its requests folder holds the
/// request and package files), Api the folder inside it where the modules keep what they hand on.
/// </summary>
internal static class VisionPaths
{
    public static string Store => RuntimePaths.StoreRoot;
    public static string Api => Path.Combine(Store, "api");
}

/// <summary>Moves package files from the store's requests folder into the api folder.</summary>
internal sealed class VisionBridge(string api, string store)
{
    /// <summary>The newest file in the requests folder that is neither a request nor a response.</summary>
    public string? PendingPackage() =>
        Directory.Exists(Path.Combine(store, "requests"))
            ? new DirectoryInfo(Path.Combine(store, "requests")).GetFiles().Where(f => f.Extension is not (".json" or ".response")).OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName
            : null;

    public string Publish(string file)
    {
        var folder = Path.Combine(api, "packages");
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, Path.GetFileName(file));
        File.Move(file, target, true);
        return target;
    }
}

/// <summary>
/// The two modules the worker runs without licence or CorelDRAW: the ruler, switched on and off with
/// the script that draws it, and the confirmation of a package waiting in the requests folder.
/// </summary>
internal sealed class OptionalModule(VisionBridge bridge, string api)
{
    private sealed record RulerState(bool Enabled, string Script);

    /// <summary>Flips the ruler's state in api/ruler.json and keeps the script given.</summary>
    public void ToggleRuler(string script)
    {
        var file = Path.Combine(api, "ruler.json");
        var enabled = File.Exists(file) && JsonSerializer.Deserialize<RulerState>(File.ReadAllText(file))?.Enabled == true;
        Directory.CreateDirectory(api);
        File.WriteAllText(file, JsonSerializer.Serialize(new RulerState(!enabled, script)));
    }

    /// <summary>Once confirmed, the pending package moves to api/packages and its new path is reported.</summary>
    public void FinalizePackageAfterConfirmation(bool confirmed, Action<string> finished)
    {
        if (!confirmed) return;
        finished(bridge.Publish(bridge.PendingPackage() ?? throw new InvalidOperationException("Nenhum pacote aguardando confirmação.")));
    }
}
