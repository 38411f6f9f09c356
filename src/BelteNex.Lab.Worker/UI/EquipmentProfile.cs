/*
 * Positional record holding one equipment's settings: folders, material width in centimeters, DPI,
 * output format and optional material names.
 */
using System.Collections.Generic;

namespace BelteNex.UI;

internal sealed record EquipmentProfile(
    string Id,
    string Name,
    string Kind,
    string PrintFolder,
    string DxfFolder,
    double MaterialWidthCentimeters,
    int Dpi,
    int OutputFormatIndex,
    List<string>? MaterialNames = null);
