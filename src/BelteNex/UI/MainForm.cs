/*
 * Builds the program's main window: a scrolling grid of order, finish, material and export
 * settings, a footer with action buttons, status and license actions, a top bar with a message
 * badge, and a floating ad popup. The licensed feature keys decide which finishes appear in the
 * product list and which options are enabled or marked as upgrades. The constructor creates the
 * layout, wires event handlers and loads saved preferences and equipment settings. It then seeds
 * the size fields from the current Corel selection and applies product defaults. Other handlers
 * recompute the layout when the window is resized or first shown.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using BelteNex.Corel;
using BelteNex.Licensing;
using Microsoft.Win32;
using WeCantSpell.Hunspell;

namespace BelteNex.UI;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Each finish pairs the label shown in the product list with the product type it produces and
    /// the feature key that must be licensed for it to appear. Two labels share the adhesive
    /// feature key, so licensing that key shows both. Several labels map to the same product type,
    /// so the label, not the type, identifies the user's choice.
    /// </summary>
    private readonly (string Label, ProductType Type, string Feature)[] _finishTypes =
    {
        ("Faixa com acabamento", ProductType.Faixa, "visual.faixa"),
        ("Banner com bolsa", ProductType.Banner, "visual.banner"),
        ("Emendas e sobreposição", ProductType.Lona, "visual.adesivo"),
        ("Mesa de corte", ProductType.MesaCorte, "visual.mesa_corte"),
        ("Lona com reforço e ilhós", ProductType.Lona, "visual.lona_ilhos"),
        ("Sobra personalizada", ProductType.Cavalete, "visual.cavalete"),
        ("Arte sem acabamento", ProductType.Adesivo, "visual.adesivo")
    };
    /// <summary>
    /// Finish list for the cutting table. The constructor always puts the plain-artwork entry
    /// first, keyed to the cutting-table feature. It then appends the licensed finishes of the
    /// Banner, Faixa, Lona or Cavalete types, sorted by label.
    /// </summary>
    private readonly List<(string Label, ProductType Type, string Feature)> _availableCutFinishes = new();
    /// <summary>
    /// A drop-down list, so the user can only pick one of the licensed finish labels and cannot
    /// type free text.
    /// </summary>
    private readonly ComboBox _product = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Shows the company name passed to the constructor. It is read-only and skipped by Tab because
    /// the user does not edit it here.
    /// </summary>
    private readonly TextBox _companyName = new() { ReadOnly = true, BackColor = Color.WhiteSmoke, TabStop = false };
    private readonly TextBox _order = new();
    /// <summary>
    /// Order quantity, kept between 1 and 100000 and starting at 1.
    /// </summary>
    private readonly NumericUpDown _quantity = new() { Minimum = 1, Maximum = 100000, Value = 1 };
    /// <summary>
    /// This and the next radio button are placed in the same flow panel in the constructor, which
    /// makes them one exclusive group. The reseller choice is "Não" by default.
    /// </summary>
    private readonly RadioButton _reseller = new() { Text = "Sim", AutoSize = true };
    private readonly RadioButton _resellerNo = new() { Text = "Não", Checked = true, AutoSize = true };
    private readonly FlowLayoutPanel _resellerPanel = new() { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = Padding.Empty };
    /// <summary>
    /// Bleed in centimetres with one decimal place, from 0 to 1000, defaulting to 16.
    /// </summary>
    private readonly NumericUpDown _bleed = new() { DecimalPlaces = 1, Minimum = 0, Maximum = 1000, Value = 16 };
    private readonly CheckBox _artLine = new() { Text = "▣ Adicionar linha no tamanho da arte", Checked = true };
    private readonly CheckBox _resize = new() { Text = "↔\uFE0F Ajustar tamanho final da faixa", AutoSize = true };
    /// <summary>
    /// Final width and height of the faixa. Both have no explicit minimum and allow one decimal
    /// place. The constructor fills them from the Corel selection size when that call succeeds.
    /// </summary>
    private readonly NumericUpDown _width = new() { DecimalPlaces = 1, Maximum = 100000 };
    private readonly NumericUpDown _height = new() { DecimalPlaces = 1, Maximum = 100000 };
    private readonly Button _faixaExportSettings = new() { Text = "⚙\uFE0F Aproveitamento de material da faixa", AutoSize = false, Height = 36, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(14, 0, 8, 0), FlatStyle = FlatStyle.Flat };
    private readonly GroupBox _faixaResizeOptions = new() { Text = "↔\uFE0F Opções de ajuste da faixa", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    private readonly GroupBox _lonaBox = new() { Text = "Lona com reforço e ilhós — tamanho e marcações", AutoSize = true, Dock = DockStyle.Top };
    private readonly CheckBox _calculateStructure = new() { Text = "📐 Medidas e tubos", AutoSize = true };
    private readonly NumericUpDown _structureWidth = Measure(300m, 1m);
    private readonly NumericUpDown _structureHeight = Measure(100m, 1m);
    private readonly ComboBox _structureMeasurement = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _tube = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _tubeFace = Measure(3m, 0.1m);
    private readonly NumericUpDown _structureGap = Measure(2m, 0.5m);
    private readonly NumericUpDown _grommetSpacing = Measure(30m, 1m);
    private readonly NumericUpDown _grommetEdge = Measure(2m, 0.5m);
    private readonly Label _lonaResult = new() { AutoSize = true, ForeColor = Color.DarkSlateBlue, Padding = new Padding(0, 6, 0, 4) };
    private readonly CheckBox _lonaPanelize = new() { Text = "✂\uFE0F Fatiar lona para emenda", AutoSize = true };
    private readonly GroupBox _lonaStructureOptions = new() { Text = "📐 Opções de medidas e tubos", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    private readonly GroupBox _lonaPanelOptions = new() { Text = "✂\uFE0F Opções de emendas e sobreposição", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    private readonly ComboBox _lonaPanelDirection = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _lonaPanelSize = Measure(100m, 1m);
    private readonly NumericUpDown _lonaPanelOverlap = Measure(5m, 0.5m);
    private readonly ComboBox _lonaSeamGuide = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _lonaSeamGuideMark = Measure(1m, 0.5m);
    private readonly NumericUpDown _lonaSeamGuideSpacing = Measure(20m, 1m);
    private readonly Button _lonaSeamGuideColor = new() { Text = "Escolher cor", AutoSize = true, BackColor = Color.FromArgb(0, 92, 170), ForeColor = Color.White };
    private readonly CheckBox _export = new() { Text = "📤 Exportar arquivo", Checked = true };
    private readonly Panel _advancedBox = new() { AutoSize = true, Dock = DockStyle.Top, Visible = false };
    private readonly TableLayoutPanel _advancedLayout = new() { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
    private readonly CheckBox _convertCmyk = new() { Text = "🎨 Converter saída para CMYK", Checked = true, AutoSize = true };
    private readonly ComboBox _material = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _equipment = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _manageEquipment = new() { Text = "Equipamentos", AutoSize = true };
    private readonly Panel _equipmentFolderPanel = new() { AutoSize = true, Dock = DockStyle.Top, Visible = false };
    private readonly TextBox _equipmentPrintFolder = new() { ReadOnly = true };
    private readonly Button _browseEquipmentPrintFolder = new() { Text = "Escolher...", AutoSize = true };
    private readonly Button _customerLogo = new() { Text = "Logo/assinatura...", AutoSize = true };
    /// <summary>
    /// Starts with no folders and an empty profile list. The field is not readonly, so the
    /// equipment loading step can replace the whole object.
    /// </summary>
    private EquipmentSettings _equipmentSettings = new(null, null, null, null, null, new List<EquipmentProfile>());
    private readonly CheckBox _boundaryLine = new() { Text = "Contorno", AutoSize = true };
    /// <summary>
    /// Boundary line thickness, from 0.01 to 10 in steps of 0.05, defaulting to 0.2.
    /// </summary>
    private readonly NumericUpDown _boundaryThickness = new() { DecimalPlaces = 2, Minimum = 0.01m, Maximum = 10, Increment = 0.05m, Value = 0.2m };
    private readonly CheckBox _adhesivePanelize = new() { Text = "✂\uFE0F Fatiar adesivo em partes verticais", AutoSize = true };
    private readonly NumericUpDown _adhesivePanelWidth = Measure(100m, 1m);
    private readonly NumericUpDown _adhesiveOverlap = Measure(1m, 0.5m);
    private readonly ComboBox _adhesiveSeamGuide = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _adhesiveSeamGuideMark = Measure(1m, 0.5m);
    private readonly NumericUpDown _adhesiveSeamGuideSpacing = Measure(20m, 1m);
    private readonly Button _adhesiveSeamGuideColor = new() { Text = "Escolher cor", AutoSize = true, BackColor = Color.FromArgb(0, 92, 170), ForeColor = Color.White };
    private readonly NumericUpDown _cavaleteHorizontalBleed = Measure(5m, 0.5m);
    private readonly NumericUpDown _cavaleteVerticalBleed = Measure(5m, 0.5m);
    private readonly CheckBox _fabricShrink = new() { Text = "📏 Tecido / compensar encolhimento na calandra", AutoSize = true };
    private readonly NumericUpDown _fabricExtra = Measure(5m, 0.5m);
    private readonly NumericUpDown _fabricSideExtra = Measure(0m, 0.5m);
    private readonly CheckBox _fabricUseAi = new() { Text = "🤖 Usar IA para continuar imagem/textura", AutoSize = true };
    private readonly Button _configureAi = new() { Text = "Configurar IA", AutoSize = true };
    private readonly GroupBox _imageOptions = new() { Text = "🖼\uFE0F Opções para melhorar imagem", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    /// <summary>
    /// Upscale factor for image improvement, a whole number from 1 to 4. The default of 1 leaves
    /// the size unchanged.
    /// </summary>
    private readonly NumericUpDown _imageUpscaleFactor = new() { Minimum = 1, Maximum = 4, Increment = 1, Value = 1 };
    private readonly CheckBox _imageSmoothPixels = new() { Text = "Suavizar pixels/serrilhado", Checked = true, AutoSize = true };
    private readonly CheckBox _imageSharpen = new() { Text = "Aplicar nitidez final", Checked = true, AutoSize = true };
    private readonly CheckBox _imageReplaceOriginal = new() { Text = "Substituir/ocultar original no Corel", Checked = true, AutoSize = true };
    private readonly GroupBox _vectorizeOptions = new() { Text = "🧰 Opções para vetorizar imagem", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    /// <summary>
    /// Number of colours used when vectorizing, from 2 to 64, defaulting to 8. Smoothing below goes
    /// from 0 to 10 and defaults to 5.
    /// </summary>
    private readonly NumericUpDown _vectorizeColors = new() { Minimum = 2, Maximum = 64, Increment = 1, Value = 8 };
    private readonly NumericUpDown _vectorizeSmoothing = new() { Minimum = 0, Maximum = 10, Increment = 1, Value = 5 };
    private readonly CheckBox _vectorizeReduceNodes = new() { Text = "Reduzir nós / simplificar curvas", Checked = true, AutoSize = true };
    private readonly CheckBox _vectorizeRemoveBackground = new() { Text = "Remover fundo branco/transparente", Checked = true, AutoSize = true };
    private readonly CheckBox _vectorizePlaceBelow = new() { Text = "Criar cópia vetorizada abaixo da original", Checked = true, AutoSize = true };
    private readonly GroupBox _toolsOptions = new() { Text = "🧰 Ferramentas", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 6, 10, 10) };
    private readonly Button _toolImproveImage = new() { Text = "🖼\uFE0F Melhorar imagem", AutoSize = true, Height = 38 };
    private readonly Button _toolVectorizeImage = new() { Text = "🧰 Vetorizar imagem", AutoSize = true, Height = 38 };
    private readonly Button _toolIconLibrary = new() { Text = "⭐ Biblioteca de ícones", AutoSize = true, Height = 38 };
    /// <summary>
    /// Contour offset may be negative, down to -100, so the cut line can sit inside the artwork as
    /// well as outside it.
    /// </summary>
    private readonly NumericUpDown _contourOffset = new() { DecimalPlaces = 2, Minimum = -100, Maximum = 100, Increment = 0.1m };
    private readonly NumericUpDown _contourThickness = new() { DecimalPlaces = 2, Minimum = 0.01m, Maximum = 10, Increment = 0.05m, Value = 0.2m };
    private readonly CheckBox _contourFill = new() { Text = "🖊\uFE0F Linha de corte com preenchimento", AutoSize = true };
    private readonly ComboBox _outputFormat = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _labelOutput = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _cutMaterialWidth = Measure(160m, 1m);
    private readonly ComboBox _cutFinish = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly NumericUpDown _cutMaterialMaxHeight = Measure(0m, 10m);
    private readonly NumericUpDown _cutGap = Measure(1m, 0.5m);
    private readonly NumericUpDown _cutVerticalGap = Measure(1m, 0.5m);
    private readonly NumericUpDown _cutMargin = Measure(2m, 0.5m);
    private readonly NumericUpDown _cutMarginRight = Measure(2m, 0.5m);
    private readonly NumericUpDown _cutMarginTop = Measure(2m, 0.5m);
    private readonly NumericUpDown _cutMarginBottom = Measure(2m, 0.5m);
    /// <summary>
    /// Registration mark diameter, in whole steps from 3 to 20, defaulting to 4. The mark offset
    /// below goes from 1 to 100 and defaults to 15.
    /// </summary>
    private readonly NumericUpDown _cutMarkDiameter = new() { DecimalPlaces = 0, Minimum = 3, Maximum = 20, Increment = 1, Value = 4 };
    private readonly NumericUpDown _cutMarkOffset = new() { DecimalPlaces = 1, Minimum = 1, Maximum = 100, Increment = 1, Value = 15 };
    private readonly CheckBox _cutCenterOnMaterial = new() { Text = "🎯 Centralizar conjunto na largura do material", Checked = true, AutoSize = true };
    private readonly CheckBox _cutAutoPages = new() { Text = "📄 Gerar páginas/pranchas automaticamente", Checked = true, AutoSize = true };
    private readonly CheckBox _cutGeneratePrint = new() { Text = "🖨\uFE0F Gerar arquivo de impressão", Checked = true, AutoSize = true };
    private readonly CheckBox _cutGenerateDxf = new() { Text = "📐 Gerar DXF de corte/refile", Checked = true, AutoSize = true };
    private readonly CheckBox _cutIncludeMarksInDxf = new() { Text = "● Incluir marcas de registro no DXF", AutoSize = true };
    private readonly CheckBox _cutOptimizeAll = new() { Text = "🧩 Otimizar artes dentro da largura da mídia", Checked = true, AutoSize = true };
    private readonly CheckBox _cutAllowRotation = new() { Text = "↻ Permitir rotação automática para encaixar melhor", Checked = true, AutoSize = true };
    /// <summary>
    /// Number of copies for the cutting table layout, from 1 to 10000.
    /// </summary>
    private readonly NumericUpDown _cutDuplicateQuantity = new() { Minimum = 1, Maximum = 10000, Value = 1 };
    private readonly CheckBox _cutExtraMarks = new() { Text = "● Marcas de registro adicionais no comprimento", AutoSize = true };
    private readonly NumericUpDown _cutExtraMarkSpacing = Measure(100m, 5m);
    private readonly CheckBox _cutHalfCut = new() { Text = "✂\uFE0F Adicionar linha de corte 2", AutoSize = true };
    /// <summary>
    /// The second cut line defaults to an offset of -0.5 and the first to +1. Their button colours
    /// start as red and black, which keeps the two lines apart in the output.
    /// </summary>
    private readonly NumericUpDown _cutHalfCutOffset = new() { DecimalPlaces = 2, Minimum = -100, Maximum = 100, Increment = 0.1m, Value = -0.5m };
    private readonly CheckBox _cutTotalCut = new() { Text = "✂\uFE0F Adicionar linha de corte 1", Checked = true, AutoSize = true };
    private readonly NumericUpDown _cutTotalCutOffset = new() { DecimalPlaces = 2, Minimum = -100, Maximum = 100, Increment = 0.1m, Value = 1 };
    private readonly Button _cutTotalCutColor = new() { Text = "Escolher cor", AutoSize = true, BackColor = Color.Black, ForeColor = Color.White };
    private readonly Button _cutHalfCutColor = new() { Text = "Escolher cor", AutoSize = true, BackColor = Color.Red, ForeColor = Color.White };
    private readonly Button _cutImportFiles = new() { Text = "📁 Adicionar arquivos...", AutoSize = true };
    private readonly TextBox _cutDxfFolder = new();
    private readonly Button _browseDxfFolder = new() { Text = "Escolher...", AutoSize = true };
    private readonly Panel _cutDxfFolderPanel = new() { Height = 31 };
    /// <summary>
    /// Export resolution, from 100 to 1200 DPI in steps of 50, starting at 150.
    /// </summary>
    private readonly NumericUpDown _dpi = new() { Minimum = 100, Maximum = 1200, Value = 150, Increment = 50 };
    private readonly TextBox _folder = new();
    private readonly Button _browseFolder = new() { Text = "Escolher...", AutoSize = true };
    private readonly Button _run = new() { Text = "Executar fechamento", Height = 42 };
    private readonly Button _prepareCutTable = new() { Text = "PREPARAR MESA", Height = 42, Visible = false };
    private readonly Button _exportContour = new() { Text = "Exportar", Height = 42, Visible = false };
    /// <summary>
    /// Initial status text. The handler on status text changes hides the progress bar only when the
    /// text mentions completion or waiting for upload.
    /// </summary>
    private readonly Label _status = new() { Text = "Licença válida", AutoSize = true, ForeColor = Color.SeaGreen };
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 100, Value = 0, Height = 6, Style = ProgressBarStyle.Continuous };
    private readonly CheckBox _spellCheck = new() { Text = "Revisão ortográfica", Checked = true, AutoSize = true };
    private readonly CheckBox _preview = new() { Text = "Prévia de exportação", Checked = false, AutoSize = true };
    private readonly CheckBox _cutTableToggle = new() { Text = "🧱 Mesa de corte", AutoSize = true };
    private readonly FlowLayoutPanel _quickOptions = new() { AutoSize = false, Height = 36, Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 6, 0, 4) };
    private readonly GroupBox _adhesiveOptions = new() { Text = "✂\uFE0F Opções do fatiamento", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    private readonly GroupBox _fabricOptions = new() { Text = "📏 Opções da compensação de tecido", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    private readonly GroupBox _cutTableOptions = new() { Text = "🧱 Opções da mesa de corte", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    private readonly GroupBox _contourOptions = new() { Text = "✂\uFE0F Opções do corte de contorno", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    private readonly GroupBox _customBleedOptions = new() { Text = "📐 Opções da sobra personalizada", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10, 4, 10, 8) };
    /// <summary>
    /// Collects controls that matter only when structure calculation applies. The list is filled
    /// outside the constructor.
    /// </summary>
    private readonly List<Control> _structureOnlyControls = new();
    private readonly LinkLabel _ad = new() { AutoSize = false, Dock = DockStyle.Fill, Visible = false, LinkColor = Color.FromArgb(32, 91, 160), ActiveLinkColor = Color.FromArgb(22, 67, 120), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.White, Padding = new Padding(12, 8, 12, 8) };
    private readonly PictureBox _adBanner = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Visible = false, Cursor = Cursors.Hand, BackColor = Color.White };
    private readonly Panel _adPanel = new() { Visible = false, Height = 96, BackColor = Color.White };
    private readonly Panel _adPopup = new() { Visible = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
    private readonly Button _closeAdPopup = new() { Text = "×", FlatStyle = FlatStyle.Flat, Width = 28, Height = 24 };
    private readonly Panel _newsBadge = new() { Visible = false, Height = 28, Width = 190, Cursor = Cursors.Hand };
    private readonly Label _newsText = new() { Text = "✉\uFE0F Mensagens", AutoSize = true, ForeColor = Color.FromArgb(60, 85, 130), Cursor = Cursors.Hand };
    /// <summary>
    /// Red count badge beside the messages label. It starts at "1" and is hidden together with its
    /// badge panel until shown.
    /// </summary>
    private readonly Label _newsCount = new() { Text = "1", AutoSize = false, Width = 26, Height = 20, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = Color.Crimson, Cursor = Cursors.Hand };
    private List<InAppAd> _advertisements = new();
    /// <summary>
    /// 69 cm is the default for the smaller side of a standard faixa; the faixa export rule dialog
    /// and the saved production preferences change it.
    /// </summary>
    private decimal _faixaStandardMinorSide = 69m;

    /// <summary>
    /// Builds the whole window in a fixed order. Features and finish lists are computed first, then
    /// the window size, then the controls and handlers. The layout comes next, and saved folders,
    /// equipment and the Corel selection size are loaded last. Later steps read controls and lists
    /// that earlier steps fill.
    /// </summary>
    public MainForm(CorelService corel, LicenseClient license, IReadOnlyList<string> licensedFeatures, string companyName) {
        _corel = corel;
        _license = license;
        // Messages already seen are loaded per license server address, so seen state is kept
        // separate for each server.
        _seenMessages = LoadSeenMessages(_license.ApiBaseUrl);
        // Feature keys are compared ignoring case, so "Visual.Faixa" and "visual.faixa" count as
        // the same license.
        _features = new HashSet<string>(licensedFeatures, StringComparer.OrdinalIgnoreCase);
        // With no licensed features at all, banner and faixa are granted as a default. A license
        // with an empty list still sees the "Banner com bolsa" and "Faixa com acabamento"
        // finishes.
        if (_features.Count == 0) { _features.Add("visual.banner"); _features.Add("visual.faixa"); }
        // Only finishes whose feature key is licensed are kept, sorted by label with the current
        // culture and case ignored. This sorted order is the order of the product drop-down.
        _availableFinishes = _finishTypes.Where(item => _features.Contains(item.Feature)).OrderBy(item => item.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The plain-artwork entry for the cutting table is added before the sorted ones. It uses
        // the cutting-table key rather than the adhesive key and is not filtered by license here.
        _availableCutFinishes.Add(("Arte sem acabamento", ProductType.Adesivo, "visual.mesa_corte"));
        _availableCutFinishes.AddRange(_finishTypes.Where(item => item.Type is ProductType.Banner or ProductType.Faixa or ProductType.Lona or ProductType.Cavalete).Where(item => _features.Contains(item.Feature)).OrderBy(item => item.Label, StringComparer.CurrentCultureIgnoreCase));
        Text = "BelteNex APP " + AppVersion();
        var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Width is the working area minus 100, kept between 455 and 600. A 1366-pixel-wide screen
        // gives 1266, capped to 600. A 500-pixel screen gives 400, raised to 455.
        Width = Math.Min(600, Math.Max(455, workingArea.Width - 100));
        // Height follows the same rule with a margin of 90, between 455 and 640. A 768-pixel-high
        // screen gives 678, capped to 640.
        Height = Math.Min(640, Math.Max(455, workingArea.Height - 90));
        // The minimum size is 430 by 420 but shrinks to 20 pixels less than the working area on
        // small screens. This keeps the minimum from exceeding the maximum set on the next line.
        MinimumSize = new Size(Math.Min(430, workingArea.Width - 20), Math.Min(420, workingArea.Height - 20));
        MaximumSize = new Size(workingArea.Width, workingArea.Height);
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.5f);
        _product.Items.AddRange(_availableFinishes.Select(item => item.Label).ToArray());
        // Selects the first label in the sorted list. The product change handler is attached only
        // later in the constructor, so this first selection does not trigger it.
        _product.SelectedIndex = 0;
        _companyName.Text = companyName;
        // Options tied to unlicensed features are disabled. Spell checking and the cutting-table
        // toggle then say "(upgrade)" in their text. Preview always starts unchecked, even when
        // licensed.
        _spellCheck.Enabled = _features.Contains("review.spelling"); _spellCheck.Checked = _features.Contains("review.spelling"); _spellCheck.Text = _spellCheck.Checked ? "Revisão ortográfica" : "Revisão ortográfica (upgrade)"; _preview.Enabled = _features.Contains("preview.production"); _preview.Checked = false; _cutTableToggle.Enabled = _features.Contains("visual.mesa_corte"); if (!_cutTableToggle.Enabled) _cutTableToggle.Text = "🧱 Mesa de corte (upgrade)";
        // The accordion options, the faixa settings button, the lona, advanced and
        // equipment-folder panels are set up before the preference handlers are registered. Saved
        // production preferences are loaded last, once those controls exist.
        ConfigureAccordionOption(_cutTableToggle); ConfigureAccordionOption(_adhesivePanelize); ConfigureAccordionOption(_fabricShrink); ConfigureAccordionOption(_resize); ConfigurePlainActionButton(_faixaExportSettings); ConfigureLonaBox(); ConfigureAdvancedBox(); ConfigureEquipmentFolderPanel(); RegisterProductionPreferenceHandlers(); LoadProductionPreferences();
        _browseFolder.Click += (_, _) => {
            // The folder dialog opens at the current export folder when it exists, otherwise at
            // the desktop.
            var chosen = ChooseFolderWithExplorer(Directory.Exists(_folder.Text) ? _folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Escolha a pasta de exportação");
            // A null result means the dialog was cancelled, and the export folder stays unchanged.
            // The chosen folder is also stored as the selected equipment's print folder.
            if (chosen is not null) { _folder.Text = chosen; SaveSelectedEquipmentFolders(printFolder: chosen); }
        };
        // The DXF dialog starts at the DXF folder, then the export folder, then the desktop,
        // whichever exists first. Only the DXF folder of the equipment is saved.
        _browseDxfFolder.Click += (_, _) => { var chosen = ChooseFolderWithExplorer(Directory.Exists(_cutDxfFolder.Text) ? _cutDxfFolder.Text : Directory.Exists(_folder.Text) ? _folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Escolha a pasta do DXF"); if (chosen is not null) { _cutDxfFolder.Text = chosen; SaveSelectedEquipmentFolders(dxfFolder: chosen); } };
        // Changing the equipment applies its settings and remembers the choice.
        _equipment.SelectedIndexChanged += (_, _) => ApplySelectedEquipment(remember: true);
        _manageEquipment.Click += (_, _) => ManageEquipmentProfiles();
        _customerLogo.Click += (_, _) => ConfigureCustomerLogo(); _configureAi.Click += (_, _) => ConfigureOpenAiKey();
        _export.CheckedChanged += (_, _) => UpdateEnabledState();
        var productHelp = new ToolTip { AutomaticDelay = 250, AutoPopDelay = 9000, InitialDelay = 250, ReshowDelay = 100 };
        productHelp.SetToolTip(_boundaryLine, "Adiciona uma linha fina no limite da arte para facilitar recorte em artes com fundo branco.");
        productHelp.SetToolTip(_spellCheck, "Verifica possíveis erros de texto antes do fechamento.");
        productHelp.SetToolTip(_preview, "Mostra uma prévia antes de exportar o arquivo.");
        productHelp.SetToolTip(_resellerPanel, "Quando Sim, oculta o nome da sua gráfica e usa identificação neutra no fechamento.");
        productHelp.SetToolTip(_reseller, "Oculta o nome da sua gráfica no fechamento.");
        productHelp.SetToolTip(_resellerNo, "Mantém o nome da sua gráfica no fechamento.");
        _resellerPanel.Controls.Add(_reseller);
        _resellerPanel.Controls.Add(_resellerNo);
        // Suggesting a size from the document name runs only when the box is being checked and a
        // suggested size is not already being applied. That flag prevents this handler from
        // re-entering itself. Product defaults are refreshed on every change.
        _resize.CheckedChanged += (_, _) => { if (!_applyingSuggestedSize && _resize.Checked) TrySuggestFinalSizeFromDocumentName(); UpdateProductDefaults(); };
        _faixaExportSettings.Click += (_, _) => ConfigureFaixaExportRule();
        _run.Click += RunClick; _prepareCutTable.Click += PrepareSecondaryActionClick; _exportContour.Click += ExtraActionClick;
        _cutImportFiles.Click += ImportCutTableFilesClick;
        _toolImproveImage.Click += ImproveImageClick; _toolVectorizeImage.Click += VectorizeImageClick; _toolIconLibrary.Click += IconLibraryClick;
        // Three columns: fixed 180-pixel labels, a stretching field column and an auto-sized
        // column for buttons such as "Escolher...".
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 8), AutoScroll = true, ColumnCount = 3, RowCount = 20 };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // Each row gets a caption in the first column, a field and an optional button.
        AddRow(form,0,"Nome da sua gráfica",_companyName,null); AddRow(form,1,"Tipo de acabamento",_product,null); AddRow(form,2,"Número do pedido",_order,null); AddRow(form,3,"Material",_material,null); AddRow(form,4,"Quantidade",_quantity,null); AddRow(form,5,"Sobra (cm)",_bleed,null);
        form.Controls.Add(_artLine,1,6); form.SetColumnSpan(_artLine,2);
        // The lona box spans all three columns so its own layout can use the full width.
        form.Controls.Add(_lonaBox,0,10); form.SetColumnSpan(_lonaBox,3);
        form.Controls.Add(_export,1,12);
        AddRow(form,13,"Formato de exportação",_outputFormat,null); AddRow(form,14,"Resolução (DPI)",_dpi,null); AddRow(form,15,"Pasta de exportação",_folder,_browseFolder);
        AddRow(form,16,"Equipamento de saída",_equipment,_manageEquipment);
        form.Controls.Add(_equipmentFolderPanel,1,17); form.SetColumnSpan(_equipmentFolderPanel,2);
        AddRow(form,18,"Revendedor",_resellerPanel,null); form.Controls.Add(_advancedBox,0,19); form.SetColumnSpan(_advancedBox,3);
        var licenseActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        form.Controls.Add(licenseActions, 0,21); form.SetColumnSpan(licenseActions,3);
        var modules = new Button { Text = "Módulos habilitados", AutoSize = true, Height = 28 }; modules.Click += (_, _) => { using var dialog = new ModulesForm(_features); dialog.ShowDialog(this); };
        var plan = new Button { Text = "Plano / Upgrade", AutoSize = true, Height = 28 };
        // "/cliente" starts with a slash, so resolving it against the license API address replaces
        // that address's path and keeps its scheme and host. The page opens in the default browser
        // through the shell.
        plan.Click += (_, _) => Process.Start(new ProcessStartInfo(new Uri(new Uri(_license.ApiBaseUrl), "/cliente").ToString()) { UseShellExecute = true });
        var deactivate = new Button { Text = "Desativar licença neste computador", AutoSize = true, Height = 28 };
        // Deactivation runs only after the user confirms. The server's message is shown with an
        // information or warning icon depending on the result. The window closes only when
        // deactivation was allowed.
        deactivate.Click += async (_, _) => { if (MessageBox.Show("Deseja realmente desativar a licença neste computador?\n\nDepois disso, este computador não poderá exportar até ativar novamente ou ser liberado pelo administrador.", "Desativar licença", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return; var deactivation = await _license.DeactivateThisComputerAsync(); MessageBox.Show(deactivation.Message, "BelteNex — Licença", MessageBoxButtons.OK, deactivation.Allowed ? MessageBoxIcon.Information : MessageBoxIcon.Warning); if (deactivation.Allowed) Close(); };
        // A chosen print folder also becomes the export folder. It is saved for the selected
        // equipment, and the folder panel is refreshed with the equipment list's current
        // visibility.
        _browseEquipmentPrintFolder.Click += (_, _) => { var chosen = ChooseFolderWithExplorer(Directory.Exists(_equipmentPrintFolder.Text) ? _equipmentPrintFolder.Text : Directory.Exists(_folder.Text) ? _folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Escolha a pasta de impressão do equipamento"); if (chosen is not null) { _equipmentPrintFolder.Text = chosen; _folder.Text = chosen; SaveSelectedEquipmentFolders(chosen); UpdateEquipmentFolderPanel(_equipment.Visible); } };
        // The variable now points to a new horizontal panel. This second panel, holding the plan,
        // modules and deactivate buttons, is the one later placed in the footer.
        licenseActions = new FlowLayoutPanel { AutoSize = false, Height = 32, FlowDirection = FlowDirection.LeftToRight, WrapContents = false }; licenseActions.Controls.Add(plan); licenseActions.Controls.Add(modules); licenseActions.Controls.Add(deactivate);
        _adPanel.Controls.Add(_adBanner); _adPanel.Controls.Add(_ad); _adPopup.Controls.Add(_adPanel); _adPopup.Controls.Add(_closeAdPopup);
        _newsBadge.Controls.Add(_newsText); _newsBadge.Controls.Add(_newsCount);
        // The badge panel, its label and its counter all open messages, so a click anywhere on the
        // badge works.
        _newsBadge.Click += async (_, _) => await OpenNewsFromBadgeAsync(); _newsText.Click += async (_, _) => await OpenNewsFromBadgeAsync(); _newsCount.Click += async (_, _) => await OpenNewsFromBadgeAsync();
        _closeAdPopup.Click += (_, _) => { _adPopup.Visible = false; UpdateAdvertisingVisibility(); };
        // The status text is trimmed and lowercased before checking. Any text containing
        // "concluídas" or "aguardando upload" hides the progress bar and resets it to 0. Every
        // other text shows the bar again.
        var footer = new Panel { Dock = DockStyle.None, AutoSize = false, Height = 90, BackColor = SystemColors.Control }; var separator = new Panel { Height = 1, BackColor = Color.FromArgb(215, 224, 232) }; var statusPanel = new Panel { BorderStyle = BorderStyle.FixedSingle, Height = 42, BackColor = Color.White }; statusPanel.Controls.Add(_status); statusPanel.Controls.Add(_progress); _status.TextChanged += (_, _) => { var message = _status.Text.Trim().ToLowerInvariant(); var completed = message.Contains("concluídas") || message.Contains("aguardando upload"); _progress.Visible = !completed; if (completed) _progress.Value = 0; };
        _run.Dock = DockStyle.None; footer.Controls.Add(separator); footer.Controls.Add(_prepareCutTable); footer.Controls.Add(_run); footer.Controls.Add(_exportContour); footer.Controls.Add(statusPanel); footer.Controls.Add(licenseActions);
        form.Dock = DockStyle.None;
        var topBar = new Panel { Dock = DockStyle.None, Height = 30, BackColor = SystemColors.Control };
        topBar.Controls.Add(_newsBadge);
        // The footer and top bar are brought to the front so they stay above the scrolling form.
        // The layout refresh delegate is stored for use outside the constructor.
        Controls.Add(form); Controls.Add(footer); Controls.Add(topBar); Controls.Add(_adPopup); footer.BringToFront(); topBar.BringToFront(); _refreshLayout = UpdateFormLayout;
        // Attached after the initial selection, so only later product changes run this handler.
        _product.SelectedIndexChanged += OnProductChanged;
        // Every client size change recomputes the responsive layout before placing the panels.
        ClientSizeChanged += (_,_) => { UpdateResponsiveLayout(); UpdateFormLayout(); };
        SubscribeDpiChanged();
        // The layout is recomputed when the window is first shown, because its final size and DPI
        // are known only then.
        Shown += (_, _) => { UpdateResponsiveLayout(); UpdateFormLayout(); };
        _ad.LinkClicked += (_,_) => OpenAdvertisement(); _adBanner.Click += (_, _) => OpenAdvertisement(); UpdateFormLayout();
        // The default export folder is set after preferences and before equipment settings load. A
        // selected equipment can then change it.
        _folder.Text = DefaultExportFolder();
        LoadEquipmentSettings();
        // Seeds the faixa and structure sizes from the current Corel selection, each clamped into
        // its control's range. Any failure of the Corel call or of these assignments is ignored,
        // and fields not yet set keep their defaults.
        try { var size = _corel.GetSelectionSize(); _width.Value = Clamp(size.WidthCm, _width); _height.Value = Clamp(size.HeightCm, _height); _structureWidth.Value = Clamp(size.WidthCm, _structureWidth); _structureHeight.Value = Clamp(size.HeightCm, _structureHeight); } catch { }
        // Applies product defaults last, once sizes, folders and preferences are in place.
        UpdateProductDefaults();
    }

}
