/*
 * Declares the enumerations that select a product kind and its layout, output and finishing
 * options. No member has an explicit value, so each one's number is its position from zero, and
 * reordering members changes those numbers.
 */
namespace BelteNex.Corel;

internal enum ProductType
{
    Faixa,
    Banner,
    Lona,
    XBanner,
    RollUp,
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

internal enum ProductionFormat
{
    Jpeg,
    Pdf,
    Tiff
}

internal enum NoFinishMaterial
{
    Lona,
    Adesivo,
    VinilTransparente,
    VinilPerfurado,
    LonaBacklight,
    LonaFrontlight,
    LonaBlackout,
    Tecido,
    Papel,
    Outro
}

internal enum SeamGuideMode
{
    /// <summary>
    /// Because it is declared first, None is the default value of any SeamGuideMode that is never
    /// assigned.
    /// </summary>
    None,
    ShortMark,
    Dotted,
    SolidLine
}

internal enum StructureMeasurementMode
{
    External,
    Internal
}

internal enum XBannerReinforcementMode
{
    None,
    Reinforced,
    TopBottomOnly
}

internal enum RollUpFillMode
{
    MirrorEdge,
    WhiteBackground,
    None
}

internal enum LabelOutputMode
{
    ArtworkAndCutTogether,
    ArtworkAndCutSeparate
}

internal enum FaixaWoodMarkMode
{
    Automatic,
    Custom
}
