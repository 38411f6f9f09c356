/*
 * Reads details of the active CorelDRAW document from its file name: an order number and a
 * width-by-height size. Each public method returns null on any exception or unusable name. Both
 * share the base-name lookup on the application object, which is obtained lazily.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private object? _application;
    private List<object>? _visualFinishCapture;
    private const string CutTableMarkName = "FP_MESA_CORTE_REGISTRO";
    private const string CutTableLineName = "FP_MESA_CORTE_LINHA";
    private const double DescriptionTwoLineThresholdInches = 5.905511811023622;
    private const double SignatureLogoWidthInches = 1.574803149606299;
    private const double SignatureLogoEdgeOffsetInches = 0.7874015748031495;
    public Action<string, double, double, JobOptions>? ExportCompleted { get; set; }
    /// <summary>
    /// Returns the application passed to the constructor if there is one; otherwise it fetches it
    /// once via ActiveObject.Get and caches it in _application.
    /// </summary>
    private dynamic _app => _application ?? (_application = ActiveObject.Get("CorelDRAW.Application"));
    public CorelService(object? application = null) => _application = application;

    public string? TryGetOrderNumberFromDocumentName()
    {
        try
        {
            string? baseName = TryGetActiveDocumentBaseName();
            if (string.IsNullOrWhiteSpace(baseName)) return null;
            // Appends .cdr so DocumentOrder.Read receives a file name with an extension.
            return BelteNex.Laboratorio.DocumentOrder.Read(baseName + ".cdr");
        }
        catch { return null; }
    }

    public (double WidthCm, double HeightCm)? TryGetSizeFromDocumentName()
    {
        try
        {
            string? baseName = TryGetActiveDocumentBaseName();
            if (string.IsNullOrWhiteSpace(baseName)) return null;
            // Matches two numbers of 2 to 5 integer digits, with optional comma or dot decimals,
            // joined by x, × or por. The lookarounds stop a match from starting or ending inside a
            // longer digit run. Example: "Faixa 120x80,5" gives 120 and 80.5.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(baseName, @"(?<!\d)(\d{2,5}(?:[,.]\d+)?)\s*(?:x|×|por)\s*(\d{2,5}(?:[,.]\d+)?)(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!match.Success) return null;
            double width = ParseDocumentSize(match.Groups[1].Value);
            double height = ParseDocumentSize(match.Groups[2].Value);
            // A failed parse yields 0, which is rejected here.
            return width <= 0 || height <= 0 ? null : (width, height);
        }
        catch { return null; }
    }

    private string? TryGetActiveDocumentBaseName()
    {
        dynamic document = _app.ActiveDocument;
        dynamic fileName = Convert.ToString(document.FullFileName);
        // Falls back to the document Name when FullFileName is blank.
        if (string.IsNullOrWhiteSpace(fileName)) fileName = Convert.ToString(document.Name);
        return Path.GetFileNameWithoutExtension(fileName);
    }

    private static double ParseDocumentSize(string value)
        => double.TryParse(value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : 0;
}
