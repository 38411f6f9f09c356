/*
 * Resolves the install folder from the machine registry, builds per-user store paths under local
 * application data, and extracts an order number from a document's file name.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BelteNex.Laboratorio;

public static class RuntimePaths
{
    public static string Root
    {
        get
        {
            var fromRegistry = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\BelteNex\CorelVisual", "InstallDir", null) as string;
            if (string.IsNullOrWhiteSpace(fromRegistry)) throw new InvalidOperationException("Instale o BelteNex Comunicação Visual pelo instalador oficial.");
            return Path.GetFullPath(fromRegistry);
        }
    }

    public static string StoreRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteNex", "CorelVisual");
    public static string RequestFolder => Path.Combine(StoreRoot, "requests");
    public static string SessionFile => Path.Combine(StoreRoot, "active-session.guid");
}

public static class DocumentOrder
{
    public static string? Read(string? file)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        var name = Path.GetFileNameWithoutExtension(file);
        // Matches "pedido" or "ped" at the start of the name or after a space, underscore or
        // hyphen, then captures the alphanumeric run that follows. For example, "arte_ped-123"
        // yields 123 and "Pedido#A7 final" yields A7.
        var match = Regex.Match(name, @"(?:^|[\s_\-])(?:pedido[\s_\-:#]*|ped[\s_\-:#]+)([A-Za-z0-9]+)", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }
}
