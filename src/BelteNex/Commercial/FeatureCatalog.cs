/*
 * Declares string keys for features as dotted identifiers grouped by prefix, plus two fixed lists
 * built from them. Development holds eight keys, and Items holds the same eight keys in the same
 * order, each paired with a display category and label. The contour-cut key and every textile key
 * are declared here but appear in neither list.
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
    public const string ProductionPreview = "preview.production";
    public const string GraphicsAiPreflight = "graphics.ai_preflight";
    public const string Textile = "textil";
    public const string TextileWindBanner = "textil.windbanner";
    public const string TextileTemplates = "textil.gabaritos";
    public const string TextileUniforms = "textil.uniformes";
    public const string TextileNamesNumbers = "textil.nomes_numeros";
    public const string TextileMockup = "textil.mockup";
    public const string TextileMaterialNesting = "textil.aproveitamento";
    public const string TextileProductionLabels = "textil.etiquetas";
    public const string TextileOrders = "textil.pedidos";

    /// <summary>
    /// Contains exactly the keys that Items lists, so a key added here without a matching Items
    /// entry has no category or label in this class.
    /// </summary>
    public static readonly string[] Development =
    [
        VisualBanner,
        VisualFaixa,
        VisualLonaIlhos,
        VisualCavalete,
        VisualAdhesive,
        VisualCutTable,
        ReviewSpelling,
        ProductionPreview
    ];

    /// <summary>
    /// Each tuple's Key is one of the constants above and Category groups entries. Label is the
    /// display text, which for VisualCavalete and VisualAdhesive does not echo the constant's name.
    /// </summary>
    public static readonly (string Key, string Category, string Label)[] Items =
    [
        (VisualBanner, "Comunicação visual", "Banner com bolsa"),
        (VisualFaixa, "Comunicação visual", "Faixa com acabamento"),
        (VisualLonaIlhos, "Comunicação visual", "Lona com reforço e ilhós"),
        (VisualCavalete, "Comunicação visual", "Sobra personalizada"),
        (VisualAdhesive, "Comunicação visual", "Arte sem acabamento"),
        (VisualCutTable, "Comunicação visual", "Mesa de corte"),
        (ReviewSpelling, "Adicional", "Revisão ortográfica"),
        (ProductionPreview, "Produção", "Prévia de exportação")
    ];
}
