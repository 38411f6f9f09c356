/*
 * Builds the one-line production label text for a print job from its JobOptions. Fields are
 * uppercased and joined with " - ", and a quantity or copy counter is appended before the result
 * is tidied. BuildInfoText gathers the parts and formats every centimetre value through
 * FormatDimensionCm. FaixaWoodInfo reads a free-text list of wood positions through
 * ParseCentimeterList. NormalizeProductionInfoText runs last to repair the separators around the
 * product, customer and equipment fields.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
/// <summary>
/// The company name is added only for non-reseller jobs that have no customer signature. The extra
/// fields appear only when DetailedProductionInfo is set.
/// </summary>
static string BuildInfoText(JobOptions options, double? artworkWidthCentimeters = null, double? artworkHeightCentimeters = null, double? finalWidthCentimeters = null, double? finalHeightCentimeters = null) {
    var parts = new List<string>();
    if (!options.IsReseller && !HasCustomerSignature(options)) parts.Add(options.CompanyName.Trim().ToUpperInvariant());
    parts.Add("PEDIDO: " + options.OrderNumber);
    // The "/" in a custom date format takes the current culture's date separator.
    parts.Add(DateTime.Today.ToString("dd/MM/yyyy"));
    if (!string.IsNullOrWhiteSpace(options.MaterialName)) parts.Add("MÍDIA: " + options.MaterialName.Trim().ToUpperInvariant());
    if (options.DetailedProductionInfo) {
        if (!string.IsNullOrWhiteSpace(options.FinishDisplayName)) parts.Add("PROD: " + options.FinishDisplayName.Trim().ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(options.CustomerName)) parts.Add("CLIENTE: " + options.CustomerName.Trim().ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(options.EquipmentName)) parts.Add("EQUIPAMENTO: " + options.EquipmentName.Trim().ToUpperInvariant());
        // A size is printed only when both of its values are given and above zero, so a width of
        // 90 with a height of 0 adds no ARTE entry.
        if (artworkWidthCentimeters.HasValue && artworkWidthCentimeters.Value > 0 && artworkHeightCentimeters.HasValue && artworkHeightCentimeters.Value > 0) parts.Add($"ARTE: {FormatDimensionCm(artworkWidthCentimeters.Value)}x{FormatDimensionCm(artworkHeightCentimeters.Value)} CM");
        if (finalWidthCentimeters.HasValue && finalWidthCentimeters.Value > 0 && finalHeightCentimeters.HasValue && finalHeightCentimeters.Value > 0) parts.Add($"FINAL: {FormatDimensionCm(finalWidthCentimeters.Value)}x{FormatDimensionCm(finalHeightCentimeters.Value)} CM");
        if (options.Product == ProductType.XBanner) {
            parts.Add(options.XBannerReinforcement switch {
                XBannerReinforcementMode.Reinforced => "REFORÇO TOTAL " + FormatDimensionCm(options.XBannerReinforcementCentimeters) + " CM",
                XBannerReinforcementMode.TopBottomOnly => "REFORÇO SUP/INF " + FormatDimensionCm(options.XBannerReinforcementCentimeters) + " CM",
                _ => "SEM REFORÇO"
            });
            if (options.XBannerGrommetMarks) parts.Add("ILHÓS 4 CANTOS " + FormatDimensionCm(options.XBannerGrommetEdgeCentimeters) + " CM");
        }
        if (options.Product == ProductType.RollUp) parts.Add($"SOBRA SUP {FormatDimensionCm(options.RollUpTopBleedCentimeters)} CM / INF {FormatDimensionCm(options.RollUpBottomBleedCentimeters)} CM");
        if (options.Product == ProductType.Faixa && options.FaixaAdditionalWoodMarks) parts.Add(FaixaWoodInfo(options));
    }
    if (options.ExternalFinishOnly) parts.Add("PREPARADO PARA ACABAMENTO EXTERNO");
    var text = string.Join(" - ", parts);
    // The copy counter wins over Quantity. CopyTotal 3 with CopyIndex 2 appends " - QTD 2/3" even
    // when Quantity is 5. Otherwise a Quantity of 5 appends " - QTD 5 UND".
    if (options.CopyTotal > 1 && options.CopyIndex > 0) text += $" - QTD {options.CopyIndex}/{options.CopyTotal}";
    else if (options.Quantity > 1) text += $" - QTD {options.Quantity} UND";
    return NormalizeProductionInfoText(text);
}

/// <summary>
/// Null, empty or whitespace input is returned unchanged. The first two patterns turn "PROD: X
/// CLIENTE:" or "PROD X CLIENTE" into "PROD: X - CLIENTE:", where X must contain no hyphen. The
/// third inserts " - " before EQUIPAMENTO: when a character other than a space or dash sits
/// directly before it.
/// </summary>
static string NormalizeProductionInfoText(string text) {
    if (string.IsNullOrWhiteSpace(text)) return text;
    text = System.Text.RegularExpressions.Regex.Replace(text, @"\bPROD:\s*(?<product>[^-]+?)\s+CLIENTE:", "PROD: ${product} - CLIENTE:", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    text = System.Text.RegularExpressions.Regex.Replace(text, @"\bPROD\s+(?<product>[^-]+?)\s+CLIENTE\b", "PROD: ${product} - CLIENTE:", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    text = System.Text.RegularExpressions.Regex.Replace(text, @"(?<=[^\s-])(?=\bEQUIPAMENTO:)", " - ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    // Collapses the doubled separators and double spaces that the insertions can leave, then trims
    // the ends.
    return text.Replace(" - - ", " - ")
               .Replace(" -  - ", " - ")
               .Replace("  ", " ")
               .Trim();
}

/// <summary>
/// Values of 100 or more keep at most one decimal and smaller values keep two, with trailing zeros
/// dropped and a dot as the decimal mark. For example, 12.30 gives "12.3" and 90 gives "90".
/// </summary>
static string FormatDimensionCm(double value) => value.ToString(value >= 100 ? "0.#" : "0.##", CultureInfo.InvariantCulture);

/// <summary>
/// A negative count is treated as zero. Positions are listed only in Custom mode and only if at
/// least one parses. For example, a count of 2 with "50,5; 100" gives "MADEIRAS ADICIONAIS: 2 —
/// POSIÇÕES: 50.5 / 100 CM".
/// </summary>
static string FaixaWoodInfo(JobOptions options) {
    var count = Math.Max(0, options.FaixaAdditionalWoodCount);
    if (count <= 0) return "MADEIRAS ADICIONAIS: 0";

    var positions = ParseCentimeterList(options.FaixaAdditionalWoodPositionsCentimeters);
    return options.FaixaWoodMarkMode == FaixaWoodMarkMode.Custom && positions.Count > 0
        ? $"MADEIRAS ADICIONAIS: {count} — POSIÇÕES: {string.Join(" / ", positions.Select(FormatDimensionCm))} CM"
        : $"MADEIRAS ADICIONAIS: {count}";
}

static List<double> ParseCentimeterList(string? text) {
    // Null or blank input yields an empty list rather than null.
    if (string.IsNullOrWhiteSpace(text)) return new List<double>();
    // Slash also acts as a list separator here; a comma is a decimal mark, as in "50,5". Entries
    // that do not parse, and values of zero or below, are dropped.
    return text.Split(new[] { ';', '|', '/', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(part => double.TryParse(part.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0)
        .Where(value => value > 0)
        .ToList();
}
}
