/*
 * Exports manual phone labels into a single PDF or JPG covering pages 1 and 2 of a design
 * document. The first label with text chooses the design file and the output name. Each export
 * step applies the labels and the DPI, activates the document, waits, and then exports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private string ExportManualPhoneLabels(JobOptions o)
    {
        // A null list counts as empty, and labels with blank text are dropped before the count
        // check.
        var labels = o.ManualPhoneLabels?.Where(l => !string.IsNullOrWhiteSpace(l.LabelText)).ToList() ?? new();
        if (labels.Count == 0) throw new InvalidOperationException("Informe ao menos uma etiqueta.");
        var first = labels[0];
        // Only the first label picks the document, and its template is used when its design file
        // is not on disk.
        var designPath = File.Exists(first.DesignPath) ? first.DesignPath : first.TemplatePath;
        // The file name uses only the first label's size, service type and colour.
        var basePath = Path.Combine(o.ExportFolder, $"{first.Size}_{first.ServiceType}_{first.Color}_{o.Dpi}DPI_ARTE_FACA");
        if (o.OutputFormat == ProductionFormat.Pdf)
        {
            string path = ReserveUniqueFilePath(basePath + ".pdf");
            // Only the PDF export runs through RunDrawSta, while the JPG export is called
            // directly.
            RunDrawSta(() => ExportLabelsDirectlyAsPdf(designPath, path, labels, o.Dpi));
            return path;
        }
        string imagePath = ReserveUniqueFilePath(basePath + ".jpg");
        ExportLabelsDirectlyAsJpg(designPath, imagePath, labels, o.Dpi);
        return imagePath;
    }

    private void ExportLabelsDirectlyAsJpg(string designPath, string imagePath, List<ManualPhoneLabel> labels, int dpi)
    {
        // Labels and DPI are set before the document is found or opened and made active.
        ApplyLabelsDirectly(labels);
        TrySetPhoneDocumentDpi(dpi);
        var document = FindOpenDocument(designPath) ?? _app.OpenDocument(designPath);
        _app.ActiveDocument = document;
        // The pause of PhoneLabelDpiSettleMs comes before the export of pages 1-2.
        Thread.Sleep(PhoneLabelDpiSettleMs);
        // A false result from the page-range export becomes an exception, so no path is returned
        // for a failed export.
        if (!ExportPageRangeByImageType(imagePath, "1-2", dpi))
            throw new InvalidOperationException("Não foi possível exportar a imagem final das páginas 1 e 2.");
    }

    private void ExportLabelsDirectlyAsPdf(string designPath, string pdfPath, List<ManualPhoneLabel> labels, int dpi)
    {
        ApplyLabelsDirectly(labels);
        TrySetPhoneDocumentDpi(dpi);
        var document = FindOpenDocument(designPath) ?? _app.OpenDocument(designPath);
        _app.ActiveDocument = document;
        Thread.Sleep(PhoneLabelDpiSettleMs);
        // This is the same sequence as the JPG export but goes through the PDF export call, with
        // the same failure rule.
        if (!ExportPageRangeByPdfType(pdfPath, "1-2", dpi))
            throw new InvalidOperationException("Não foi possível exportar o PDF final das páginas 1 e 2.");
    }
}
