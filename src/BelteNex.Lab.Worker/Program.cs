/*
 * Handles one add-on request in its own process. It reads a JSON request file, checks the license
 * and options, attaches to the running CorelDRAW session and hands the job to OnDemandRunner. It
 * then writes a <request>.response JSON file carrying Ok and Message. Main runs a formless
 * WinForms ApplicationContext on an STA thread and starts the work from the first Application.Idle
 * event, so the async handler resumes on a thread that has a message loop. Two on-demand actions
 * skip the options and license path and go through OptionalModule instead. When an output path was
 * produced, a finishing executable is launched with it after the loop ends.
 */
using System.Data;
using System.IO.Compression;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using BelteNex;
using BelteNex.Corel;
using BelteNex.Laboratorio;

internal static class Program
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Binds oleaut32's GetActiveObject, which looks up an object registered in the running object
    /// table by class id and returns it as IUnknown.
    /// </summary>
    [DllImport("oleaut32.dll", EntryPoint = "GetActiveObject", PreserveSig = false)]
    private static extern void GetActiveObject(ref Guid clsid, nint reserved, [MarshalAs(UnmanagedType.IUnknown)] out object value);

    /// <summary>
    /// WinForms requires a single-threaded apartment on the thread that runs the message loop.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // A request needs exactly one argument, the request path. Any other count exits without
        // writing a response.
        Application.EnableVisualStyles();
        if (args.Length != 1) return;
        var requestPath = args[0];
        // The context keeps a message loop running without any form until ExitThread is called.
        using var context = new ApplicationContext();
        // The handler is declared before it is assigned so the lambda can refer to itself and
        // unsubscribe.
        EventHandler? begin = null;
        begin = async (_, _) =>
        {
            // Idle fires again whenever the queue empties, so unsubscribing first makes the job
            // start only once.
            Application.Idle -= begin;
            // Set by either branch and read after the finally block. If it is still null, no
            // finishing tool is launched.
            string? output = null;
            // Holds the parsed options so the catch block can tell whether the job was a Faixa. It
            // stays null if anything fails before the options are read.
            JobOptions? logged = null;
            try
            {
                var requestFile = Path.GetFullPath(requestPath);
                using var request = JsonDocument.Parse(File.ReadAllText(requestFile));
                // A missing action property throws, and the exception becomes the error response.
                var action = request.RootElement.GetProperty("action").GetString();
                // The two on-demand actions need no options, session or license check. They are
                // answered and closed inside this branch, and the return skips the rest.
                if (action is ("ondemand-toggle" or "ondemand-finalize"))
                {
                    var module = new OptionalModule(new VisionBridge(VisionPaths.Api, VisionPaths.Store), VisionPaths.Api);
                    if (action == "ondemand-toggle")
                    {
                        var script = request.RootElement.GetProperty("scriptPath").GetString();
                        // A blank scriptPath is passed as an empty string instead of being
                        // resolved, because GetFullPath throws on empty input.
                        module.ToggleRuler(string.IsNullOrWhiteSpace(script) ? "" : Path.GetFullPath(script));
                    }
                    else
                    {
                        // GetFullPath also collapses ".." segments, so the prefix test below sees
                        // the real location.
                        var file = Path.GetFullPath(request.RootElement.GetProperty("output").GetString()!);
                        // The package must lie inside the vision store's requests folder.
                        // Appending the separator stops a sibling such as requests2 from passing
                        // the prefix test, and case is ignored as Windows paths are.
                        if (!file.StartsWith(Path.Combine(VisionPaths.Store, "requests") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) throw new InvalidOperationException("Arquivo de pacote substituído ou movido.");
                        // The callback stores the produced path so it goes into the response and
                        // into the finishing launch.
                        module.FinalizePackageAfterConfirmation(File.Exists(file), r => output = r);
                    }
                    // The on-demand answer uses the same <request>.response name as the main path,
                    // with a fixed message.
                    File.WriteAllBytes(requestFile + ".response", JsonSerializer.SerializeToUtf8Bytes(new { Ok = true, Message = "Concluído.", Output = output }));
                    context.ExitThread();
                    return;
                }
                // Properties read with GetProperty are required, and a missing one throws into the
                // error response. TryGetProperty fields fall back to the defaults shown, such as a 30
                // cm grommet spacing and a 2 cm edge offset.
                var option = request.RootElement.GetProperty("options");
                // Flags the add-on sends with every request that this JobOptions has no member for; they
                // stay required.
                foreach (var flag in new[] { "TileExportAfterCreation", "RemnantAddCutLine", "RemnantDynamicOrderNumber", "LonaAddIlhos", "DimensionsEnabled", "Nesting", "RegistrationMarks" }) option.GetProperty(flag).GetBoolean();
                // GetBoolean throws unless the value is true or false, and GetString throws unless
                // it is a string or null. Each of these fields must therefore be present and well
                // typed.
                foreach (var text in new[] { "DimensionsPosition", "DimensionsColor" }) option.GetProperty(text).GetString();
                var options = ReadOptions(option);
                logged = options;
                // The license is checked before Validate, so an unlicensed product fails with the
                // license message first.
                await OperationAccess.Ensure(options);
                Validate(options, action!);
                // A missing or malformed session GUID throws into the error response before
                // CorelDRAW is contacted.
                var sessionId = request.RootElement.GetProperty("session").GetGuid();
                var journal = new ExportJournal();
                // Both equipment fields are optional and are only passed on to the journal
                // entries.
                var equipmentId = request.RootElement.TryGetProperty("equipmentId", out var equipmentIdElement) ? equipmentIdElement.GetString() : null;
                var equipmentType = request.RootElement.TryGetProperty("equipmentType", out var equipmentTypeElement) ? equipmentTypeElement.GetString() : null;

                // Attaches to the CorelDRAW host the add-on registered in the running object table
                // under the session GUID. With PreserveSig false, a failure HRESULT is thrown as an
                // exception instead of being returned.
                Guid clsid = sessionId;
                GetActiveObject(ref clsid, 0, out var value);
                // A null object throws with the session message. A non-null object that is not a
                // CorelDRAW Application fails the cast.
                var app = (Corel.Interop.VGCore.Application?)value ?? throw new InvalidOperationException("CorelDRAW na sessão autenticada não está disponível.");
                var corel = new CorelService(app);
                // The runner works on a thread-pool thread, which keeps the message loop free. Its
                // callback writes journal entries, with the equipment fields appended to what the
                // runner supplies.
                var result = await Task.Run(() => OnDemandRunner.Run(action!, options, corel, sessionId, (file, w, h, o) => journal.Record(file, w, h, o, equipmentId, equipmentType)));
                // The answer the add-on waits for is written beside the request as <request>.response.
                File.WriteAllBytes(requestFile + ".response", JsonSerializer.SerializeToUtf8Bytes(new { Ok = true, result.Message, Output = result.OutputPath }));
                // Kept for the finishing launch after the loop. It is null when the runner
                // returned no output path.
                output = result.OutputPath;
                // For "create", the final document is journaled after the response file is written.
                if (action == "create" && result.OutputPath != null) journal.Record(result.OutputPath, result.WidthCentimeters, result.HeightCentimeters, options, equipmentId, equipmentType);
            }
            catch (Exception error)
            {
                // Faixa jobs also get a one-line entry in faixa.log with material, quantity, label
                // output and order number, or "sem-pedido" when the order is blank. Other products
                // only get the error response.
                if (logged?.Product == ProductType.Faixa)
                {
                    var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    Directory.CreateDirectory(Path.Combine(local, "BelteNex"));
                    File.AppendAllText(Path.Combine(local, "BelteNex", "faixa.log"), $"{DateTimeOffset.Now:O} worker {logged.Product} {logged.MaterialName} quantity={logged.Quantity} labels={logged.LabelOutput} {(string.IsNullOrWhiteSpace(logged.OrderNumber) ? "sem-pedido" : logged.OrderNumber)} error={error.Message}{Environment.NewLine}");
                }
                // requestFile is out of scope here, so the path is resolved again. Any failure
                // above, including an unparsable request, is answered with Ok false and the
                // exception message.
                File.WriteAllBytes(Path.GetFullPath(requestPath) + ".response", JsonSerializer.SerializeToUtf8Bytes(new { Ok = false, error.Message }));
            }
            finally { context.ExitThread(); }
            // Runs after ExitThread, so the message loop is already ending: the short delay and the
            // launch of the finishing tool with the output path are synchronous, since Main returns
            // as soon as this handler gives the loop back. A launch failure is ignored because the
            // job result is already written.
            if (output != null) { try { Thread.Sleep(300); Process.Start(new ProcessStartInfo("BelteNex.Laboratorio.exe") { ArgumentList = { "--visual-finish", output }, CreateNoWindow = true }); } catch { } }
        };
        // The first idle moment after Run starts the loop triggers the handler.
        Application.Idle += begin;
        // Blocks until the handler calls ExitThread on the context, and then Main returns.
        Application.Run(context);
    }

    /// <summary>
    /// The request's options, the docker's tool parameters among them, as the job's JobOptions.
    /// </summary>
    internal static JobOptions ReadOptions(JsonElement option) =>
        new JobOptions((ProductType)option.GetProperty("Product").GetInt32(),
            MaterialName: option.GetProperty("MaterialName").GetString()!, MaterialWidthCentimeters: !option.TryGetProperty("MaterialWidthCentimeters", out var materialWidth)
                ? 160 : materialWidth.ValueKind == JsonValueKind.Null ? 160 : materialWidth.GetDouble(), Quantity: option.GetProperty("Quantity").GetInt32(),
            BleedCentimeters: option.GetProperty("BleedCentimeters").GetDouble(), Dpi: option.GetProperty("Dpi").GetInt32(),
            FabricUseAi: option.GetProperty("FabricUseAi").GetBoolean(), FabricShrinkCompensation: option.GetProperty("FabricShrinkCompensation").GetBoolean(), FabricExtraCentimeters: option.GetProperty("FabricExtraCentimeters").GetDouble(),
            FabricSideExtraCentimeters: option.GetProperty("FabricSideExtraCentimeters").GetDouble(),
            LonaPanelize: option.GetProperty("LonaPanelize").GetBoolean(), LonaPanelSizeCentimeters: option.GetProperty("LonaPanelSizeCentimeters").GetDouble(), LonaPanelOverlapCentimeters: option.GetProperty("LonaPanelOverlapCentimeters").GetDouble(),
            GrommetSpacingCentimeters: option.TryGetProperty("GrommetSpacingCentimeters", out var grommetSpacing) ? grommetSpacing.GetDouble() : 30, GrommetEdgeOffsetCentimeters: option.TryGetProperty("GrommetEdgeOffsetCentimeters", out var grommetEdgeOffset) ? grommetEdgeOffset.GetDouble() : 2,
            CutTableGeneratePrint: option.TryGetProperty("CutTableGeneratePrint", out var printTable) ? printTable.GetBoolean() : true,
            CutTableGenerateDxf: option.TryGetProperty("CutTableGenerateDxf", out var dxfTable) ? dxfTable.GetBoolean() : false,
            CutTableFinish: option.TryGetProperty("CutTableFinish", out var finish) ? (ProductType)finish.GetInt32() : ProductType.Adesivo,
            CutDxfFolder: option.TryGetProperty("CutDxfFolder", out var dxfFolder) ? dxfFolder.GetString()! : "",
            ExportJpeg: option.GetProperty("ExportAfterCreation").GetBoolean(), ExportFolder: option.GetProperty("ExportFolder").GetString()!,
            HorizontalBleedCentimeters: option.TryGetProperty("HorizontalBleedCentimeters", out var horizontalBleed) && horizontalBleed.ValueKind != JsonValueKind.Null ? horizontalBleed.GetDouble() : null,
            VerticalBleedCentimeters: option.TryGetProperty("VerticalBleedCentimeters", out var verticalBleed) && verticalBleed.ValueKind != JsonValueKind.Null ? verticalBleed.GetDouble() : null,
            RegistrationMarkDiameterMillimeters: option.TryGetProperty("RegistrationMarkDiameterMillimeters", out var registrationMarkDiameter) ? registrationMarkDiameter.GetDouble() : 20,
            NestingGapCentimeters: option.TryGetProperty("NestingGapCentimeters", out var nestingGap) ? nestingGap.GetDouble() : 5,
            NestingVerticalGapCentimeters: option.TryGetProperty("NestingVerticalGapCentimeters", out var verticalGap) ? verticalGap.GetDouble() : 5,
            OrderNumber: option.TryGetProperty("OrderNumber", out var orderNumber) ? orderNumber.GetString()! : "",
            LabelOutput: BelteNex.LabelSpecificationStore.FromJson(option.TryGetProperty("LabelSpecification", out var labelSpec) && labelSpec.ValueKind != JsonValueKind.Null ? labelSpec.GetRawText() : null),
            AddBoundaryLine: option.TryGetProperty("AddBoundaryLine", out var boundaryLine) && boundaryLine.GetBoolean(),
            BoundaryLineThicknessMillimeters: option.TryGetProperty("BoundaryLineThicknessMillimeters", out var boundaryThickness) ? boundaryThickness.GetDouble() : 0.2,
            FaixaAdditionalWoodMarks: option.TryGetProperty("FaixaAdditionalWoodMarks", out var woodMarks) && woodMarks.GetBoolean(),
            FaixaAdditionalWoodCount: option.TryGetProperty("FaixaAdditionalWoodCount", out var woodCount) ? (int)woodCount.GetDouble() : 0,
            FaixaWoodMarkMode: option.TryGetProperty("FaixaWoodMarkMode", out var woodMode) ? (FaixaWoodMarkMode)woodMode.GetInt32() : FaixaWoodMarkMode.Automatic,
            FaixaAdditionalWoodPositionsCentimeters: option.TryGetProperty("FaixaAdditionalWoodPositionsCentimeters", out var woodPositions) ? woodPositions.GetString() : null,
            LonaCornerReinforcementMarks: option.TryGetProperty("LonaCornerReinforcementMarks", out var cornerMarks) && cornerMarks.GetBoolean(),
            LonaCornerReinforcementSpacingCentimeters: option.TryGetProperty("LonaCornerReinforcementSpacingCentimeters", out var cornerSpacing) ? cornerSpacing.GetDouble() : 5,
            XBannerGrommetMarks: !option.TryGetProperty("XBannerGrommetMarks", out var xBannerMarks) || xBannerMarks.GetBoolean(),
            XBannerGrommetEdgeCentimeters: option.TryGetProperty("XBannerGrommetEdgeCentimeters", out var xBannerEdge) ? xBannerEdge.GetDouble() : 2,
            XBannerReinforcement: option.TryGetProperty("XBannerReinforcement", out var xBannerReinforcement) ? (XBannerReinforcementMode)xBannerReinforcement.GetInt32() : XBannerReinforcementMode.None,
            XBannerReinforcementCentimeters: option.TryGetProperty("XBannerReinforcementCentimeters", out var xBannerReinforcementSize) ? xBannerReinforcementSize.GetDouble() : 0,
            LonaPanelDirection: option.TryGetProperty("LonaPanelDirection", out var panelDirection) ? (PanelDirection)panelDirection.GetInt32() : PanelDirection.Vertical,
            SeamGuide: option.TryGetProperty("SeamGuide", out var seamGuide) ? (SeamGuideMode)seamGuide.GetInt32() : SeamGuideMode.None,
            SeamGuideColor: option.TryGetProperty("SeamGuideColor", out var seamGuideColor) ? seamGuideColor.GetString()! : "0,92,170",
            SeamGuideMarkLengthCentimeters: option.TryGetProperty("SeamGuideMarkLengthCentimeters", out var seamGuideMark) ? seamGuideMark.GetDouble() : 1,
            SeamGuideDashSpacingCentimeters: option.TryGetProperty("SeamGuideDashSpacingCentimeters", out var seamGuideSpacing) ? seamGuideSpacing.GetDouble() : 20,
            IsReseller: false, AddArtworkLine: false, FinalWidthCentimeters: null, FinalHeightCentimeters: null);

    /// <summary>
    /// Throws InvalidOperationException with a user-facing message at the first failed rule. The
    /// rules run top to bottom, so earlier messages take precedence.
    /// </summary>
    private static void Validate(JobOptions options, string action)
    {
        // Any fabric option, or a material name containing "tecido" in any case, is refused. The
        // null-conditional keeps a null name from throwing here, leaving it to the blank-material
        // check below.
        if ((options.FabricUseAi || options.FabricShrinkCompensation || options.MaterialName?.Contains("tecido", StringComparison.OrdinalIgnoreCase) == true))
            throw new InvalidOperationException("Tecido não faz parte desta ferramenta.");
        // Cut-table products are refused for every action in this worker.
        if (options.Product == ProductType.MesaCorte) throw new InvalidOperationException("Mesa de corte não faz parte desta versão de comunicação.");
        // Called only for its exception: a product with no feature key fails here.
        _ = OperationAccess.Feature(options);
        // The order number is required, must have at most 80 characters, and may not contain
        // control characters such as tabs or newlines.
        if (string.IsNullOrWhiteSpace(options.OrderNumber) || options.OrderNumber.Length > 80 || options.OrderNumber.Any(char.IsControl))
            throw new InvalidOperationException("Informe um pedido válido de até 80 caracteres.");
        if (options.Quantity < 1 || options.Quantity > 10000) throw new InvalidOperationException("Quantidade inválida.");
        // NaN fails every comparison, so it is tested explicitly. Bleed must be finite and within
        // 0 to 100 cm inclusive, so 0 and 100 pass.
        if (double.IsNaN(options.BleedCentimeters) || double.IsInfinity(options.BleedCentimeters) || options.BleedCentimeters < 0 || options.BleedCentimeters > 100) throw new InvalidOperationException("Área de acabamento: 0 a 100 cm.");
        // Both bounds are inclusive, so 36 and 1200 DPI pass while 35 and 1201 fail.
        if (options.Dpi is < 36 or > 1200) throw new InvalidOperationException("Resolução: 36 a 1200 DPI.");
        if (options.FabricExtraCentimeters < 0 || options.FabricSideExtraCentimeters < 0 || options.FabricExtraCentimeters > 100 || options.FabricSideExtraCentimeters > 100) throw new InvalidOperationException("Compensação: 0 a 100 cm.");
        // Absent directional bleeds count as 0. The registration mark diameter is in millimetres
        // but shares the same bound.
        double[] distances = [options.GrommetSpacingCentimeters, options.GrommetEdgeOffsetCentimeters, options.HorizontalBleedCentimeters ?? 0, options.VerticalBleedCentimeters ?? 0, options.LonaPanelSizeCentimeters, options.LonaPanelOverlapCentimeters, options.MaterialWidthCentimeters, options.NestingGapCentimeters, options.NestingVerticalGapCentimeters, options.RegistrationMarkDiameterMillimeters];
        // Each distance must be finite and within 0 to 100000. For example, a grommet spacing of
        // -1 or 150000 fails, while 0 passes.
        if (distances.Any(v => double.IsNaN(v) || double.IsInfinity(v) || v < 0 || v > 100000)) throw new InvalidOperationException("Medidas inválidas para o fechamento.");
        // With panelizing on, a 100 cm panel accepts overlaps below 100. An overlap of 100 or
        // more, or a panel size of 0 or less, fails.
        if (options.LonaPanelize && (options.LonaPanelSizeCentimeters <= 0 || options.LonaPanelOverlapCentimeters >= options.LonaPanelSizeCentimeters))
            throw new InvalidOperationException("A sobreposição deve ser menor que o tamanho da parte.");
        if (options.Product == ProductType.MesaCorte && !options.CutTableGeneratePrint && !options.CutTableGenerateDxf)
            throw new InvalidOperationException("Escolha impressão ou DXF para a mesa de corte.");
        // Generating DXF requires a non-blank folder given as a rooted path.
        if (options.Product == ProductType.MesaCorte && options.CutTableGenerateDxf && (string.IsNullOrWhiteSpace(options.CutDxfFolder) || !Path.IsPathRooted(options.CutDxfFolder)))
            throw new InvalidOperationException("Escolha a pasta local dos arquivos DXF.");
        // A blank or null material is rejected here, after the fabric check has let a null name
        // through.
        if (string.IsNullOrWhiteSpace(options.MaterialName)) throw new InvalidOperationException("Escolha a mídia da impressão.");
        // Only the export action needs a rooted output folder. Other actions accept any value.
        if (action == "export" && (string.IsNullOrWhiteSpace(options.ExportFolder) || !Path.IsPathRooted(options.ExportFolder)))
            throw new InvalidOperationException("Escolha uma pasta de saída com caminho completo.");
    }
}
