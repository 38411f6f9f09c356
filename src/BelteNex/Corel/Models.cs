/*
 * Declares enums for Corel production settings: output file format, product kind, panel direction,
 * label output mode, structure measurement side, seam guide style and unfinished material. Only
 * NoFinishMaterial gives explicit integer values, zero through nine, so its numbers stay fixed if
 * members are reordered.
 */
using System.Text.Json;

using WinRect = System.Drawing.Rectangle;
using WinSize = System.Drawing.Size;

namespace BelteNex.Corel;

internal enum ProductionFormat
{
    Jpeg,
    Pdf,
    Tiff
}

internal enum ProductType
{
    Faixa,
    Banner,
    Lona,
    Cavalete,
    Adesivo,
    Etiqueta,
    MesaCorte,
    Imagem,
    Vetorizar,
    Ferramentas
}

internal enum PanelDirection
{
    Vertical,
    Horizontal
}

internal enum LabelOutputMode
{
    ArtworkAndCutTogether,
    ArtworkAndCutSeparate
}

internal enum StructureMeasurementMode
{
    External,
    Internal
}

internal enum SeamGuideMode
{
    None,
    ShortMark,
    Dotted,
    SolidLine
}

internal enum NoFinishMaterial
{
    Lona = 0,
    Adesivo = 1,
    VinilTransparente = 2,
    VinilPerfurado = 3,
    LonaBacklight = 4,
    LonaFrontlight = 5,
    LonaBlackout = 6,
    Tecido = 7,
    Papel = 8,
    Outro = 9
}
