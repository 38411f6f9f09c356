/*
 * Immutable record of an image path, print size in centimetres and a note.
 */
namespace BelteNex.Corel;

internal sealed record ProductionPreview(string ImagePath, double PrintWidthCm, double PrintHeightCm, string Note);
