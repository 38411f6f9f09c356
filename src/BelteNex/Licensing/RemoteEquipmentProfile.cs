using System.Text.Json.Serialization;

namespace BelteNex.Licensing;

/// <summary>
/// An equipment profile as the server keeps it; the names follow what SaveEquipmentAsync sends.
/// </summary>
internal sealed record RemoteEquipmentProfile(
    long Id,
    string Name,
    string EquipmentType,
    [property: JsonPropertyName("materialWidthCm")] double? MaterialWidthCentimeters,
    string OutputFormat,
    bool CutEnabled,
    List<string>? MaterialNames);
