/*
 * Runs the add-on worker as a separate mono process on JSON request files and checks the response
 * files it writes. It also calls the worker's internal Validate, ReadOptions and OnDemandRunner
 * in-process against the Stand object model. Each test gets its own home folder: the constructor
 * creates it with the requests folder, and Dispose deletes it. RunWorker points XDG_DATA_HOME at
 * home, so the worker's logs, api files and published packages land there. Faixa supplies a
 * complete create request that tests alter by appending JSON members.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using BelteNex;
using BelteNex.Corel;
using Xunit;
using Stand = Corel.Interop.VGCore;

namespace Worker.Tests;

/// <summary>
/// The worker is run as the add-on runs it, on request files, with the store (LocalApplicationData,
/// which Mono takes from XDG_DATA_HOME) in a fresh folder. One class, so tests never share that
/// variable or the working directory concurrently.
/// </summary>
public sealed class WorkerTests : IDisposable
{
    // out/bin/Worker.Tests/ → out/
    static readonly string Out = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));
    /// <summary>
    /// An instance field, and xUnit makes one instance per test, so every test gets a new folder.
    /// </summary>
    readonly string home = Path.Combine(Path.GetTempPath(), "worker-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Request files and packages placed here count as inside the requests folder; finalize
    /// publishes only from here.
    /// </summary>
    string Requests => Path.Combine(home, "BelteNex", "CorelVisual", "requests");

    public WorkerTests() => Directory.CreateDirectory(Requests);
    public void Dispose() => Directory.Delete(home, true);

    JsonElement RunWorker(string name, string request)
    {
        // The response is expected at the request path plus ".response".
        var path = Path.Combine(Requests, name + ".json");
        File.WriteAllText(path, request);
        // Working directory Out is what relative script paths resolve against, as the toggle test
        // expects.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(Out, "bin/Worker/BelteNex.Lab.Worker.exe")}\" \"{path}\"") { UseShellExecute = false, WorkingDirectory = Out, RedirectStandardError = true };
        start.EnvironmentVariables["XDG_DATA_HOME"] = home;
        // MONO_IOMAP=all makes Mono's file lookups ignore case and accept backslashes.
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        // stderr is read to the end before waiting so a full pipe cannot stall the worker; it is
        // shown as the failure text when no response file appears.
        using (var process = Process.Start(start)!) { var error = process.StandardError.ReadToEnd(); Assert.True(process.WaitForExit(60000)); Assert.True(File.Exists(path + ".response"), error); }
        return JsonDocument.Parse(File.ReadAllText(path + ".response")).RootElement;
    }

    /// <summary>
    /// $$$ makes single and double braces literal JSON, with {{{changes}}} as the only hole.
    /// changes lands just before the two closing braces, so it must start with a comma. With
    /// ,"Quantity":0 the options hold Quantity twice, and the logged quantity=0 shows the later one
    /// is read.
    /// </summary>
    static string Faixa(string changes = "") => $$$"""
        {"session":"6f1c2a34-0000-4000-8000-000000000001","action":"create","options":{"Product":0,"OrderNumber":"123","MaterialName":"Lona 440g","Quantity":1,"Dpi":150,"ExportFolder":"/tmp","BleedCentimeters":16.0,
        "FabricUseAi":false,"FabricShrinkCompensation":false,"FabricExtraCentimeters":0.0,"FabricSideExtraCentimeters":0.0,"LonaAddIlhos":false,"LonaPanelize":false,"LonaPanelSizeCentimeters":100.0,"LonaPanelOverlapCentimeters":5.0,
        "DimensionsPosition":"Inferior","DimensionsColor":"Preto","ExportAfterCreation":true,"TileExportAfterCreation":false,"Nesting":false,"RegistrationMarks":false,"DimensionsEnabled":false,"RemnantAddCutLine":false,"RemnantDynamicOrderNumber":false{{{changes}}}}}
        """;

    [Fact]
    public void Create_AnswersTheLicenceRefusalBeforeValidation()
    {
        // Quantity 0 would fail validation; the licence check runs first and its refusal is the answer.
        var response = RunWorker("create", Faixa(""","Quantity":0"""));
        // The licence refusal comes back as an ordinary response with Ok false, not as a crash.
        Assert.False(response.GetProperty("Ok").GetBoolean());
        Assert.Equal("Licença não ativada.", response.GetProperty("Message").GetString());
        Assert.Contains("worker Faixa Lona 440g quantity=0", File.ReadAllText(Path.Combine(home, "BelteNex", "faixa.log")));
        // A malformed file fails before anything else, with the parser's message.
        response = RunWorker("malformed", Faixa().Substring(0, 40));
        Assert.False(response.GetProperty("Ok").GetBoolean());
        Assert.NotEqual("Licença não ativada.", response.GetProperty("Message").GetString());
    }

    [Fact]
    public void OnDemandToggle_FlipsTheRulerWithoutLicenceOrCorel()
    {
        // scriptPath is relative and is stored resolved against the worker's working directory.
        var request = """{"action":"ondemand-toggle","scriptPath":"regua.js"}""";
        Assert.True(RunWorker("toggle", request).GetProperty("Ok").GetBoolean());
        var ruler = Path.Combine(home, "BelteNex", "CorelVisual", "api", "ruler.json");
        Assert.Contains("\"Enabled\":true", File.ReadAllText(ruler));
        Assert.Contains(Path.Combine(Out, "regua.js"), JsonDocument.Parse(File.ReadAllText(ruler)).RootElement.GetProperty("Script").GetString());
        // Each toggle flips Enabled, so the second request turns the ruler off; no licence or
        // editor is needed.
        RunWorker("toggle", request);
        Assert.Contains("\"Enabled\":false", File.ReadAllText(ruler));
    }

    [Fact]
    public void OnDemandFinalize_PublishesThePackageOnlyFromTheRequestsFolder()
    {
        var outside = Path.Combine(home, "pacote.zip");
        File.WriteAllText(outside, "pacote");
        // A package outside Requests is refused even though the file exists.
        var refused = RunWorker("outside", $$"""{"action":"ondemand-finalize","output":{{JsonSerializer.Serialize(outside)}}}""");
        Assert.False(refused.GetProperty("Ok").GetBoolean());
        Assert.Equal("Arquivo de pacote substituído ou movido.", refused.GetProperty("Message").GetString());

        var package = Path.Combine(Requests, "pedido-7.zip");
        File.WriteAllText(package, "pacote");
        // A package inside Requests is moved to api/packages under the same name, and the source
        // is gone afterwards.
        var done = RunWorker("finalize", $$"""{"action":"ondemand-finalize","output":{{JsonSerializer.Serialize(package)}}}""");
        Assert.True(done.GetProperty("Ok").GetBoolean());
        Assert.Equal(Path.Combine(home, "BelteNex", "CorelVisual", "api", "packages", "pedido-7.zip"), done.GetProperty("Output").GetString());
        Assert.False(File.Exists(package));
    }

    /// <summary>
    /// A relative ExportFolder passes create validation but not export.
    /// </summary>
    static JobOptions Options(string folder) => new(ProductType.Faixa, "123", 1, false, 16, true, 72, folder, false, null, null, MaterialName: "Lona 440g");

    [Fact]
    public void Validate_FirstFailingRuleWins()
    {
        // Program has no namespace and Validate is non-public static, hence the lookup through
        // reflection.
        var validate = typeof(LabelSpecificationStore).Assembly.GetType("Program")!.GetMethod("Validate", BindingFlags.NonPublic | BindingFlags.Static)!;
        string? Check(JobOptions o, string action = "create")
        {
            // Invoke wraps Validate's exception in TargetInvocationException; Check returns the
            // inner message, or null when every rule passes.
            try { validate.Invoke(null, [o, action]); return null; }
            catch (TargetInvocationException e) { return e.InnerException!.Message; }
        }
        var ok = Options("relativa");
        Assert.Null(Check(ok));
        // Each case breaks its rule plus a later one (here also product and quantity), so the
        // expected message pins the order the rules run in.
        Assert.Equal("Tecido não faz parte desta ferramenta.", Check(ok with { MaterialName = "Tecido", Product = ProductType.MesaCorte, Quantity = 0 }));
        Assert.Equal("Mesa de corte não faz parte desta versão de comunicação.", Check(ok with { Product = ProductType.MesaCorte, Quantity = 0 }));
        Assert.Equal("Ferramenta não disponível neste painel.", Check(ok with { Product = ProductType.Etiqueta, OrderNumber = "" }));
        Assert.Equal("Informe um pedido válido de até 80 caracteres.", Check(ok with { OrderNumber = "12\n3", Quantity = 0 }));
        // 10001 is one past the accepted quantity, and Dpi 1 would also fail, but quantity is
        // checked first.
        Assert.Equal("Quantidade inválida.", Check(ok with { Quantity = 10001, Dpi = 1 }));
        Assert.Equal("Área de acabamento: 0 a 100 cm.", Check(ok with { BleedCentimeters = double.NaN, Dpi = 1 }));
        Assert.Equal("Resolução: 36 a 1200 DPI.", Check(ok with { Dpi = 1201 }));
        // A negative compensation is caught before the infinite grommet spacing.
        Assert.Equal("Compensação: 0 a 100 cm.", Check(ok with { FabricExtraCentimeters = -1, GrommetSpacingCentimeters = double.PositiveInfinity }));
        // A non-finite grommet spacing fails before the overlap check; an overlap of 100 equals
        // the 100 cm panel size and fails next.
        Assert.Equal("Medidas inválidas para o fechamento.", Check(ok with { GrommetSpacingCentimeters = double.PositiveInfinity, LonaPanelize = true, LonaPanelOverlapCentimeters = 100 }));
        Assert.Equal("A sobreposição deve ser menor que o tamanho da parte.", Check(ok with { LonaPanelize = true, LonaPanelOverlapCentimeters = 100, MaterialName = " " }));
        Assert.Equal("Escolha a mídia da impressão.", Check(ok with { MaterialName = " " }));
        // Only the export action needs a full output folder.
        Assert.Equal("Escolha uma pasta de saída com caminho completo.", Check(ok, "export"));
        Assert.Null(Check(ok with { ExportFolder = Out }, "export"));
    }

    [Fact]
    public void OnDemandRunner_CreateDrawsAndExportsTheFinish_ExportReExports_EachFileJournaledOnce()
    {
        var previous = Environment.CurrentDirectory;
        // CorelInterop finds the stand-in's interop assembly under ProgramFiles, which is "" here.
        Environment.CurrentDirectory = Out;
        try
        {
            var app = new Stand.Application();
            app.CreateDocument().ActiveLayer.CreateRectangle2(1, 1, 20, 8).CreateSelection();
            // Shape count before create, including shapes nested in groups.
            var before = Deep(app.ActivePage.Shapes);
            var corel = new CorelService(app);
            var exports = Directory.CreateDirectory(Path.Combine(home, "exports")).FullName;
            // The options as the worker reads the docker's request: FAIXA with two additional woods.
            var request = JsonDocument.Parse(Faixa(""","FaixaAdditionalWoodMarks":true,"FaixaAdditionalWoodCount":2""")).RootElement.GetProperty("options");
            var read = typeof(LabelSpecificationStore).Assembly.GetType("Program")!.GetMethod("ReadOptions", BindingFlags.NonPublic | BindingFlags.Static)!;
            // ReadOptions parses the same JSON the worker receives; the copy then sends exports to
            // the test folder at 72 DPI to keep files small.
            var options = ((JobOptions)read.Invoke(null, [request])!) with { ExportFolder = exports, Dpi = 72 };
            var journal = new ExportJournal(Path.Combine(home, "history"), "conta");
            // As the worker joins them: each file the runner reports is journaled, then the final one of create.
            Action<string, double, double, JobOptions> record = (f, w, h, o) => journal.Record(f, w, h, o, "local", "impressora");

            var created = OnDemandRunner.Run("create", options, corel, Guid.NewGuid(), record);
            Assert.True(Deep(app.ActivePage.Shapes) > before);
            // Each wood gets a 1 cm mark at the top and the bottom edge of the artwork.
            Assert.Equal(4, Flat(app.ActivePage.Shapes).Count(IsWoodMark));
            Assert.True(File.Exists(created.OutputPath));
            Assert.StartsWith("PED_123_1UN_FAIXA_", Path.GetFileName(created.OutputPath));
            // Document units here are inches (1 cm is 1/2.54), so the 20-unit rectangle is 50.8 cm
            // wide, and the finish must make the output wider.
            Assert.True(created.WidthCentimeters > 20 * 2.54);
            Assert.Equal(0, journal.Pending());
            // The create output is journaled by hand, as the worker does for the final file of
            // create.
            journal.Record(created.OutputPath!, created.WidthCentimeters, created.HeightCentimeters, options, "local", "impressora");

            var exported = OnDemandRunner.Run("export", options, corel, Guid.NewGuid(), record);
            Assert.StartsWith("Exportação concluída: PED_123_1UN_FAIXA_", exported.Message);
            // The exports folder holds create's file and export's new one.
            Assert.Equal(2, Directory.GetFiles(exports).Length);
            Assert.Equal(2, journal.Pending());
            // Custom positions typed with a decimal comma, separated by ";" as the docker asks.
            var custom = new Stand.Application();
            custom.CreateDocument().ActiveLayer.CreateRectangle2(1, 1, 20, 8).CreateSelection();
            // "10,5; 30,5" parses as 10.5 and 30.5 cm.
            OnDemandRunner.Run("create", options with { FaixaWoodMarkMode = FaixaWoodMarkMode.Custom, FaixaAdditionalWoodPositionsCentimeters = "10,5; 30,5" }, new CorelService(custom), Guid.NewGuid(), record);
            // Each position gets a top and a bottom mark, giving four values. LeftX minus the
            // rectangle's left edge of 1, times 2.54, is the distance in cm from the artwork's
            // left edge, e.g. (1 + 10.5/2.54 − 1) × 2.54 = 10.5.
            Assert.Equal([10.5, 10.5, 30.5, 30.5], Flat(custom.ActivePage.Shapes).Where(IsWoodMark).Select(shape => Math.Round((shape.LeftX - 1) * 2.54, 2)).OrderBy(x => x));
            // An action other than create or export throws instead of returning a result.
            Assert.Throws<InvalidOperationException>(() => OnDemandRunner.Run("apagar", options, corel, Guid.NewGuid(), record));
        }
        finally { Environment.CurrentDirectory = previous; }
    }

    // The finish may group the artwork with what it draws, so shapes are counted inside groups too.
    static int Deep(Stand.Shapes shapes) => Flat(shapes).Count();
    /// <summary>
    /// Pre-order walk: each shape comes before the shapes of its group, recursively to any depth.
    /// </summary>
    static IEnumerable<Stand.Shape> Flat(Stand.Shapes shapes) => shapes.Cast<Stand.Shape>().SelectMany(shape => Flat(shape.Shapes).Prepend(shape));
    // A wood mark is a vertical line 1 cm long.
    static bool IsWoodMark(Stand.Shape shape) => shape.SizeWidth == 0 && Math.Abs(shape.SizeHeight - 1 / 2.54) < 1e-6;
}
