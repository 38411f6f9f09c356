/*
 * Immutable record of finished and print width and height, in centimetres.
 */
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed record LonaInstallationSize(double FinishedWidthCm, double FinishedHeightCm, double PrintWidthCm, double PrintHeightCm);
