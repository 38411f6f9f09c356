/*
 * Immutable bundle of an API key, two file paths and placement geometry in inches.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace BelteNex.Corel;

internal sealed record AiFabricSource(string ApiKey, string OriginalFile, string ResultFile, double LeftX, double BottomY, double WidthInches, double HeightInches, double ExtraInches);
