/*
 * Defines the finishing tools and their editable parameters as one fixed static table. Parameter
 * carries either a numeric default with a range or, for text and color types, a string default.
 * Flags store 0 or 1 and choices store the selected index, both in Default. ToolDefinition keeps
 * its display name separate from DefaultName, so ApplyNames can reset every tool and then override
 * names from a map keyed by Id.
 */
using System;
using System.Collections;

namespace BelteNex.Laboratorio {
    public sealed class Parameter {
        /// <summary>
        /// Default is meaningful for the number, flag and choice types, and TextDefault only for
        /// text and color; Choices is set only by Choice.
        /// </summary>
        public string Key; public string Label; public string Type; public double Default; public double Min; public double Max; public string[] Choices; public string TextDefault;
        /// <summary>
        /// When they are omitted, Min and Max default to the range 0 to 10000. The factory methods
        /// below pass the same range and then override Type.
        /// </summary>
        public Parameter(string key, string label, double value, double min=0, double max=10000) { Key=key; Label=label; Default=value; Min=min; Max=max; Type="number"; }
        public static Parameter Text(string key, string label, string value="") { return new Parameter(key, label, 0, 0, 10000){Type="text", TextDefault=value}; }
        public static Parameter Color(string key, string label, string value) { return new Parameter(key, label, 0, 0, 10000){Type="color", TextDefault=value}; }
        /// <summary>
        /// For example, Flag("XBannerGrommetMarks", ..., true) stores Default = 1, and the default
        /// false stores 0.
        /// </summary>
        public static Parameter Flag(string key, string label, bool value=false) { return new Parameter(key, label, value ? 1 : 0, 0, 10000){Type="flag"}; }
        /// <summary>
        /// The value is the index into choices; for example, the default 0 on "SeamGuide" selects
        /// "Sem guia".
        /// </summary>
        public static Parameter Choice(string key, string label, string[] choices, int value=0) { return new Parameter(key, label, value, 0, 10000){Type="choice", Choices=choices}; }
    }
    public sealed class ToolDefinition {
        /// <summary>
        /// DefaultName is readonly, so the built-in name survives any number of renames through
        /// ApplyNames.
        /// </summary>
        public string Id; public string Name; public string Feature; public readonly string DefaultName; public int Product; public Parameter[] Parameters;
        public ToolDefinition(string id, string name, int product, string feature, params Parameter[] parameters) { Id=id; Name=DefaultName=name; Product=product; Feature=feature; Parameters=parameters; }
        /// <summary>
        /// String conversion shows the current Name, including a name applied by ApplyNames, rather
        /// than the Id.
        /// </summary>
        public override string ToString() { return Name; }
    }
    public static class ToolDefinitions {
        /// <summary>
        /// Ids are distinct across the table, but parameter keys and features are not.
        /// BleedCentimeters appears in banner, faixa and lona with different labels and ranges (1
        /// to 100 in banner and faixa, 0 to 100 in lona). Lona and xbanner share the feature
        /// visual.lona_ilhos, and artwork and panels share visual.adesivo.
        /// </summary>
        public static readonly ToolDefinition[] All = new ToolDefinition[] { new ToolDefinition("artwork", "SEM ACABAMENTO", 6, "visual.adesivo", Parameter.Flag("AddBoundaryLine", "Contorno da arte"), new Parameter("BoundaryLineThicknessMillimeters", "Espessura do contorno (mm)", 0.2, 0.01, 10)), new ToolDefinition("banner", "BANNER", 1, "visual.banner", new Parameter("BleedCentimeters", "Bolsa total (cm)", 16, 1, 100)), new ToolDefinition("faixa", "FAIXA", 0, "visual.faixa", new Parameter("BleedCentimeters", "Bolsa total (cm)", 16, 1, 100), Parameter.Flag("FaixaAdditionalWoodMarks", "Marcar madeiras adicionais"), new Parameter("FaixaAdditionalWoodCount", "Quantidade de madeiras adicionais", 0, 0, 100), Parameter.Choice("FaixaWoodMarkMode", "Posição das madeiras", new[] { "Distribuição automática", "Posições personalizadas" }), Parameter.Text("FaixaAdditionalWoodPositionsCentimeters", "Posições em cm (separe por ;)")), new ToolDefinition("lona", "REFORÇO E ILHÓS", 2, "visual.lona_ilhos", new Parameter("BleedCentimeters", "Reforço (cm)", 3, 0, 100), new Parameter("GrommetSpacingCentimeters", "Espaçamento dos ilhós (cm)", 30, 1, 300), new Parameter("GrommetEdgeOffsetCentimeters", "Distância até a borda (cm)", 1.5, 0.1, 30), Parameter.Flag("LonaCornerReinforcementMarks", "Reforçar marcações nos cantos"), new Parameter("LonaCornerReinforcementSpacingCentimeters", "Marcações dos cantos (cm)", 5, 0.1, 30)), new ToolDefinition("xbanner", "X-BANNER", 3, "visual.lona_ilhos", Parameter.Flag("XBannerGrommetMarks", "Marcar os quatro ilhós", true), new Parameter("XBannerGrommetEdgeCentimeters", "Distância até a borda (cm)", 2, 0.5, 30), Parameter.Choice("XBannerReinforcement", "Reforço", new[] { "Sem reforço", "Total", "Superior e inferior" }), new Parameter("XBannerReinforcementCentimeters", "Tamanho do reforço (cm)", 5, 0, 100)), new ToolDefinition("panels", "Fatiamento e sobreposição", 2, "visual.adesivo", Parameter.Choice("LonaPanelDirection", "Direção das partes", new[] { "Vertical", "Horizontal" }, 0), new Parameter("LonaPanelSizeCentimeters", "Largura / altura das partes (cm)", 100, 1, 10000), new Parameter("LonaPanelOverlapCentimeters", "Sobreposição (cm)", 5, 0, 100), Parameter.Choice("SeamGuide", "Guia de emenda", new[] { "Sem guia", "Marca curta", "Pontilhada", "Linha contínua" }), Parameter.Color("SeamGuideColor", "Cor das guias", "0,92,170"), new Parameter("SeamGuideMarkLengthCentimeters", "Comprimento da marca (cm)", 1, 0.1, 50), new Parameter("SeamGuideDashSpacingCentimeters", "Espaçamento das marcas (cm)", 20, 0.1, 500)), new ToolDefinition("custom", "PERSONALIZADO", 5, "visual.cavalete", new Parameter("HorizontalBleedCentimeters", "Sobra nas laterais (cm)", 5, 0, 100), new Parameter("VerticalBleedCentimeters", "Sobra superior / inferior (cm)", 5, 0, 100)) };
        /// <summary>
        /// Every tool is reset to DefaultName first, so ids missing from the map, or a null map,
        /// revert to the built-in names. A custom name is used only after trimming, and only if it
        /// is 1 to 50 characters long and contains no carriage return, line feed, tab, &lt; or
        /// &gt;. For example, "  Lona  " becomes "Lona", while "" or "a&lt;b" keeps the default.
        /// </summary>
        public static void ApplyNames(IDictionary names) { foreach (var tool in All) { tool.Name = tool.DefaultName; if (names != null && names.Contains(tool.Id)) { string name = Convert.ToString(names[tool.Id]).Trim(); if (name.Length > 0 && name.Length <= 50 && name.IndexOfAny(new[] { '\r', '\n', '\t', '<', '>' }) < 0) tool.Name = name; } } }
    }
}
