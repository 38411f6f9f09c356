/*
 * Builds the main window: a header with menu, help, title and logo buttons, a banner grid of info
 * labels around an advertising area, a scrollable main panel and a footer with a live clock. On
 * Load it fits the window into the screen's working area, then awaits navigation, advertisements,
 * license signatures and equipment sync in that order before starting a 20-second rotation timer.
 * Menu entries are deferred factories built by Tela and Modulo, which open feature windows through
 * Go only when clicked. An advertisement shows either as text on a button or as a downloaded
 * image, and the two share one surface with their visibility swapped.
 */
using BelteNex.Automations;
using BelteNex.Calibration;
using BelteNex.Calculations;
using BelteNex.Common;
using BelteNex.Core;
using BelteNex.Edocs;
using BelteNex.Equipment;
using BelteNex.Licensing;
using BelteNex.Notifications;
using BelteNex.Sblocos;
using BelteNex.Nota;
using BelteNex.Ponto;
using BelteNex.Sefip;
using BelteNex.Sisgr;
using BelteNex.Spc;
using BelteNex.Trt;
using BelteNex.UI.AdminPanel;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using Timer = System.Windows.Forms.Timer;

namespace BelteNex.UI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Label whose DoubleBuffered override returns true, so the banner labels, which a timer keeps
    /// refreshing, redraw without flicker.
    /// </summary>
    private sealed class NativeLabel : Label
    {
        protected override bool DoubleBuffered => true;
    }

    /// <summary>
    /// Built in a field initializer, so the click handler must be static; the same holds for _title
    /// and _logo.
    /// </summary>
    private readonly Button _help = Button("❓", Images.Help, new Point(16, 18), new Size(116, 58), HelpClick);
    /// <summary>
    /// Assigned in the constructor because its handler calls the instance method Nav, which a field
    /// initializer cannot reference.
    /// </summary>
    private readonly Button _nav;
    private readonly Button _title = Button("BELTENEX", Images.Logo, new Point(98, 14), new Size(520, 66), TitleClick);
    private readonly Button _logo = Button("", Images.ProLogo, new Point(637, 12), new Size(176, 68), LogoClick);
    /// <summary>
    /// Ticks once a second to refresh the footer's time text; started in Footer.
    /// </summary>
    private readonly Timer _clock = new() { Interval = 1000 };

    private FlowLayoutPanel _main;
    private PictureBox _banner;
    private Label _role;
    private Label _licenseLabel;
    private Label _customer;
    private Label _registered;
    private Label _cpu;
    private Label _version;
    /// <summary>
    /// Shared 1x1 image shown before any advertisement loads; ShowAdvertisementAsync never disposes
    /// it.
    /// </summary>
    private static readonly Image PlaceholderImage = new Bitmap(1, 1);
    /// <summary>
    /// One HttpClient shared by every MainForm instance for advertisement image downloads.
    /// </summary>
    private static readonly HttpClient AdHttp = new();
    private readonly PictureBox _adBanner = new() { Anchor = AnchorStyles.None, BackColor = Color.White, Dock = DockStyle.Fill, Image = PlaceholderImage, SizeMode = PictureBoxSizeMode.StretchImage, Visible = false, WaitOnLoad = false };
    private readonly Panel _adSurface = new() { BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Dock = DockStyle.Fill, Visible = false };
    private readonly ToolTip _tooltips = new() { AutomaticDelay = 200, AutoPopDelay = 12000, InitialDelay = 150, ReshowDelay = 100 };
    private readonly Button _ad = Button("", null, Point.Empty, new Size(10, 10), AdClick);
    private readonly string[] _color = { "#F0F1F5", "#F0F1F5", "#F0F1F5", "#F0F1F5", "#F0F1F5", "#F0F1F5", "#F0F1F5", "#F0F1F5", "#F0F1F5", "#F0F1F5" };
    private readonly AppSettings _settings;
    private readonly TaskStorage _tasks = new();
    private readonly LicenseService _license = new();
    private readonly FlowLayoutPanel _navPanel = new() { BackColor = Color.FromArgb(248, 249, 251), FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
    private readonly AutomatedRobotService _automatedRobots = new();
    private readonly EmissionNotificationService _emissionNotifications = new();
    private readonly List<InAppAd> _advertisements = new();
    /// <summary>
    /// Index into _advertisements of the advertisement being shown; ShowAdvertisementAsync reads it
    /// without a range check, so it must stay below the list's count.
    /// </summary>
    private int _messageIndex;
    private int _slide;
    private int _slideIndex;
    private AutomatedRobotStatus? _lastAutomatedStatus;

    public MainForm(AppSettings settings)
    {
        _nav = Button("☰", Images.Menu, new Point(16, 18), new Size(70, 58), (_, _) => Nav());
        _settings = settings;
        base.Text = "BELTENEX v2 - Versão " + AppVersion.Current;
        MinimumSize = new Size(1000, 560);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(200, 201, 204);
        DoubleBuffered = true;
        Controls.Add(Header()); Controls.Add(Banner());
        _main = new FlowLayoutPanel { BackColor = BackColor, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(14), WrapContents = true, AutoScroll = true };
        Controls.Add(_main);
        Controls.Add(Footer());
        Controls.Add(_navPanel);
        // Keeps the navigation panel above the other children.
        _navPanel.BringToFront();
        // The window is sized and placed before any await, so it appears fitted even while the
        // network syncs that follow are still running.
        Load += async (_, _) =>
        {
            var workspace = Screen.FromControl(this).WorkingArea;
            // Caps each side to the working area minus 16 pixels, but never below 430 by 420.
            // Example: a 1366x728 work area and a 1400x800 form give width min(1400, 1350) = 1350,
            // height min(800, 712) = 712, and a left offset of (1366 - 1350) / 2 = 8.
            var width = Math.Min(Width, Math.Max(430, workspace.Width - 16));
            var height = Math.Min(Height, Math.Max(420, workspace.Height - 16));
            MaximumSize = new Size(workspace.Width, workspace.Height);
            Bounds = new Rectangle(
                workspace.Left + Math.Max(0, (workspace.Width - width) / 2),
                workspace.Top + Math.Max(0, (workspace.Height - height) / 2),
                width,
                height);
            LoadNavigation();
            await LoadAdvertisementsAsync();
            await _license.SyncCustomerSignatureAsync();
            await _license.SyncBrandSignatureAsync();
            _equipmentSettings = EquipmentSettingsStore.Load();
            UpdateCustomerLogoButton();
            await SyncRemoteEquipmentAsync();
            UpdateAdvertisingVisibility();
            // Created only after all loading awaits finish, so rotation never starts before the
            // advertisements are loaded; the FormClosed handler disposes it.
            var rotation = new Timer { Interval = 20000 };
            rotation.Tick += (_, _) => ShowMessage(_messageIndex + _advertisements.Count + 1);
            rotation.Start();
            FormClosed += (_, _) => rotation.Dispose();
        };
    }

    private Control Header()
    {
        var bg = new ContinuousBackgroundPanel { Dock = DockStyle.Top, Height = 90, BackColor = Color.FromArgb(35, 44, 80), BackgroundImage = Images.Header };
        // Reparents the shared buttons into the header panel so they draw over its background
        // image.
        _help.Parent = _title.Parent = bg;
        _nav.Parent = bg;
        _nav.BackColor = Color.FromArgb(35, 44, 80);
        _nav.Text = "Menu";
        _nav.Visible = true;
        // _nav and _help both sit at (16, 18) and overlap, so bringing _nav to the front makes the
        // menu button the one that shows and takes clicks.
        _nav.BringToFront();
        _logo.Parent = bg; _logo.BackColor = Color.FromArgb(35, 44, 80);
        return bg;
    }

    /// <summary>
    /// Factory for the shared dark flat button style; the click handler is wired before the button
    /// is returned.
    /// </summary>
    private static Button Button(string text, Image? icon, Point location, Size size, EventHandler click)
    {
        var button = new Button
        {
            Text = text, Image = icon, Bounds = new Rectangle(location, size), ImageAlign = ContentAlignment.MiddleLeft, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(33, 42, 76), ForeColor = Color.White, Cursor = Cursors.Hand, FlatStyle = FlatStyle.Flat, Padding = new Padding(8, 0, 8, 0), Font = new Font(SystemFonts.DefaultFont.FontFamily, 11, FontStyle.Bold)
        };
        button.Click += click;
        return button;
    }

    private void Nav()
    {
        var menu = new ContextMenuStrip();
        // Disposed once it closes, after the clicked item's handler has run.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // Each entry pairs a caption with a deferred action, and nothing opens until its item is
        // clicked. A non-empty string returned by the action is shown in a message box, and
        // Go(FormState.Main) then runs; an empty or null result does neither.
        var nav = new (string, Func<string>)[] { ("🧮 COMPOSIÇÃO DE SALÁRIO", Tela("COMPOSIÇÃO DE SALÁRIO", "Cálculo de composição de salário e encargos", Images.Aho)), ("⌨️ PROCESSAMENTOS DE FOLHA", Tela("PROCESSAMENTOS DE FOLHA", "Digitação da folha, férias e INSS", Images.Mensal)), ("📂 IMPORTAÇÕES", Modulo("IMPORTAÇÕES", new[] { ("📥 Gente & Gestão", Tela("IMPORTAÇÃO GENTE & GESTÃO", "Importação da base Gente & Gestão", Images.Gente)), ("📼 CTRL.M", Tela("IMPORTAÇÃO CTRL.M", "Fotos, crachás e dados do CTRL.M", Images.Ctrlm)), ("🛠 Acme", Tela("IMPORTAÇÃO ACME", "Importação de dados do Sistema Acme", Images.Acme)), ("🧾 Trix", Tela("IMPORTAÇÃO TRIX", "Importação de dados do Sistema Trix", Images.Trix)), ("📥 Mais importações", Tela("OUTRAS IMPORTAÇÕES", "Relógios, departamento pessoal e regras de escala", Images.Import))}, Images.Import)), ("⏱️ CONFERÊNCIA DE PONTO", Tela("CONFERÊNCIA DE PONTO", "Decretos de ponto, arquivos e automação web", Images.Clock)), ("📰 EDOCS", Tela("EDOCS", "Tributação, CAGED, DCTFWeb, FGTS, SEFIP, eSocial e centralização", Images.Edocs)), ("📝 NOTA 1510", Tela("NOTA 1510", "Documento de apuração eletrônica (DAE)", Images.Receita)), ("📊 SEFIP", Tela("SEFIP", "Arquivos SEFIP to Caixa e conectividade", Images.Sefip)), ("🛂 SPC", Tela("SPC", "Cálculo, apuração e itens do SPC por razão social", Images.SpcPanel)) }; foreach (var item in nav) { var child = new ToolStripMenuItem(item.Item1); child.Click += (_, _) => { var result = item.Item2(); if (!string.IsNullOrEmpty(result)) { MessageBox.Show(result); Go(FormState.Main); } }; menu.Items.Add(child); }
        // Drops the menu just below the menu button's bottom edge.
        menu.Show(_nav, new Point(0, _nav.Height));
    }

    private Control Banner()
    {
        _role = RoleLabel(); _licenseLabel = LicenseLabel(); _customer = CustomerLabel(); _registered = RegisteredLabel(); _cpu = CpuLabel(); _version = VersionLabel();
        _banner = new PictureBox { Anchor = AnchorStyles.None, SizeMode = PictureBoxSizeMode.StretchImage, BackColor = Color.White };
        _ad.BackColor = Color.White; _ad.ForeColor = Color.DimGray; _ad.FlatStyle = FlatStyle.Flat; _ad.Cursor = Cursors.Hand;
        _ad.Anchor = AnchorStyles.None;
        _ad.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 220);
        _ad.TextAlign = ContentAlignment.MiddleCenter; _ad.Font = new Font(SystemFonts.DefaultFont.FontFamily, 11, FontStyle.Bold);
        _adBanner.AccessibleName = "Mensagem publicitária";
        _ad.Visible = true;
        _adBanner.Image = PlaceholderImage;
        // adTimer calls ChangeAd every 4.5 seconds; labelTimer starts enabled with the default 100
        // ms interval and calls UpdateLabels on each tick.
        Timer adTimer = new() { Interval = 4500 }; adTimer.Tick += ChangeAd; adTimer.Start(); Timer labelTimer = new() { Enabled = true }; labelTimer.Tick += (_, _) => UpdateLabels();
        // _ad and _adBanner share one surface, and ShowAdvertisementAsync keeps only one of them
        // visible at a time.
        _adSurface.Controls.Add(_ad);
        _adSurface.Controls.Add(_adBanner);
        // Twelve equal columns of 100/12 percent each; the spans below give a 2/7/3 split per row.
        // Row 0 holds role, customer and version, row 1 holds license, the advertising area and
        // registration, and row 2 holds the CPU serial in column 0.
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, Height = Scaled(205), BackColor = Color.White, ColumnCount = 12 };
        for (var i = 0; i < 12; i++) panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 12f));
        panel.Controls.Add(_role, 0, 0); panel.SetColumnSpan(_role, 2); panel.Controls.Add(_customer, 2, 0); panel.SetColumnSpan(_customer, 7);
        panel.Controls.Add(_version, 9, 0); panel.SetColumnSpan(_version, 3);
        panel.Controls.Add(_licenseLabel, 0, 1); panel.SetColumnSpan(_licenseLabel, 2); panel.Controls.Add(_adSurface, 2, 1);
        panel.SetColumnSpan(_adSurface, 7); panel.Controls.Add(_banner, 2, 1); panel.SetColumnSpan(_banner, 7); panel.Controls.Add(_registered, 9, 1); panel.SetColumnSpan(_registered, 3);
        panel.Controls.Add(_cpu, 0, 2);
        return panel;
    }

    /// <summary>
    /// With no arguments, the label shows the machine name.
    /// </summary>
    private Label RoleLabel(params string[] items) => InfoLabel(items.Length > 0 ? items : new[] { Environment.MachineName });

    private Label InfoLabel(params string[] items)
    {
        var label = new NativeLabel { AutoEllipsis = true, Font = new Font(SystemFonts.DefaultFont.FontFamily, Scaled(9f), FontStyle.Bold), ForeColor = Color.FromArgb(98, 103, 108), Padding = new Padding(Scaled(6), Scaled(4), Scaled(6), Scaled(4)), Text = string.Join("\n", items), TextAlign = ContentAlignment.TopCenter };
        // One item gives its text alone and two items give two lines, the same result the join
        // above produces.
        if (items.Length == 1) label.Text = items[0]; if (items.Length == 2) label.Text = $"{items[0]}\n{items[1]}"; return label;
    }

    private Label LicenseLabel() => InfoLabel(Environment.MachineName);
    /// <summary>
    /// The empty second item adds a blank second line, so this label spans two lines like
    /// RegisteredLabel.
    /// </summary>
    private Label CustomerLabel() => InfoLabel(FixedLabel?.Text ?? _settings.Customer, "");
    /// <summary>
    /// Requires the registry value to contain at least one '/', because index 1 is read. For
    /// example, "A/B" shows "A" on the first line and "B" on the second.
    /// </summary>
    private Label RegisteredLabel() => InfoLabel(LicenseRegistryValues(HardwareSerialNumber()).Split('/')[0], LicenseRegistryValues(HardwareSerialNumber()).Split('/')[1]);
    private Label CpuLabel() => InfoLabel("ESN: " + HardwareSerialNumber());
    private Label VersionLabel() { var label = InfoLabel("Versão " + AppVersion.Current); label.AutoEllipsis = false; label.AutoSize = false; label.Font = new Font(SystemFonts.DefaultFont.FontFamily, Scaled(9.5f), FontStyle.Bold); label.ForeColor = Color.Black; label.Padding = new Padding(Scaled(10), Scaled(9), Scaled(10), Scaled(9)); label.TextAlign = ContentAlignment.TopCenter; label.UseCompatibleTextRendering = true; label.Height = Scaled(56); return label; }

    /// <summary>
    /// Scales design pixels against a 1360x720 reference by the smaller ratio and reads ClientSize
    /// at call time. Example: a 680x720 client gives min(0.5, 1) = 0.5, and Scaled(205) =
    /// Convert.ToInt32(102.5) = 102, because Convert rounds halves to the nearest even number.
    /// </summary>
    private int Scaled(int value) => Convert.ToInt32(value * Math.Min((double)ClientSize.Width / 1360d, (double)ClientSize.Height / 720d));

    private Control Footer()
    {
        var bg = new Panel { Dock = DockStyle.Bottom, Height = 32, BackColor = Color.FromArgb(35, 44, 80) };
        bg.Paint += (_, e) => PaintSectionGradient(e.Graphics, bg.ClientRectangle, "#FF243157", "#FFFFFFFF"); Controls.Add(bg);
        var left = new Label { ForeColor = Color.White, Location = new Point(14, 5), Parent = bg, Text = "BelteNex - Vértice Sistemas - Versão " + AppVersion.Current + " - " + DateTime.Now.ToString("HH:mm:ss") };
        // Invalidating the footer panel repaints its gradient behind the updated label text.
        _clock.Tick += (s, e) => { left.Text = "BelteNex - Vértice Sistemas - Versão " + AppVersion.Current + " - " + DateTime.Now.ToString("HH:mm:ss"); bg.Invalidate(); }; _clock.Start();
        // The position is computed once from the panel's width at creation, and the Right anchor
        // keeps that gap as the panel resizes.
        var site = new Label { Anchor = AnchorStyles.Right, BackColor = Color.FromArgb(35, 44, 80), ForeColor = Color.FromArgb(121, 218, 255), Cursor = Cursors.Hand, Parent = bg, Text = "Pacotes Completos para RH e DP" }; site.Location = new Point(bg.Width - site.Width - 20, 6);
        site.Click += (_, _) => SupportLinkClick(); return bg;
    }

    /// <summary>
    /// Start and end are hex strings parsed base 16 as ARGB values; 8-digit values above 7FFFFFFF
    /// become negative ints, which FromArgb still reads as the same bit pattern. An angle of 0 runs
    /// the gradient left to right, and the brush is disposed after filling.
    /// </summary>
    private void PaintSectionGradient(Graphics graphics, Rectangle bounds, string start, string end, int angle = 0)
    {
        using var brush = new LinearGradientBrush(bounds, Color.FromArgb(Convert.ToInt32(start.TrimStart('#'), 16)), Color.FromArgb(Convert.ToInt32(end.TrimStart('#'), 16)), angle);
        graphics.FillRectangle(brush, bounds);
    }

    /// <summary>
    /// Returns a factory rather than a window, so Scaled is evaluated at click time against the
    /// current client size.
    /// </summary>
    private Func<string> Tela(string title, string informacoes, Image icon) => () => Go(() => new FeatureForm(title, informacoes, Scaled(500), Scaled(360), icon), FormState.Child);

    private Func<string> Modulo(string title, (string, Func<string>)[] items, Image icon) => () => Go(() =>
    {
        // The height grows with the item count. At scale 1 with five items it is max(360, 190 + 5
        // * 70) = 540; with two items it is max(360, 330) = 360.
        var screen = new FeatureForm(title, string.Join("\n", items.Select(x => x.Item1))) { Icon = Icon.FromHandle(new Bitmap(Images.Logo!).GetHicon()), Size = new Size(Scaled(500), Math.Max(Scaled(360), 190 + items.Length * Scaled(70))), MinimumSize = new Size(0, Scaled(360)) };
        // Unlike the top-level menu, a non-empty result here only shows a message and does not
        // call Go(FormState.Main).
        foreach (var item in items) { var button = Button(item.Item1, icon, Point.Empty, new Size(Scaled(375), Scaled(64)), (_, _) => { var result = item.Item2(); if (!string.IsNullOrEmpty(result)) MessageBox.Show(result); }); screen.Controls.Add(button); }
        return screen;
    }, FormState.Child);

    /// <summary>
    /// Runs the action once, after the form's first Shown event has been handled.
    /// </summary>
    private void RunAfterShown(Action action)
    {
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            // The handler unsubscribes itself, so later Shown events do not repeat the action.
            // BeginInvoke posts the action to run after the current event completes, and it is
            // skipped if the form is already disposed.
            Shown -= handler;
            if (!IsDisposed) BeginInvoke(action);
        };
        Shown += handler;
    }

    /// <summary>
    /// Makes a checkbox look like a collapsible section header, with ▾ when expanded, ▸ when
    /// collapsed and greyed text when disabled.
    /// </summary>
    private static void ConfigureSectionToggle(CheckBox option, string baseText)
    {
        void Refresh()
        {
            option.Text = (option.Checked ? "▾" : "▸") + "  " + baseText;
            option.BackColor = option.Checked ? Color.FromArgb(232, 240, 248) : Color.FromArgb(248, 249, 251);
            option.ForeColor = option.Enabled ? Color.FromArgb(35, 45, 58) : Color.FromArgb(135, 145, 155);
        }

        option.CheckedChanged += (_, _) => Refresh();
        option.EnabledChanged += (_, _) => Refresh();
        // Called once immediately so the initial text and colors match the current state before
        // any event fires.
        Refresh();
    }

    private async Task ShowAdvertisementAsync()
    {
        if (_advertisements.Count == 0) return;
        var ad = _advertisements[_messageIndex];
        // The "click to learn more" hint is added only when the advertisement has a non-blank
        // target URL, which is stored in Tag.
        _ad.Text = ad.Title + "\n\n" + ad.Message + (string.IsNullOrWhiteSpace(ad.TargetUrl) ? "" : "\n\nClique para saber mais.");
        _ad.Tag = ad.TargetUrl;
        _ad.Visible = true;
        _adBanner.AccessibleName = "Mensagem: " + ad.Title;
        // With no image URL, only the text button is shown.
        if (string.IsNullOrWhiteSpace(ad.ImageUrl))
        {
            _adBanner.Visible = false;
            UpdateAdvertisingVisibility();
            return;
        }

        try
        {
            using var stream = new MemoryStream(await AdHttp.GetByteArrayAsync(ad.ImageUrl));
            using var image = Image.FromStream(stream);
            var previous = _adBanner.Image;
            // Copies the decoded image into a new Bitmap, because an image from Image.FromStream
            // depends on its stream, which the using blocks dispose at the end of this scope.
            _adBanner.Image = new Bitmap(image);
            _adBanner.Visible = true;
            _ad.Visible = false;
            // The old image is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image; the shared placeholder is never disposed.
            if (previous != PlaceholderImage) previous?.Dispose();
        }
        catch
        {
            // Any download or decode failure falls back to the text button.
            _adBanner.Visible = false;
            _ad.Visible = true;
        }

        UpdateAdvertisingVisibility();
    }

    /// <summary>
    /// Returns the lines of the entry with the latest UpdateDate, joined by newlines; an empty list
    /// gives "". On a tie, the stable sort keeps the earliest entry in list order.
    /// </summary>
    private static string Copyright(List<Copyright> items)
    {
        var selected = items.OrderByDescending(c => c.UpdateDate).FirstOrDefault();
        return selected == null ? "" : string.Join("\n", selected.Lines);
    }

    /// <summary>
    /// Replaces the target's children, so afterwards it holds exactly the source nodes in source
    /// order.
    /// </summary>
    private static void Fill(TaskNode target, IEnumerable<TaskNode> source) { target.Nodes.Clear(); foreach (var item in source) target.Nodes.Add(item); }
    /// <summary>
    /// Passed to Go to choose between opening a child screen and returning to the main view.
    /// </summary>
    public enum FormState { Child, Main }
}
