/*
 * Immutable record of an index, a label and an optional untyped range.
 */
namespace BelteNex.Corel;

internal sealed record PanelizedExportPart(int Index, string Label, object? Range);
