/*
 * Builds MainForm on TestUi's STA thread from an interop Application, a licence client, a list of
 * feature ids and a company name, then reads private fields by reflection. The first test checks
 * which finishes the product list offers and in what order, that every private control field has a
 * parent, and which watched controls each finish shows, including the groups opened by accordion
 * check boxes. The second opens an empty document whose file name carries a size and checks the
 * width and height that the resize option fills in.
 */
using System.Reflection;
using BelteNex.Corel;
using BelteNex.UI;
using Xunit;
using Cdr = global::Corel.Interop.VGCore;

namespace BelteNex.Tests;

public sealed class MainFormLayoutTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>
{
    // Groups and buttons whose visibility depends on the finish.
    private static readonly string[] Watched = ["_resize", "_faixaResizeOptions", "_lonaBox", "_calculateStructure", "_grommetSpacing", "_lonaPanelOptions",
        "_fabricShrink", "_boundaryThickness", "_cutTableOptions", "_customBleedOptions", "_prepareCutTable", "_exportContour", "_run"];

    [Fact]
    public void Window_lists_the_licensed_finishes_in_order_and_shows_each_finish_options()
    {
        // The key order is compared with the product combo's item order, and each value lists the
        // watched fields that must be visible for that finish; every other field in Watched must
        // be hidden.
        var shown = new Dictionary<string, string[]>
        {
            ["Arte sem acabamento"] = ["_fabricShrink", "_boundaryThickness", "_exportContour", "_run"],
            ["Emendas e sobreposição"] = ["_lonaBox", "_lonaPanelOptions", "_fabricShrink", "_prepareCutTable", "_exportContour", "_run"],
            ["Faixa com acabamento"] = ["_resize", "_run"],
            ["Lona com reforço e ilhós"] = ["_lonaBox", "_calculateStructure", "_grommetSpacing", "_fabricShrink", "_exportContour", "_run"],
            ["Mesa de corte"] = ["_cutTableOptions", "_prepareCutTable", "_run"],
        };
        TestUi.Run(() =>
        {
            using var client = server.CreateClient();
            // Four feature ids and a company name; the form's lists and fields are asserted
            // against these.
            using var main = new MainForm(new CorelService(new Cdr.Application()), client, ["visual.lona_ilhos", "visual.faixa", "visual.mesa_corte", "visual.adesivo"], "Gráfica Teste");
            // Mono reports a child visible only once its form is shown.
            main.Show();
            var product = TestUi.Field<ComboBox>(main, "_product");
            Assert.Equal(shown.Keys, product.Items.Cast<string>());
            // Any private instance field holding a Control with no parent is a control that was
            // built but never placed; the failure lists those field names.
            Assert.Empty(typeof(MainForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(field => field.GetValue(main) is Control { Parent: null }).Select(field => field.Name));
            Assert.Equal(["Arte sem acabamento", "Emendas e sobreposição", "Faixa com acabamento", "Lona com reforço e ilhós"], TestUi.Field<ComboBox>(main, "_cutFinish").Items.Cast<string>());
            Assert.Equal("Revisão ortográfica (upgrade)", TestUi.Field<CheckBox>(main, "_spellCheck").Text);
            Assert.True(TestUi.Field<CheckBox>(main, "_cutTableToggle").Enabled);
            Assert.Equal("Gráfica Teste", TestUi.Field<TextBox>(main, "_companyName").Text);
            foreach (var finish in shown)
            {
                product.SelectedItem = finish.Key;
                // The message names both the finish and the field, so a failure shows which pair
                // was wrong.
                foreach (var name in Watched) Assert.True(finish.Value.Contains(name) == TestUi.Field<Control>(main, name).Visible, $"{finish.Key}: {name}");
            }

            // An accordion box opens its group.
            product.SelectedItem = "Faixa com acabamento";
            TestUi.Field<CheckBox>(main, "_resize").Checked = true;
            Assert.True(TestUi.Field<Control>(main, "_faixaResizeOptions").Visible);
            product.SelectedItem = "Lona com reforço e ilhós";
            TestUi.Field<CheckBox>(main, "_calculateStructure").Checked = true;
            Assert.True(TestUi.Field<Control>(main, "_lonaStructureOptions").Visible);
            main.Close();
        });
    }

    [Fact]
    public void Faixa_size_from_the_document_name_takes_the_standard_minor_side()
    {
        // The file name carries 300x70, and the empty file exists only so the document can be
        // opened by path.
        var file = Path.Combine(Path.GetTempPath(), "h6-" + Guid.NewGuid().ToString("N"), "faixa_pedido-7_300x70.cdr");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "");
        var corel = new Cdr.Application();
        corel.OpenDocument(file);
        TestUi.Run(() =>
        {
            using var client = server.CreateClient();
            using var main = new MainForm(new CorelService(corel), client, ["visual.faixa"], "Gráfica Teste");
            // Stored production preferences may hold another rule; the test sets its own.
            typeof(MainForm).GetField("_faixaStandardMinorSideEnabled", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(main, true);
            typeof(MainForm).GetField("_faixaStandardMinorSide", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(main, 69m);
            TestUi.Field<CheckBox>(main, "_resize").Checked = true;
            // Worked case: from 300x70 the width stays 300, and the minor side 70 becomes the
            // standard 69 set above.
            Assert.Equal(300m, TestUi.Field<NumericUpDown>(main, "_width").Value);
            Assert.Equal(69m, TestUi.Field<NumericUpDown>(main, "_height").Value);
        });
        // The temporary folder is removed once the test passes.
        Directory.Delete(Path.GetDirectoryName(file)!, true);
    }


}
