/*
 * Loads and saves equipment profiles and customer and brand logo settings as one indented JSON
 * file under the runtime store root. Load never throws: a missing file, a JSON null or any read or
 * parse error all produce empty settings with no profiles. Save copies the previous file to a
 * backup before overwriting it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BelteNex.Laboratorio;

namespace BelteNex.UI;

internal sealed record EquipmentSettings(
    string? SelectedEquipmentId,
    string? CustomerLogoPath,
    string? CustomerLogoHash,
    string? BrandLogoPath,
    string? BrandLogoHash,
    List<EquipmentProfile> Profiles);

internal static class EquipmentSettingsStore
{
    public static string FolderPath => RuntimePaths.StoreRoot;
    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    static string FilePath => Path.Combine(FolderPath, "equipment-profiles.json");

    public static EquipmentSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new EquipmentSettings(null, null, null, null, null, new List<EquipmentProfile>());
            var json = File.ReadAllText(FilePath);
            // Case-insensitive matching lets property names in any casing bind.
            var settings = JsonSerializer.Deserialize<EquipmentSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A file that contains only JSON null deserializes to null, and this line turns that
            // into empty settings.
            return settings ?? new EquipmentSettings(null, null, null, null, null, new List<EquipmentProfile>());
        }
        catch
        {
            return new EquipmentSettings(null, null, null, null, null, new List<EquipmentProfile>());
        }
    }

    public static void Save(EquipmentSettings settings)
    {
        Directory.CreateDirectory(FolderPath);
        if (File.Exists(FilePath))
        {
            // A failed backup is ignored so the save still goes ahead; when it succeeds, the .bak
            // file holds the previous contents.
            try { File.Copy(FilePath, FilePath + ".bak", overwrite: true); } catch { }
        }
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
