/*
 * Runs the cut-table, seam, adhesive and contour tools of CorelService against documents built
 * from cm-sized rectangles, with their options taken from a real MainForm. Each test builds a
 * Cdr.Application with Doc, and OnForm then opens a MainForm on the chosen finish inside
 * TestUi.Run. The test body sets private controls by field name and turns them into JobOptions
 * through the private CreateOptions. It then calls CorelService directly and checks the page's
 * shapes and the files written under a per-instance temp folder. Doc works in inches, so every cm
 * size is divided by 2.54 on the way in and multiplied by 2.54 on the way out.
 */
using System.Drawing.Imaging;
using System.Reflection;
using BelteNex.Corel;
using BelteNex.UI;
using Xunit;
using Cdr = global::Corel.Interop.VGCore;

namespace BelteNex.Tests;

/// <summary>
/// MainForm's PREPARAR / Exportar paths on the CorelDRAW stand-in, from CreateOptions down to
/// CorelService (the licence check above them refuses with the stand-in). Sizes are in cm.
/// </summary>
public sealed class CutTableTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>
{
    /// <summary>
    /// Binding flags for reflecting on MainForm's private instance members CreateOptions and
    /// SelectedProduct.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// A new folder name for each test instance, so runs never see each other's output; only the
    /// import test creates it here, and the export calls write into it and its dxf subfolder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "beltenex-cut-" + Guid.NewGuid().ToString("N"));

    // Stored production preferences go to a temp XDG_DATA_HOME (Mono's LocalAppData), so each form
    // starts from its defaults.
    static CutTableTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "beltenex-cut-" + Guid.NewGuid().ToString("N")));
        // Moves the working directory two folders above the test binaries; doing it in the static
        // constructor makes it hold before the first form is built.
        Environment.CurrentDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
    }

    [Fact]
    public void Cut_table_nests_the_artworks_on_160cm_with_marks_and_both_cut_lines_then_writes_print_and_dxf()
    {
        // Four arts of 50x30, 40x40, 170x20 and 60x25 cm, spaced 1 inch apart on one row; the 170
        // cm one is wider than the 160 cm material.
        var app = Doc((50, 30), (40, 40), (170, 20), (60, 25));
        OnForm(app, "Mesa de corte", (form, corel) =>
        {
            Set(form, "_folder", _dir); Set(form, "_cutDxfFolder", Path.Combine(_dir, "dxf"));
            TestUi.Field<CheckBox>(form, "_cutHalfCut").Checked = true;
            // With half-cut on, the 4 arts give 8 cut lines: one black and one red per art,
            // counted below.
            Assert.StartsWith("Mesa preparada com 4 arte(s), 4 marca(s) de registro e 8", corel.PrepareCutTable(Options(form)));
            var shapes = app.ActivePage.Shapes.Cast<Cdr.Shape>().ToList();
            // Marks and cut lines carry FP_ names, so the unnamed shapes are exactly the placed
            // arts.
            var arts = shapes.Where(s => s.Name == "").ToList();
            // Each art is turned where more fit across (the 170 cm one only fits turned); all lie
            // inside the 2 cm side margins.
            Assert.Contains(arts, s => Math.Abs(s.SizeHeight * 2.54 - 170) < 0.01);
            var left = arts.Min(s => s.LeftX);
            // Every right edge lies within 156 cm (160 cm less 2 cm on each side) of the leftmost
            // art's left edge, with 1e-6 in of tolerance.
            Assert.All(arts, s => Assert.InRange(s.RightX, left, left + 156 / 2.54 + 1e-6));
            Assert.Equal(4, shapes.Count(s => s.Name == "FP_MESA_CORTE_REGISTRO"));
            var lines = shapes.Where(s => s.Name == "FP_MESA_CORTE_LINHA").Select(s => s.Outline.Color.ToString()).ToList();
            Assert.Equal(4, lines.Count(c => c == "CMYK(0,0,0,100)"));
            Assert.Equal(4, lines.Count(c => c == "CMYK(0,100,100,0)"));

            // An empty print folder is refused with this message before anything is exported.
            Set(form, "_folder", "");
            Assert.Equal("Selecione a pasta da impressão.", Assert.Throws<InvalidOperationException>(() => corel.Execute(Options(form))).Message);
            Set(form, "_folder", _dir);
            // ExportedFile holds two newline-separated paths: the print JPG first, then the DXF in
            // _cutDxfFolder.
            var files = corel.Execute(Options(form)).ExportedFile!.Split('\n').Select(f => f.Trim()).ToArray();
            // The print name carries its pixel size and the fixed 150 DPI.
            Assert.Matches(@"MESA_CORTE_PRINT_\d+x\d+_150DPI\.jpg$", files[0]);
            Assert.StartsWith(_dir, files[0]);
            Assert.Equal(Path.Combine(_dir, "dxf", "MESA_CORTE_CUT.dxf"), files[1]);
            using (var print = new Bitmap(files[0])) Assert.True(print.Width > 100);
            var dxf = File.ReadAllLines(files[1]).Select(line => line.Trim()).ToList();
            // After trimming, layer names are whole lines, so each layer can be counted by plain
            // string equality; each appears 16 times.
            Assert.Equal((16, 16), (dxf.Count(line => line == "KISS_CUT"), dxf.Count(line => line == "THROUGH_CUT")));
            // Marks go in only with "Incluir marcas de registro no DXF"; coordinates are in mm
            // ($INSUNITS 4): one row of 20 + 25 + 30 + 40 cm and three 1 cm gaps, plus 1 mm of cut
            // line 1 on each side.
            Assert.DoesNotContain("CIRCLE", dxf);
            // Reads the DXF as code/value line pairs at even positions; group code 10 is an X
            // coordinate, parsed with the invariant culture. Worked: turned widths 30 + 40 + 20 +
            // 25 = 115 cm plus three 1 cm gaps = 118 cm = 1180 mm, plus 1 mm on each side = 1182.
            var xs = Enumerable.Range(0, dxf.Count / 2).Where(i => dxf[2 * i] == "10").Select(i => double.Parse(dxf[2 * i + 1], System.Globalization.CultureInfo.InvariantCulture)).ToList();
            Assert.Equal(1182, Math.Round(xs.Max() - xs.Min()));
            TestUi.Field<CheckBox>(form, "_cutIncludeMarksInDxf").Checked = true;
            // Exports again with marks enabled and reads only the DXF path, the second line.
            dxf = File.ReadAllLines(corel.Execute(Options(form)).ExportedFile!.Split('\n')[1].Trim()).Select(line => line.Trim()).ToList();
            // A mark is a CIRCLE entity followed by group code 8 (its layer) and the layer name
            // REGISTRO, one per mark.
            Assert.Equal(4, Enumerable.Range(0, dxf.Count - 2).Count(i => dxf[i] == "CIRCLE" && dxf[i + 1] == "8" && dxf[i + 2] == "REGISTRO"));
        });
    }

    [Fact]
    public void Cut_table_starts_a_page_when_the_height_is_full_and_refuses_art_wider_than_the_material()
    {
        // Three 150x80 cm arts with rotation off go one per row; two rows use 160 of the 200 cm,
        // so the third starts a second page, and 2 pages × 4 marks = 8.
        var app = Doc((150, 80), (150, 80), (150, 80));
        OnForm(app, "Mesa de corte", (form, corel) =>
        {
            TestUi.Field<NumericUpDown>(form, "_cutMaterialMaxHeight").Value = 200;
            TestUi.Field<CheckBox>(form, "_cutAllowRotation").Checked = false;
            Assert.Contains("8 marca(s)", corel.PrepareCutTable(Options(form)));
        });
        // The tall art still fits beside the short one in the second row, but not in the height left
        // (the selection lists the arts front to back).
        OnForm(Doc((40, 150), (40, 20), (150, 80)), "Mesa de corte", (form, corel) =>
        {
            TestUi.Field<NumericUpDown>(form, "_cutMaterialMaxHeight").Value = 200;
            TestUi.Field<CheckBox>(form, "_cutAllowRotation").Checked = false;
            // Optimisation off keeps the arts in selection order rather than re-sorting them.
            TestUi.Field<CheckBox>(form, "_cutOptimizeAll").Checked = false;
            Assert.Contains("8 marca(s)", corel.PrepareCutTable(Options(form)));
        });
        OnForm(Doc((170, 100)), "Mesa de corte", (form, corel) =>
        {
            TestUi.Field<CheckBox>(form, "_cutAllowRotation").Checked = false;
            // With rotation off, 170 cm cannot be turned to fit, so preparation throws before
            // drawing.
            Assert.Equal("Uma das artes tem 170 cm de largura e não cabe no material de 160 cm.", Assert.Throws<InvalidOperationException>(() => corel.PrepareCutTable(Options(form))).Message);
        });
    }

    [Fact]
    public void Files_imported_into_the_cut_table_are_placed_side_by_side()
    {
        // Png writes into _dir, so the folder must exist first.
        Directory.CreateDirectory(_dir);
        var files = new[] { Png("a.png", 100, 50), Png("b.png", 60, 60) };
        var app = Doc();
        OnForm(app, "Mesa de corte", (form, corel) =>
        {
            Assert.StartsWith("2 arquivo(s)/objeto(s) importado(s).", corel.ImportFilesForCutTable(files, Options(form)));
            var shapes = app.ActiveSelectionRange.Cast<Cdr.Shape>().ToList();
            // The second imported file starts 1 cm (1/2.54 in) right of the first, checked to 6
            // decimals.
            Assert.Equal(shapes[0].RightX + 1 / 2.54, shapes[1].LeftX, 6);
        });
    }

    [Fact]
    public void Lona_is_cut_in_parts_of_100cm_with_5cm_overlap_and_a_seam_guide_below_the_art()
    {
        var app = Doc((100, 250));
        OnForm(app, "Emendas e sobreposição", (form, corel) =>
        {
            // Picks the fourth entry of the seam-guide list.
            TestUi.Field<ComboBox>(form, "_lonaSeamGuide").SelectedIndex = 3;
            Assert.StartsWith("Emendas preparadas", corel.PrepareLonaPanels(Options(form)));
            var parts = app.ActiveSelectionRange.Cast<Cdr.Shape>().ToList();
            // 250 cm in ceil(250 / 100) = 3 stacked parts of 83.33 cm, the first two with 5 cm more.
            Assert.Equal([88.33, 88.33, 83.33], parts.Select(p => Math.Round(p.SizeHeight * 2.54, 2)));
            // All parts lie below y = 0, the art's bottom edge, so they sit under the artwork.
            Assert.All(parts, p => Assert.True(p.TopY < 0));
            // Three stacked parts have two seams, hence two guides counted across the parts'
            // children.
            Assert.Equal(2, parts.Sum(p => p.Shapes.Cast<Cdr.Shape>().Count(s => s.Name == "FP_GUIA_DE_EMENDA")));
        });
    }

    [Fact]
    public void Adhesive_is_cut_in_vertical_parts()
    {
        var app = Doc((250, 100));
        OnForm(app, "Arte sem acabamento", (form, corel) =>
        {
            // Worked: 250 cm / 3 = 83.33 cm per part; the first two add the 1 cm overlap to give
            // 84.33.
            Assert.StartsWith("Adesivo separado", corel.PrepareAdhesivePanels(Options(form)));
            // 100 cm parts with 1 cm overlap on all but the last.
            Assert.Equal([84.33, 84.33, 83.33], app.ActiveSelectionRange.Cast<Cdr.Shape>().Select(p => Math.Round(p.SizeWidth * 2.54, 2)));
        });
    }

    [Fact]
    public void Contour_cut_is_applied_around_the_silhouette_and_exported()
    {
        var app = new Cdr.Application();
        // CreateEllipse2 takes a centre and two radii, so radius 3 gives the 6 in wide silhouette
        // used below.
        app.CreateDocument().ActiveLayer.CreateEllipse2(5, 5, 3, 2).Fill.UniformColor.CMYKAssign(100, 0, 0, 0);
        OnForm(app, "Arte sem acabamento", (form, corel) =>
        {
            Set(form, "_folder", _dir);
            // The second label output makes the export write both an art file and a knife file.
            TestUi.Field<ComboBox>(form, "_labelOutput").SelectedIndex = 1;
            TestUi.Field<NumericUpDown>(form, "_contourOffset").Value = 5;
            var options = Options(form, ProductType.Etiqueta);
            corel.ApplyCutContour(options);
            var knife = Assert.Single(app.ActivePage.Shapes.Cast<Cdr.Shape>(), s => s.Name == "FACA_CORTE");
            // The 6 in wide silhouette grows by the 5 mm offset on each side.
            Assert.Equal(6 + 10 / 25.4, knife.SizeWidth, 1);
            Assert.Equal(["ETIQUETA_ARTE_150DPI.jpg", "ETIQUETA_FACA_150DPI.jpg"], corel.ExportPreparedLabel(options).Split('\n').Select(f => Path.GetFileName(f.Trim())));
            // The folder holds only the two label exports.
            Assert.Equal(2, Directory.GetFiles(_dir).Length);
            // A failure before the command group opens undoes nothing: the page emptied since stays empty.
            foreach (var shape in app.ActivePage.Shapes.Cast<Cdr.Shape>().ToList()) shape.Delete();
            Assert.Throws<CorelUnavailableException>(() => corel.ApplyCutContour(options));
            Assert.Throws<CorelUnavailableException>(() => corel.PrepareCutTable(options));
            Assert.Equal(0, app.ActivePage.Shapes.Count);
        });
    }

    /// <summary>
    /// Lays the arts left to right on y = 0, converting cm to inches, with 1 in between them and a
    /// CMYK fill so each is visible artwork.
    /// </summary>
    static Cdr.Application Doc(params (double W, double H)[] arts)
    {
        var app = new Cdr.Application();
        var layer = app.CreateDocument().ActiveLayer;
        var x = 0.0;
        foreach (var (w, h) in arts) { layer.CreateRectangle2(x, 0, w / 2.54, h / 2.54).Fill.UniformColor.CMYKAssign(0, 50, 100, 0); x += w / 2.54 + 1; }
        return app;
    }

    /// <summary>
    /// Writes into _dir, which the caller must have created; one set pixel keeps the image from
    /// being blank.
    /// </summary>
    string Png(string name, int w, int h)
    {
        using var bitmap = new Bitmap(w, h);
        bitmap.SetPixel(0, 0, Color.SteelBlue);
        bitmap.Save(Path.Combine(_dir, name), ImageFormat.Png);
        return Path.Combine(_dir, name);
    }

    /// <summary>
    /// Sets the Text of any control field found by name, for folder boxes that have no typed
    /// accessor here.
    /// </summary>
    static void Set(MainForm form, string name, string text) => TestUi.Field<Control>(form, name).Text = text;
    /// <summary>
    /// Invokes the private CreateOptions with the form's SelectedProduct unless a product is
    /// passed, so the options match what the UI would build.
    /// </summary>
    static JobOptions Options(MainForm form, ProductType? product = null) =>
        (JobOptions)typeof(MainForm).GetMethod("CreateOptions", Any)!.Invoke(form, [product ?? (ProductType)typeof(MainForm).GetProperty("SelectedProduct", Any)!.GetValue(form)!, false])!;

    /// <summary>
    /// Each call gets its own licence client and a CorelService over the given app, and grants the
    /// form only the cut-table, adhesive and lona features.
    /// </summary>
    void OnForm(Cdr.Application app, string finish, Action<MainForm, CorelService> body)
    {
        TestUi.Run(() =>
        {
            using var client = server.CreateClient();
            var corel = new CorelService(app);
            using var form = new MainForm(corel, client, ["visual.mesa_corte", "visual.adesivo", "visual.lona_ilhos"], "EMPRESA");
            var product = TestUi.Field<ComboBox>(form, "_product");
            // Picks the finish by its visible text; a text missing from the list gives -1, which
            // clears the selection.
            product.SelectedIndex = product.Items.IndexOf(finish);
            body(form, corel);
        });
    }
}
