namespace BelteNex.Corel;

/// <summary>
/// What one worker action ended with: the message the add-on shows, the final file (null when
/// nothing was exported) and that file's size.
/// </summary>
internal sealed record OnDemandResult(string Message, string? OutputPath, double WidthCentimeters, double HeightCentimeters);

/// <summary>
/// Runs one worker action on the attached CorelDRAW: "create" applies the finish to the selection and
/// exports it when the options ask (ExportJpeg), "export" exports what is already prepared. Every
/// exported file is reported once through exported, which has the shape of
/// CorelService.ExportCompleted; for "create" the last file is the final document and is handed back
/// in the result instead, for the caller to record.
/// </summary>
internal static class OnDemandRunner
{
    public static OnDemandResult Run(string action, JobOptions options, CorelService corel, Guid sessionId, Action<string, double, double, JobOptions> exported)
    {
        var files = new List<(string File, double Width, double Height, JobOptions Options)>();
        var previous = corel.ExportCompleted;
        // "export" reports each file as it is written; "create" holds them until the final one is known.
        corel.ExportCompleted = action == "create" ? (f, w, h, o) => files.Add((f, w, h, o)) : exported;
        try
        {
            if (action == "create") corel.Execute(options);
            else if (action == "export") return new OnDemandResult($"Exportação concluída: {Path.GetFileName(corel.ExportPreparedLabel(options))}", null, 0, 0);
            else throw new InvalidOperationException("Ação desconhecida: " + action);
        }
        finally { corel.ExportCompleted = previous; }
        if (files.Count == 0) return new OnDemandResult("Acabamento aplicado.", null, 0, 0);
        foreach (var item in files.Take(files.Count - 1)) exported(item.File, item.Width, item.Height, item.Options);
        var final = files[^1];
        return new OnDemandResult($"Acabamento aplicado e exportado: {Path.GetFileName(final.File)}", final.File, final.Width, final.Height);
    }
}
