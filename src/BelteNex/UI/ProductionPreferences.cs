/*
 * Stores production settings as an indented JSON file under the user's local application data
 * folder. Load returns null when nothing usable is saved, so callers fall back to their own
 * defaults. Save creates the folder and then overwrites the file.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BelteNex.UI;

/// <summary>
/// The two trailing nullable parameters default to null, so they can be omitted when the record is
/// constructed.
/// </summary>
internal sealed record ProductionPreferences(
    bool CutTableEnabled,
    bool AdhesivePanelize,
    double AdhesivePanelWidth,
    double AdhesiveOverlap,
    int AdhesiveSeamGuide,
    double AdhesiveSeamGuideMark,
    double AdhesiveSeamGuideSpacing,
    int? AdhesiveSeamGuideColorArgb,
    bool LonaPanelize,
    int LonaPanelDirection,
    double LonaPanelSize,
    double LonaPanelOverlap,
    int LonaSeamGuide,
    double LonaSeamGuideMark,
    double LonaSeamGuideSpacing,
    int? LonaSeamGuideColorArgb,
    double CutMaterialWidth,
    double CutGap,
    double CutMarkDiameter,
    double CutMarkOffset,
    bool CutAllowRotation,
    bool CutExtraMarks,
    double CutExtraMarkSpacing,
    bool CutTotalCut,
    double CutTotalCutOffset,
    int CutTotalCutColorArgb,
    bool CutHalfCut,
    double CutHalfCutOffset,
    int CutHalfCutColorArgb,
    string CutDxfFolder,
    bool? FaixaStandardMinorSideManualEnabled = null,
    double? FaixaStandardMinorSide = null);

internal static class ProductionPreferencesStore
{
    /// <summary>
    /// Only Save uses these options; Load deserializes with defaults, which still read the property
    /// names Save writes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelteNex",
        "production-preferences.json");

    public static ProductionPreferences? Load()
    {
        try
        {
            // Deserialize can also return null when the file holds a JSON null literal.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<ProductionPreferences>(File.ReadAllText(FilePath))
                : null;
        }
        catch
        {
            // A missing, locked, unreadable or malformed file is treated the same as no saved
            // preferences.
            return null;
        }
    }

    public static void Save(ProductionPreferences preferences)
    {
        var folder = Path.GetDirectoryName(FilePath);
        // The check keeps a null or blank folder out of CreateDirectory, which does nothing when
        // the folder already exists.
        if (!string.IsNullOrWhiteSpace(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(FilePath, JsonSerializer.Serialize(preferences, JsonOptions));
    }
}
