/*
 * Builds parts of export file names: a material label taken from the free-text material name or,
 * failing that, from the material enum, and a file path that does not collide with an existing
 * file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using CorelDRAW = Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Any value not listed, including unnamed enum values, falls back to "ADESIVO".
    /// </summary>
    private static string NoFinishMaterialName(NoFinishMaterial material) => material switch
    {
        NoFinishMaterial.VinilTransparente => "VINIL_TRANSPARENTE",
        NoFinishMaterial.VinilPerfurado => "VINIL_PERFURADO",
        NoFinishMaterial.LonaBacklight => "LONA_BACKLIGHT",
        NoFinishMaterial.LonaFrontlight => "LONA_FRONTLIGHT",
        NoFinishMaterial.LonaBlackout => "LONA_BLACKOUT",
        NoFinishMaterial.Tecido => "TECIDO",
        NoFinishMaterial.Papel => "PAPEL",
        NoFinishMaterial.Lona => "LONA",
        NoFinishMaterial.Outro => "OUTRO",
        _ => "ADESIVO"
    };

    private static string NoFinishMaterialFileName(JobOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.MaterialName))
        {
            // Spaces and hyphens both become underscores, so a value "A - B" coming out of
            // SafeFilePart turns into "A___B".
            var free = SafeFilePart(options.MaterialName.Trim().ToUpperInvariant()).Replace(' ', '_').Replace('-', '_');
            // A single Replace pass on "A___B" gives "A__B", so the loop repeats until it reaches
            // "A_B".
            while (free.Contains("__", StringComparison.Ordinal))
                free = free.Replace("__", "_");
            // If the name held only separators, this leaves it empty, and the enum label is used
            // instead.
            free = free.Trim('_');
            if (!string.IsNullOrWhiteSpace(free))
                return free;
        }

        return NoFinishMaterialName(options.Material);
    }

    internal static string ReserveUniqueFilePath(string proposed)
    {
        if (!File.Exists(proposed))
            return proposed;

        var directory = Path.GetDirectoryName(proposed)!;
        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(proposed);
        var extension = Path.GetExtension(proposed);
        // For "out/job.pdf", the candidates are "out/job-1.pdf", then "out/job-2.pdf", and so on,
        // keeping the directory and extension.
        for (int index = 1; index < int.MaxValue; index++)
        {
            var candidate = Path.Combine(directory, $"{fileNameWithoutExtension}-{index}{extension}");
            if (!File.Exists(candidate))
                return candidate;
        }

        throw new IOException("Não foi possível criar um nome de arquivo exclusivo para a exportação.");
    }
}
