/*
 * Defines string identifiers for sellable features and gathers them into two arrays: a plain id
 * list, Development, and a catalog of id, group and display-name triples, Items. Both arrays hold
 * the same seven ids in the same order.
 */
namespace BelteNex.Commercial;

internal static class FeatureCatalog
{
    public const string VisualBanner = "visual.banner";
    public const string VisualFaixa = "visual.faixa";
    public const string VisualLonaIlhos = "visual.lona_ilhos";
    public const string VisualCavalete = "visual.cavalete";
    public const string VisualAdhesive = "visual.adesivo";
    public const string VisualContourCut = "visual.corte_contorno";
    public const string VisualCutTable = "visual.mesa_corte";
    public const string ReviewSpelling = "review.spelling";

    /// <summary>
    /// Every id listed here appears exactly once in Items, so each can be matched to its group and
    /// display name through the Id field.
    /// </summary>
    public static readonly string[] Development =
    [
        VisualBanner,
        VisualFaixa,
        VisualLonaIlhos,
        VisualCavalete,
        VisualAdhesive,
        VisualCutTable,
        ReviewSpelling
    ];

    /// <summary>
    /// Group is the heading a feature is listed under: six entries share the visual-communication
    /// group, and spelling review sits alone in the additional group.
    /// </summary>
    public static readonly (string Id, string Group, string Name)[] Items =
    [
        (VisualBanner, "Comunicação visual", "Banner com bolsa"),
        (VisualFaixa, "Comunicação visual", "Faixa com acabamento"),
        (VisualLonaIlhos, "Comunicação visual", "Lona com reforço e ilhós"),
        (VisualCavalete, "Comunicação visual", "Sobra personalizada"),
        (VisualAdhesive, "Comunicação visual", "Arte sem acabamento"),
        (VisualCutTable, "Comunicação visual", "Mesa de corte"),
        (ReviewSpelling, "Adicional", "Revisão ortográfica")
    ];
}
