using System.Reflection;
using BelteNex.Commercial;
using BelteNex.Corel;
using BelteNex.UI;
using Xunit;
using VG = Corel.Interop.VGCore;

namespace BelteNex.Tests;

/// <summary>MainForm's settings and account jobs on the CorelDRAW and licence-server stand-ins. Mono's
/// LocalAppData follows XDG_DATA_HOME, set for each test; modal windows are answered by a timer.</summary>
public sealed class AccountJobsTests : IClassFixture<LicenseServerFixture>
{
    /// <summary>
    /// Static, so every test in the class shares one temporary folder for the run; the constructor
    /// clears the stored settings inside it instead of making a new folder.
    /// </summary>
    static readonly string Home = Path.Combine(Path.GetTempPath(), "beltenex-account-" + Guid.NewGuid().ToString("N"));
    readonly LicenseServerFixture _server; readonly string _data;
    /// <summary>
    /// _steps answers the coming modal windows in order, _shown keeps each answered message's text,
    /// and _loop holds callbacks posted to the synchronization context until Pump drains it.
    /// </summary>
    readonly Queue<Action<Form>> _steps = new(); readonly List<string> _shown = new(); readonly TestUi.PostQueue _loop = new();
    /// <summary>
    /// _finished tells the answering timers to stop once the test body has returned or thrown.
    /// </summary>
    MainForm _form = null!; bool _finished;

    public AccountJobsTests(LicenseServerFixture server)
    {
        // The fixture's private data folder, where the ads test writes ads.json and reads the ad
        // events log.
        _server = server; _data = TestUi.Field<string>(server, "_data");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home); Environment.SetEnvironmentVariable("BROWSER", "true");
        // Each old settings path may be a folder or a single file, so both cases are removed.
        foreach (var old in new[] { EquipmentSettingsStore.FolderPath, Path.Combine(Home, "BelteNex", "production-preferences.json") })
        { if (Directory.Exists(old)) Directory.Delete(old, true); else if (File.Exists(old)) File.Delete(old); }
    }

    [Fact]
    public void Equipment_profiles_are_created_chosen_and_kept() => Sta(() =>
    {
        string a = Path.Combine(Home, "A"), b = Path.Combine(Home, "B"), dxf = Path.Combine(Home, "dxf");
        using (Open())
        {
            // The first step runs inside the equipment dialog. The three Ok answers take the
            // message boxes raised by its clicks: the save with an empty name, then the two
            // successful saves.
            Expect(dialog =>
            {
                var name = Find<TextBox>(dialog).First(); var save = Button(dialog, "Salvar equipamento");
                save.PerformClick();
                name.Text = "Plotter A"; save.PerformClick();
                // Novo starts a second equipment, which gets a width of 140 instead of the
                // default.
                Button(dialog, "Novo").PerformClick(); name.Text = "Impressora B"; Find<NumericUpDown>(dialog).First().Value = 140; save.PerformClick();
                Button(dialog, "Fechar").PerformClick();
            }, Ok, Ok, Ok);
            Click(F<Button>("_manageEquipment"));
            Assert.Equal(new[] { "Informe o nome do equipamento.", "Equipamento cadastrado com sucesso.", "Equipamento cadastrado com sucesso." }, _shown);
            var equipment = F<ComboBox>("_equipment");
            // A folder chosen goes into the selected equipment only, keeping its other folder.
            equipment.SelectedIndex = 0; Call(_form, "SaveSelectedEquipmentFolders", null, dxf); Call(_form, "SaveSelectedEquipmentFolders", a, null);
            // An equipment without a print folder exports to the default folder, not the previous one's.
            equipment.SelectedIndex = 1;
            // B has no print folder yet, so the field shows Desktop\BelteNex rather than folder a
            // set for A.
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BelteNex"), Text("_folder"));
            Call(_form, "SaveSelectedEquipmentFolders", b, null);
            F<ComboBox>("_outputFormat").SelectedIndex = 1;
            equipment.SelectedIndex = 0;
            // Switching back to A restores folder a and the dxf folder. It also shows output
            // format 0, because the change to 1 was made while B was selected, and the 160 width A
            // was created with.
            Assert.Equal((a, dxf, 0, 160m), (Text("_folder"), Text("_cutDxfFolder"), I("_outputFormat"), N("_cutMaterialWidth")));
            equipment.SelectedIndex = 1;
            Assert.Equal((b, 140m), (Text("_folder"), N("_cutMaterialWidth")));
            // The store holds both profiles. B has no DXF folder because only its print folder was
            // saved.
            Assert.Equal(new (string?, string?)[] { (a, dxf), (b, null) }, EquipmentSettingsStore.Load().Profiles.Select(p => (p.PrintFolder, p.DxfFolder)));
        }
        // A newly opened form selects the equipment chosen last, B, together with its folder.
        using (Open())
            Assert.Equal(("Impressora B", b), (((EquipmentProfile)F<ComboBox>("_equipment").SelectedItem!).Name, Text("_folder")));
    });

    [Fact]
    public void Customer_logo_is_copied_into_the_options() => Sta(() =>
    {
        var source = Path.Combine(Home, "logo.svg"); File.WriteAllText(source, "<svg/>");
        using var form = Open();
        var button = F<Button>("_customerLogo");
        // Answering No to the first prompt leaves the logo unset, so the button keeps its original
        // caption.
        Expect(Reply(DialogResult.No));
        Click(button);
        Assert.Equal("Logo/assinatura...", button.Text);
        // Yes leads to the file dialog, where the path is typed into its editable combo and Open
        // is pressed; Ok then answers the confirmation.
        Expect(Reply(DialogResult.Yes), dialog => { Find<ComboBox>(dialog).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = source; Button(dialog, "Open").PerformClick(); }, Ok);
        Click(button);
        var copy = Path.Combine(EquipmentSettingsStore.FolderPath, "assinatura-cliente.svg");
        Assert.Equal(("<svg/>", "Logo configurado..."), (File.ReadAllText(copy), button.Text));
        // The options built for a Faixa job point at the copied logo, not at the original file.
        Assert.Equal(copy, ((JobOptions)Call(form, "CreateOptions", ProductType.Faixa, false)!).SignatureLogoPath);
    });

    /// <summary>Saving a key calls DPAPI (crypt32), which Mono lacks; clearing and an empty key run.</summary>
    [Fact]
    public void OpenAi_key_is_cleared_and_an_empty_one_removed() => Sta(() =>
    {
        using var form = Open();
        // Both buttons are pressed in the same dialog, and each raises one message box, answered
        // by the two Ok steps.
        Expect(dialog => { Button(dialog, "Apagar chave").PerformClick(); Button(dialog, "Salvar").PerformClick(); }, Ok, Ok);
        Click(F<Button>("_configureAi"));
        Assert.Equal(new[] { "Chave apagada deste computador.", "Chave de IA removida." }, _shown);
    });

    [Fact]
    public void Preferences_are_saved_and_restored_clamped() => Sta(() =>
    {
        // The values are changed and the form is disposed; the next Open must show them again, so
        // they are stored by that point.
        using (Open()) { F<NumericUpDown>("_cutGap").Value = 3.5m; F<ComboBox>("_lonaSeamGuide").SelectedIndex = 2; F<CheckBox>("_cutExtraMarks").Checked = true; }
        using (Open())
            Assert.Equal((3.5m, 2, true), (N("_cutGap"), I("_lonaSeamGuide"), F<CheckBox>("_cutExtraMarks").Checked));
        File.WriteAllText(Path.Combine(Home, "BelteNex", "production-preferences.json"), "{\"CutMarkDiameter\":50,\"AdhesivePanelWidth\":-5,\"CutGap\":1e40,\"LonaSeamGuide\":9,\"FaixaStandardMinorSide\":0}");
        // Out-of-range stored values are clamped on load: diameter 50 becomes 20, width -5 becomes
        // 0, gap 1e40 becomes 100000, seam guide 9 falls back to index 0, and a minor side of 0
        // becomes 69.
        using (Open())
            Assert.Equal((20m, 0m, 100000m, 0, 69m), (N("_cutMarkDiameter"), N("_adhesivePanelWidth"), N("_cutGap"), I("_lonaSeamGuide"), F<decimal>("_faixaStandardMinorSide")));
    });

    [Fact]
    public void Faixa_rule_and_modules_dialogs() => Sta(() =>
    {
        // Only these two features are enabled, so the modules grid should show exactly two rows as
        // enabled.
        using var form = Open("visual.faixa", "review.spelling");
        var faixa = F<Button>("_faixaExportSettings"); var before = faixa.Text;
        // Queues a step that ticks the dialog's first checkbox, sets its first number to 70, and
        // leaves through the given button.
        Action<string> rule = choice => Expect(dialog => { Find<CheckBox>(dialog).First().Checked = true; Find<NumericUpDown>(dialog).First().Value = 70; Button(dialog, choice).PerformClick(); });
        rule("Cancelar"); Click(faixa);
        Assert.Equal(before, faixa.Text);
        rule("Salvar"); Click(faixa);
        Assert.EndsWith("70 cm", faixa.Text);
        Assert.Equal((double?)70, ProductionPreferencesStore.Load()!.FaixaStandardMinorSide);
        var status = new List<string>();
        // Collects the third column of every row in the modules grid before closing the dialog.
        Expect(dialog => { status.AddRange(Find<DataGridView>(dialog).First().Rows.Cast<DataGridViewRow>().Select(row => row.Cells[2].Value + "")); Button(dialog, "Fechar").PerformClick(); });
        Click(Find<Button>(form).First(b => b.Text == "Módulos habilitados"));
        Assert.Equal((FeatureCatalog.Items.Length, 2), (status.Count, status.Count(s => s == "Habilitado")));
    });

    [Fact]
    public void Deactivation_without_a_stored_licence_closes_the_window() => Sta(() =>
    {
        var form = Open();
        // Yes confirms the deactivation, and Ok answers the message that follows.
        Expect(Reply(DialogResult.Yes), Ok);
        Click(Find<Button>(form).First(b => b.Text == "Desativar licença neste computador"));
        // The window closes asynchronously after the message, so the test waits for it to be
        // disposed or hidden.
        Pump(() => form.IsDisposed || !form.Visible);
        Assert.Equal("Licença local já estava removida.", _shown.Last());
        Assert.False(form.Visible);
    });

    [Fact]
    public void Two_ads_badge_read_and_click() => Sta(() =>
    {
        // Two ads are written; only id 7 has a link, which points at the fixture server.
        File.WriteAllText(Path.Combine(_data, "ads.json"), $"[{{\"id\":7,\"title\":\"Promoção\",\"message\":\"Lona\",\"targetUrl\":\"{_server.BaseUrl}/promo\"}},{{\"id\":8,\"title\":\"Novidade\",\"message\":\"Faixa\"}}]");
        var events = Path.Combine(_data, "ad-events.jsonl");
        using (Open())
        {
            var count = F<Label>("_newsCount");
            // The badge count appears only after the ads have been fetched, so the test waits for
            // it.
            Pump(() => count.Visible);
            Assert.Equal("2", count.Text);
            Click(F<Panel>("_newsBadge"));
            // Opening the badge hides the count and writes the events log with the ids that were
            // seen.
            Pump(() => !count.Visible && File.Exists(events));
            Assert.True(F<Panel>("_adPopup").Visible);
            // Raises the link event directly, with a null link, to simulate a click on the ad.
            Call(F<LinkLabel>("_ad"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));
            Pump(() => File.ReadAllText(events).Contains("click"));
        }
        using (Open())
        {
            Pump(() => F<Panel>("_newsBadge").Visible);
            // Both ads were marked read in the first form, so the reopened form shows the badge
            // without a count.
            Assert.False(F<Label>("_newsCount").Visible);
            // Read messages are kept per server address.
            Assert.Empty((HashSet<long>)Call(_form, "LoadSeenMessages", "http://127.0.0.1:1")!);
        }
        var log = File.ReadAllText(events);
        // The log must record the view of both ads and the click on ad 7.
        Assert.Contains("\"ids\":[7,8]", log);
        Assert.Contains("\"kind\":\"click\",\"id\":7", log);
    });

    MainForm Open(params string[] features)
    {
        _form = new MainForm(new CorelService(new VG.Application()), _server.CreateClient(), features, "Gráfica Teste");
        // Set after the form is constructed, because creating the first control installs WinForms'
        // own context; posts from then on wait in _loop until Pump drains it.
        SynchronizationContext.SetSynchronizationContext(_loop);
        _form.Show();
        // The condition is never true, so the loop runs for a full 800 ms and lets startup work
        // settle.
        Pump(() => false, 800);
        return _form;
    }

    T F<T>(string name) => TestUi.Field<T>(_form, name);
    decimal N(string name) => F<NumericUpDown>(name).Value;
    int I(string name) => F<ComboBox>(name).SelectedIndex;
    string Text(string name) => F<TextBox>(name).Text;
    void Expect(params Action<Form>[] steps) { foreach (var step in steps) _steps.Enqueue(step); }
    Action<Form> Ok => Reply(DialogResult.OK);
    /// <summary>
    /// A message box's text is read from its private msgbox_text field where the form type has one;
    /// any other dialog is recorded by its title.
    /// </summary>
    Action<Form> Reply(DialogResult result) => dialog => { _shown.Add(dialog.GetType().GetField("msgbox_text", All)?.GetValue(dialog) as string ?? dialog.Text); dialog.DialogResult = result; };

    /// <summary>Each modal window takes the next step (or is cancelled); a new timer watches while a step
    /// runs, since Mono fires no timer again during its own tick.</summary>
    void Answer(HashSet<Form> done)
    {
        // Each timer handles a single modal window and then disposes itself, handing over to a new
        // timer.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // The last open modal form not yet answered is taken as the topmost.
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && !done.Contains(form));
            if (_finished) timer.Dispose();
            if (_finished || top is null) return;
            timer.Dispose(); done.Add(top);
            // When no steps remain, the window is cancelled so the test cannot hang.
            var step = _steps.Count > 0 ? _steps.Dequeue() : Reply(DialogResult.Cancel);
            // The next watcher starts before the step runs, because the step may open another
            // modal window whose loop blocks this tick.
            Answer(done);
            step(top);
        };
        timer.Start();
    }

    /// <summary>
    /// Answering starts before the body, and the finally block stops the timers even when an
    /// assertion fails.
    /// </summary>
    void Sta(Action action) => TestUi.Run(() => { try { Answer(new HashSet<Form>()); action(); } finally { _finished = true; } });

    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    static object? Call(object target, string name, params object?[] args) => target.GetType().GetMethod(name, All)!.Invoke(target, args);
    /// <summary>
    /// Calls OnClick directly, so the Click event fires without PerformClick's checks.
    /// </summary>
    static void Click(Control control) => Call(control, "OnClick", EventArgs.Empty);
    /// <summary>
    /// Mnemonic ampersands are removed so buttons can be matched by their visible caption.
    /// </summary>
    static Button Button(Control root, string text) => Find<Button>(root).First(b => b.Text.Replace("&", "") == text);
    /// <summary>
    /// A depth-first search that yields each control before its children.
    /// </summary>
    static IEnumerable<T> Find<T>(Control root) => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Find<Control>(child))).OfType<T>();

    void Pump(Func<bool> done, int milliseconds = 8000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // When time runs out the loop just returns; the assertion after it reports the failure.
        while (DateTime.UtcNow < until && !done()) { _loop.Drain(); Application.DoEvents(); Thread.Sleep(20); }
    }
}
