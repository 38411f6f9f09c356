/*
 * Exercises CorelService's image tools (improve, vectorize and icon import) on documents holding a
 * generated PNG, along with the matching tool buttons on MainForm. Png paints equal colour bands
 * into a temp file, and Document imports that file into a new document so it becomes the selection
 * the tools act on. Named then finds each tool's output by its shape name. Options builds
 * JobOptions directly with an empty order, 96 DPI and no folder, and each test adjusts it with a
 * record copy.
 */
using System.Drawing.Imaging;
using System.Reflection;
using BelteNex.Corel;
using BelteNex.UI;
using Xunit;
using Cdr = global::Corel.Interop.VGCore;

namespace BelteNex.Tests;

/// <summary>
/// The image tools on the CorelDRAW stand-in, run from out/, where CorelInterop finds its interop assembly.
/// </summary>
public sealed class ImageToolsTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>
{
    /// <summary>
    /// Sets the working directory once for every test in the class.
    /// </summary>
    static ImageToolsTests() => Environment.CurrentDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));

    /// <summary>
    /// No form is involved here: product, quantity 1, no bleed, 96 DPI and an empty folder.
    /// </summary>
    static JobOptions Options(ProductType product) => new(product, "", 1, false, 0, false, 96, "", false, null, null);

    /// <summary>A PNG (96 dpi) of equal vertical bands, one per colour.</summary>
    static string Png(int width, int height, params Color[] bands)
    {
        var file = Path.Combine(Path.GetTempPath(), $"beltenex-tools-{Guid.NewGuid():N}.png");
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap))
            for (var i = 0; i < bands.Length; i++)
                using (var brush = new SolidBrush(bands[i])) graphics.FillRectangle(brush, i * width / bands.Length, 0, width / bands.Length + 1, height);
        bitmap.Save(file, ImageFormat.Png);
        return file;
    }

    /// <summary>A stand-in document holding the image, imported and selected.</summary>
    static (Cdr.Application App, Cdr.Shape Image) Document(string png)
    {
        var app = new Cdr.Application();
        // Finish completes the import, leaving the imported image as the active selection returned
        // below.
        app.CreateDocument().ActiveLayer.ImportEx(png, Cdr.cdrFilter.cdrPNG, app.CreateStructImportOptions()).Finish();
        return (app, app.ActiveSelectionRange.Item(1));
    }

    static List<Cdr.Shape> Named(Cdr.Application app, string name) => app.ActivePage.Shapes.Cast<Cdr.Shape>().Where(shape => shape.Name == name).ToList();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Improve_places_the_new_image_over_the_original_and_hides_it_only_when_replacing(bool replace)
    {
        var (app, original) = Document(Png(40, 20, Color.Red, Color.Blue));
        var corel = new CorelService(app);
        // Factor 2, with the replace flag taken from the theory row.
        var options = Options(ProductType.Imagem) with { ImageUpscaleFactor = 2, ImageReplaceOriginal = replace };

        Assert.StartsWith("Imagem melhorada.", corel.ImproveSelectedImage(options));
        var improved = Assert.Single(Named(app, "FP_IMAGEM_OTIMIZADA"));
        // Rounds left, bottom, width and height to 6 decimals so the two boxes compare exactly.
        static double[] Box(Cdr.Shape shape) => [.. new[] { shape.LeftX, shape.BottomY, shape.SizeWidth, shape.SizeHeight }.Select(value => Math.Round(value, 6))];
        Assert.Equal(Box(original), Box(improved));
        // The original is hidden only when replacing; otherwise it stays visible under the new
        // image.
        Assert.Equal(!replace, original.Visible);
        // A second run on the same selection is refused with this message.
        Assert.StartsWith("Esta imagem ja foi melhorada", corel.ImproveSelectedImage(options));
    }

    /// <summary>The factor is held to 1..4; 1 without sharpening copies the export as it is.</summary>
    [Theory]
    [InlineData(2, 2)]
    [InlineData(7, 4)]
    [InlineData(1, 1)]
    public void Improved_image_has_the_clamped_factor_times_the_pixels_of_the_export(int factor, int times)
    {
        var (app, _) = Document(Png(40, 20, Color.Red, Color.Blue));
        // Factor 7 is held to 4, so the 40x20 export becomes 160x80; with sharpening off a factor
        // of 1 returns it unchanged.
        using var preview = new CorelService(app).CreateImageOptimizationPreview(Options(ProductType.Imagem) with { ImageUpscaleFactor = factor, ImageSharpen = false });
        using Image before = Image.FromFile(preview.BeforeFile), after = Image.FromFile(preview.AfterFile);
        Assert.Equal((40, 20), (before.Width, before.Height));
        Assert.Equal((40 * times, 20 * times), (after.Width, after.Height));
    }

    [Fact]
    public void Vectorize_with_8_colours_traces_the_colour_areas_below_the_original()
    {
        // Three 20 px bands of red, lime and blue on a 60x20 image.
        var (app, original) = Document(Png(60, 20, Color.Red, Color.Lime, Color.Blue));
        var message = new CorelService(app).VectorizeSelectedImage(Options(ProductType.Vetorizar) with { VectorizeColors = 8, VectorizePlaceBelow = true });

        Assert.Equal("Imagem vetorizada. O vetor foi criado no CorelDRAW para conferencia.", message);
        var traced = Named(app, "FP_IMAGEM_VETORIZADA");
        // The three bands are the largest areas; blended band edges may add slivers.
        Assert.All(traced.OrderByDescending(shape => shape.SizeWidth * shape.SizeHeight).Take(3), band => Assert.Equal(original.SizeWidth / 3, band.SizeWidth, 0.02));
        // Every traced shape's top sits under the original's bottom, since the trace was placed
        // below.
        Assert.True(traced.Max(shape => shape.TopY) < original.BottomY);
        // The temporary bitmap the trace ran on is gone; the original stays.
        Assert.Equal(traced.Count + 1, app.ActivePage.Shapes.Count);
        Assert.True(original.Visible);
    }

    [Fact]
    public void Icon_goes_to_the_page_centre_at_most_three_quarters_of_an_inch_and_other_files_are_refused()
    {
        var app = new Cdr.Application();
        app.CreateDocument();
        var corel = new CorelService(app);

        // A 300x150 px PNG is scaled to 0.75 in wide, keeping its 2:1 ratio at 0.375 in high, and
        // centred on the page.
        Assert.Equal("Ícone inserido no CorelDRAW.", corel.ImportIconFromFile(Png(300, 150, Color.Gold)));
        var icon = Assert.Single(Named(app, "FP_ICONE_BIBLIOTECA"));
        Assert.Equal([0.75, 0.375, app.ActivePage.SizeWidth / 2, app.ActivePage.SizeHeight / 2], new[] { icon.SizeWidth, icon.SizeHeight, icon.CenterX, icon.CenterY }, (a, b) => Math.Abs(a - b) < 1e-6);

        // An SVG goes through the other import: 48 x 24 px in its viewBox is 0.5 x 0.25 in.
        var svg = Path.ChangeExtension(Path.GetTempFileName(), ".svg");
        // The SVG has only a viewBox and no width or height, so its size comes from the viewBox.
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 48 24\"/>");
        Assert.Equal("Ícone inserido no CorelDRAW.", corel.ImportIconFromFile(svg));
        Assert.Equal((0.5, 0.25), (Math.Round(app.ActivePage.Shapes.Item(1).SizeWidth, 6), Math.Round(app.ActivePage.Shapes.Item(1).SizeHeight, 6)));

        var text = Path.ChangeExtension(Path.GetTempFileName(), ".txt");
        File.WriteAllText(text, "icone");
        // Extensions other than SVG and PNG are refused with this message.
        Assert.Equal("Use ícones em SVG ou PNG.", Assert.Throws<InvalidOperationException>(() => corel.ImportIconFromFile(text)).Message);
    }

    [Fact]
    public void Image_tools_on_an_empty_page_report_that_there_is_nothing_to_work_on()
    {
        var app = new Cdr.Application();
        app.CreateDocument();
        var corel = new CorelService(app);
        // Both tools throw the same no-objects message on an empty page.
        foreach (var tool in new Func<string>[] { () => corel.ImproveSelectedImage(Options(ProductType.Imagem)), () => corel.VectorizeSelectedImage(Options(ProductType.Vetorizar)) })
            Assert.Equal("A página ativa não possui objetos para fechar.", Assert.Throws<CorelUnavailableException>(tool).Message);
    }

    /// <summary>
    /// A tool button first shows its own options group; clicked again it runs, and the licence
    /// stand-in's refusal stops it before the document is touched.
    /// </summary>
    [Fact]
    public void Tool_buttons_show_their_options_then_stop_at_the_licence_refusal()
    {
        using var client = server.CreateClient();
        var dialogs = new List<string>();
        var (app, _) = Document(Png(40, 20, Color.Red));
        // Builds and shows the form, then clicks the tool buttons in order, logging which option
        // groups are visible and, after the last click, the status text.
        void Click()
        {
            using var main = new MainForm(new CorelService(app), client, ["visual.faixa"], "EMPRESA");
            main.Show();
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // Only forms owned by this thread and visible are logged and closed; the licence
                // dialog's title lands in the list between the group states and the status.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != main && form.Visible && !form.InvokeRequired).ToList()) { dialogs.Add(dialog.Text); dialog.Close(); }
            };
            timer.Start();
            // The first click on the improve tool only shows its options group.
            TestUi.Field<Button>(main, "_toolImproveImage").PerformClick();
            dialogs.Add($"{TestUi.Field<GroupBox>(main, "_imageOptions").Visible}/{TestUi.Field<GroupBox>(main, "_vectorizeOptions").Visible}");
            // The first vectorize click swaps the visible group; the second one runs and meets the
            // licence refusal.
            TestUi.Field<Button>(main, "_toolVectorizeImage").PerformClick();
            dialogs.Add($"{TestUi.Field<GroupBox>(main, "_imageOptions").Visible}/{TestUi.Field<GroupBox>(main, "_vectorizeOptions").Visible}");
            TestUi.Field<Button>(main, "_toolVectorizeImage").PerformClick();
            dialogs.Add(TestUi.Field<Label>(main, "_status").Text);
        }
        TestUi.Run(Click);
        Assert.Equal(["True/False", "False/True", "Licença", "Licença não liberada"], dialogs);
        // The refusal comes before the tool runs, so the page still holds only the imported image.
        Assert.Equal(1, app.ActivePage.Shapes.Count);
    }
}
