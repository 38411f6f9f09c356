/*
 * Checks the finishing path from MainForm settings to CorelService. Run opens a document whose
 * name carries the order and size and draws a selected 60x40 cm rectangle. It then sets the form's
 * private controls inside TestUi.Run, builds JobOptions through CreateOptions and passes them to
 * the CorelService call each test picks. Results are read from the exported file name, which
 * encodes order, quantity, product, size and DPI, and from the group left first on the page.
 * ClickRun instead fires the form's own handlers and collects the dialog titles that appear;
 * _folder is unique per instance and removed by Dispose.
 */
using System.Reflection;
using BelteNex.Corel;
using BelteNex.UI;
using Xunit;
using Cdr = global::Corel.Interop.VGCore;

namespace BelteNex.Tests;

// "Executar fechamento" behind the licence gate: MainForm set up per finish → CreateOptions →
// CorelService.Execute on a stand-in document with a 60x40 cm artwork (sizes in cm).
public sealed class FinishingTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>, IDisposable
{
    /// <summary>
    /// Sets the working directory once, before any form is built.
    /// </summary>
    static FinishingTests() => Environment.CurrentDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));

    readonly string _folder = Path.Combine(Path.GetTempPath(), "beltenex-finish-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Deletes the folder recursively with everything the exports wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Theory]
    [InlineData("Faixa com acabamento", 0, "FAIXA", 64, 40)]
    [InlineData("Banner com bolsa", 1, "BANNER", 60, 44)]
    [InlineData("Lona com reforço e ilhós", 2, "LONA_COM_ILHOS", 68, 48)]
    [InlineData("Sobra personalizada", 0, "CAVALETE", 70, 50)]
    [InlineData("Arte sem acabamento", 1, "ADESIVO_SEM_ACABAMENTO", 60, 40)]
    public void Finish_draws_its_frame_and_exports_the_named_file(string finish, int format, string name, double width, double height)
    {
        // The logo file is used only by the banner row, through its equipment settings.
        var logo = Path.Combine(_folder, "logo.png");
        var (doc, result) = Run("arte_pedido-123_60x40.cdr", finish, main =>
        {
            TestUi.Field<ComboBox>(main, "_outputFormat").SelectedIndex = format;
            new Bitmap(80, 10).Save(logo);
            // Banners get equipment settings carrying the logo in the second position; other
            // finishes keep the empty settings Run sets.
            if (finish[0] == 'B') Set(main, "_equipmentSettings", new EquipmentSettings(null, logo, null, null, null, []));
        }, (corel, options) => corel.Execute(options));

        // Worked: the faixa row gives PED_123_1UN_FAIXA_64x40_100DPI.jpg, with order 123, quantity
        // 1, the 60x40 art grown to 64x40 and the format index choosing jpg, pdf or tif.
        Assert.Equal(Path.Combine(_folder, $"PED_123_1UN_{name}_{width}x{height}_100DPI.{new[] { "jpg", "pdf", "tif" }[format]}"), result.ExportedFile);
        Assert.True(File.Exists(result.ExportedFile));
        // The first page shape is the finished output, and its children are the frame parts.
        var output = (Cdr.Shape)doc.ActivePage.Shapes.Item(1);
        Assert.Equal((width, height), P(output.SizeWidth, output.SizeHeight));
        var parts = output.Shapes.Cast<Cdr.Shape>().ToList();
        // A finish without frame leaves an output with no children, at the art's own 60x40 size.
        if (finish.StartsWith("Arte")) { Assert.Empty(parts); return; }
        // Reading text from a non-text shape throws InvalidOperationException, which maps to an
        // empty string; Distinct collapses repeated order labels to one.
        var texts = parts.Select(shape => { try { return shape.Text.Story.ToString()!; } catch (InvalidOperationException) { return ""; } }).Where(text => text.Contains("PEDIDO")).Distinct();
        // A customer logo takes the company's place in the text.
        Assert.Equal([(finish.StartsWith("Banner") ? "" : "GRAFICA TESTE - ") + "PEDIDO: 123 - " + DateTime.Today.ToString("dd/MM/yyyy")], texts);
        // Zero-area shapes are the guide lines, keyed by their rounded left-bottom corner.
        var lines = parts.Where(shape => shape.SizeWidth * shape.SizeHeight == 0).Select(shape => P(shape.LeftX, shape.BottomY)).OrderBy(point => point);
        // Shapes 0.5 cm wide are the grommet marks, keyed by their centres.
        var marks = parts.Where(shape => Math.Abs(shape.SizeWidth - 0.5) < 1e-6).Select(shape => P(shape.CenterX, shape.CenterY)).OrderBy(point => point);
        // Faixa lines stand 1 cm outside the 60 cm art on the left and right; banner lines stand 1
        // cm below and above the 40 cm height.
        if (finish[0] == 'F') Assert.Equal([(-1, 0), (61, 0)], lines);
        if (finish[0] == 'B') { Assert.Equal([(0, -1), (0, 41)], lines); Assert.Contains(parts, shape => shape.Bitmap.File == logo); }
        // Grommets at most 30 cm apart: 56 cm between the edge offsets gives 2 gaps of 28, 36 cm 2 gaps of 18.
        if (finish[0] == 'L') Assert.Equal([(2, 2), (2, 20), (2, 38), (30, 2), (30, 38), (58, 2), (58, 20), (58, 38)], marks);
    }

    [Fact]
    public void Seam_finish_exports_each_prepared_part()
    {
        var (_, result) = Run("lona_pedido-123_60x40.cdr", "Emendas e sobreposição", main =>
        {
            // The second direction entry with 25 cm parts; each part is exported under the lona
            // product name.
            TestUi.Field<ComboBox>(main, "_lonaPanelDirection").SelectedIndex = 1;
            TestUi.Field<NumericUpDown>(main, "_lonaPanelSize").Value = 25;
        }, (corel, options) => { corel.PrepareLonaPanels(options); return corel.Execute(options); });

        // The parts come back as newline-separated paths, named with the part index, total count
        // and size.
        Assert.Equal(new[] { "01_DE_03_25x40", "02_DE_03_25x40", "03_DE_03_20x40" }.Select(part => Path.Combine(_folder, $"PED_123_1UN_LONA_COM_ILHOS_LONA_PARTE_{part}_100DPI.jpg")),
            result.ExportedFile!.Split('\n').Select(path => path.Trim()));
    }

    // The run button fills an empty order from the document name, then stops at the licence. The
    // name's size resizes the faixa; the lona takes the structure less tube faces and gap.
    [Fact]
    public void Order_and_final_size_come_from_the_document_name_and_the_lona_from_its_structure()
    {
        var (_, result) = Run("faixa_pedido-77_300x90.cdr", "Faixa com acabamento", main =>
        {
            TestUi.Field<CheckBox>(main, "_resize").Checked = true;
            TestUi.Field<TextBox>(main, "_order").Text = "";
            Assert.Equal("Licença não liberada | Licença", ClickRun(main, "RunClick"));
            // The empty order was filled with 77 from "pedido-77" in the document name before the
            // licence stopped the run.
            Assert.Equal("77", TestUi.Field<TextBox>(main, "_order").Text);
        }, (corel, options) => corel.Execute(options));
        // Resize takes 300x90 from the name, and the faixa adds 4 cm of width as in the theory
        // above, giving 304x90.
        Assert.EndsWith("PED_77_1UN_FAIXA_304x90_100DPI.jpg", result.ExportedFile);

        (_, result) = Run("lona_pedido-123_60x40.cdr", "Lona com reforço e ilhós", main =>
        {
            TestUi.Field<CheckBox>(main, "_calculateStructure").Checked = true;
            TestUi.Field<NumericUpDown>(main, "_structureWidth").Value = 70;
            TestUi.Field<NumericUpDown>(main, "_structureHeight").Value = 50;
            TestUi.Field<ComboBox>(main, "_tube").SelectedIndex = 7;
            // Replace(',', '.') keeps the check independent of the culture's decimal separator.
            // Worked: print = ready size + 8 cm on each axis, 55.84 + 8 = 63.84.
            Assert.Equal("Lona pronta: 55.84 × 35.84 cm — impressão: 63.84 × 43.84 cm", TestUi.Field<Label>(main, "_lonaResult").Text.Replace(',', '.'));
        }, (corel, options) => corel.Execute(options));
        // The file name carries the print size rounded to whole cm: 63.84 x 43.84 becomes 64x44.
        Assert.EndsWith("PED_123_1UN_LONA_COM_ILHOS_64x44_100DPI.jpg", result.ExportedFile);
    }

    // The footer's "Exportar" stops at the licence; below it the lona gets its finish
    // (ApplyLonaFinish) and the custom bleed its visual finish, drawn in the document for a check.
    [Theory]
    [InlineData("Lona com reforço e ilhós", 68, 48)]
    [InlineData("Sobra personalizada", 70, 50)]
    public void Export_button_draws_the_lona_and_custom_bleed_finish_in_the_document(string finish, double width, double height)
    {
        // Both finishes return a message string, which is wrapped in an ExecutionResult so it fits
        // Run's signature; it travels in the ExportedFile slot.
        var (doc, result) = Run("arte_pedido-123_60x40.cdr", finish, main => Assert.Equal("Licença não liberada | Licença", ClickRun(main, "ExtraActionClick")),
            (corel, options) => new ExecutionResult(true, finish[0] == 'L' ? corel.ApplyLonaFinish(options) : corel.ApplyVisualFinishAsync(options).GetAwaiter().GetResult()));
        Assert.StartsWith("Acabamento aplicado", result.ExportedFile);
        var output = (Cdr.Shape)doc.ActivePage.Shapes.Item(1);
        Assert.Equal((width, height), P(output.SizeWidth, output.SizeHeight));
    }

    // With the fabric option an adhesive gets the compensation alone: it has no finish of its own.
    [Fact]
    public void Fabric_option_on_an_adhesive_applies_only_the_compensation()
    {
        var (_, result) = Run("arte_pedido-123_60x40.cdr", "Arte sem acabamento", _ => { },
            (corel, options) => new ExecutionResult(true, Task.Run(() => corel.ApplyVisualFinishAsync(options with { FabricUseAi = true })).GetAwaiter().GetResult()));
        Assert.StartsWith("Compensação aplicada", result.ExportedFile);
    }

    [Fact]
    public void Rejected_preview_undoes_the_finish_and_an_empty_page_is_refused()
    {
        ProductionPreview? shown = null;
        // The preview callback keeps what it was shown and returns false, rejecting the finish.
        var (doc, result) = Run("banner_pedido-123_60x40.cdr", "Banner com bolsa", _ => { }, (corel, options) => corel.Execute(options, preview => { shown = preview; return false; }));
        Assert.False(result.Approved);
        // The preview reports the banner's print size, 60x44, as in the theory.
        Assert.Equal((60, 44), P(shown!.PrintWidthCm, shown.PrintHeightCm));
        // After the rejection only the original rectangle is left on the page.
        Assert.Equal(1, doc.ActivePage.Shapes.Count);

        var app = new Cdr.Application();
        // Options built without a form, for an app that has no document yet.
        var options = new JobOptions(ProductType.Banner, "123", 1, false, 4, true, 100, _folder, true, null, null);
        Assert.Equal("Abra um documento no CorelDRAW antes de executar o fechamento.", Assert.Throws<CorelUnavailableException>(() => new CorelService(app).Execute(options)).Message);
        app.CreateDocument();
        // With a document but an empty page, the refusal changes to the no-objects message.
        var error = Assert.Throws<CorelUnavailableException>(() => new CorelService(app).Execute(options));
        Assert.Equal("A página ativa não possui objetos para fechar.", error.Message);
    }

    (Cdr.Document Doc, ExecutionResult Result) Run(string name, string finish, Action<MainForm> setup, Func<CorelService, JobOptions, ExecutionResult> run)
    {
        Directory.CreateDirectory(_folder);
        var app = new Cdr.Application();
        // An empty file lets OpenDocument take a real path whose name carries the order and size.
        File.WriteAllText(Path.Combine(_folder, name), "");
        var doc = app.OpenDocument(Path.Combine(_folder, name));
        // Centimetres make the 60x40 rectangle and every size read in these tests match cm.
        doc.Unit = Cdr.cdrUnit.cdrCentimeter;
        doc.ActiveLayer.CreateRectangle2(0, 0, 60, 40).CreateSelection();
        ExecutionResult? result = null;
        TestUi.Run(() =>
        {
            using var client = server.CreateClient();
            using var main = new MainForm(new CorelService(app), client, ["visual.faixa", "visual.banner", "visual.adesivo", "visual.lona_ilhos", "visual.cavalete"], "Grafica Teste");
            // Empty equipment settings mean no customer logo unless a test's setup sets one.
            Set(main, "_equipmentSettings", new EquipmentSettings(null, null, null, null, null, []));
            TestUi.Field<ComboBox>(main, "_product").SelectedItem = finish;
            TestUi.Field<TextBox>(main, "_folder").Text = _folder;
            TestUi.Field<TextBox>(main, "_order").Text = "123";
            TestUi.Field<NumericUpDown>(main, "_bleed").Value = 4;
            TestUi.Field<NumericUpDown>(main, "_dpi").Value = 100;
            TestUi.Field<ComboBox>(main, "_outputFormat").SelectedIndex = 0;
            setup(main);
            var product = (ProductType)typeof(MainForm).GetProperty("SelectedProduct", Private)!.GetValue(main)!;
            var options = (JobOptions)typeof(MainForm).GetMethod("CreateOptions", Private)!.Invoke(main, [product, false])!;
            result = run(new CorelService(app), options);
        });
        // Sets centimetres again so the returned document reads in cm whatever the run left
        // behind.
        doc.Unit = Cdr.cdrUnit.cdrCentimeter;
        return (doc, result!);
    }

    /// <summary>
    /// Fires a private click handler and waits up to 20 s, until the run button is enabled again
    /// and at least one dialog has been seen, then returns "status | dialog titles".
    /// </summary>
    static string ClickRun(MainForm main, string handler)
    {
        var (dialogs, queue) = (new List<string>(), new TestUi.PostQueue());
        // Posts from the async handler go into the queue and only run when the loop drains it.
        SynchronizationContext.SetSynchronizationContext(queue);
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Every 100 ms, each other visible form is logged by title and closed with OK.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != main && form.Visible).ToList()) { dialogs.Add(dialog.Text); dialog.DialogResult = DialogResult.OK; }
        };
        timer.Start();
        // The handler is called by reflection with a null sender, as a click would call it.
        typeof(MainForm).GetMethod(handler, Private)!.Invoke(main, [null, EventArgs.Empty]);
        var run = TestUi.Field<Button>(main, "_run");
        for (var until = DateTime.UtcNow.AddSeconds(20); (!run.Enabled || dialogs.Count == 0) && DateTime.UtcNow < until; Thread.Sleep(20)) { queue.Drain(); Application.DoEvents(); }
        return TestUi.Field<Label>(main, "_status").Text + " | " + string.Join(", ", dialogs);
    }

    /// <summary>
    /// Rounds to 2 decimals so computed coordinates compare as exact tuples.
    /// </summary>
    static (double, double) P(double x, double y) => (Math.Round(x, 2), Math.Round(y, 2));
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Writes any private field by reflection, including non-control fields such as the equipment
    /// settings.
    /// </summary>
    static void Set(MainForm main, string name, object value) => typeof(MainForm).GetField(name, Private)!.SetValue(main, value);

}
