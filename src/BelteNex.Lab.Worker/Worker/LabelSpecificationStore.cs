using System.Text.Json;
using System.Text.Json.Serialization;
using BelteNex.Corel;

namespace BelteNex;

/// <summary>
/// Reads the label specification a worker request may carry: how a label's artwork and cut are
/// output, by name ("ArtworkAndCutSeparate") or number. None keeps them together.
/// </summary>
internal static class LabelSpecificationStore
{
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };

    public static LabelOutputMode FromJson(string? json) =>
        json == null ? LabelOutputMode.ArtworkAndCutTogether : JsonSerializer.Deserialize<LabelOutputMode>(json, Json);
}
