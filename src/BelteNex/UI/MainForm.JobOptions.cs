/*
 * Builds the immutable JobOptions record for a production job from the form's current control
 * values, and holds the mode checks that decide which options apply. CreateOptions reads the mode
 * properties, such as IsLonaPanelizeMode and IsCutTableMode, which derive from the selected
 * product and finish label. CreateOptions also uses the helpers SeamGuideFromIndex, CutTableFinish
 * and CutColorPayload to turn combo-box indexes and button colors into option values. Two dialogs
 * sit alongside it: ChooseCutColor recolors a color button and saves preferences, and
 * ConfigureOpenAiKey edits the AI key held by OpenAiKeyStore.
 */
using BelteNex.Corel;
using System.Drawing;
using System.Windows.Forms;

namespace BelteNex.UI;
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Snapshot of the UI taken at call time; every value is read fresh, so later control changes
    /// do not affect an already built JobOptions.
    /// </summary>
    private JobOptions CreateOptions(ProductType product, bool exportEachCopy = false)
    {
        // Structure calculation applies only to Lona outside seam-overlap panelization and
        // cut-table mode, and only when its checkbox is ticked. When false, structure sizes are
        // passed as null and tube face and gap as 0.
        var structure = product == ProductType.Lona && !IsLonaPanelizeMode && !IsCutTableMode && _calculateStructure.Checked;
        // Options that do not fit the product get neutral values: null for unused sizes, 0 for
        // unused spacings, or a 0.2 contour thickness. Export counts as on whenever its checkbox
        // is hidden. Material index 1 and any unmapped index give Adesivo. For output format,
        // index 1 is Pdf, 2 is Tiff, and anything else is Jpeg. In cut-table mode the duplicate
        // count comes from the main quantity. The customer logo is left out (null) for resellers.
        return new JobOptions(product, _order.Text.Trim(), (int)_quantity.Value, _reseller.Checked, (double)_bleed.Value,
            (!_export.Visible) || _export.Checked, (int)_dpi.Value, _folder.Text, _artLine.Checked,
            product == ProductType.Faixa && _resize.Checked ? (double)_width.Value : null,
            product == ProductType.Faixa && _resize.Checked ? (double)_height.Value : null,
            structure ? (double)_structureWidth.Value : null, structure ? (double)_structureHeight.Value : null,
            structure ? (double)_tubeFace.Value : 0, structure ? (double)_structureGap.Value : 0,
            _structureMeasurement.SelectedIndex == 1 ? StructureMeasurementMode.External : StructureMeasurementMode.Internal,
            product == ProductType.Lona ? (double)_grommetSpacing.Value : 0, product == ProductType.Lona ? (double)_grommetEdge.Value : 0,
            _companyName.Text.Trim(), structure,
            LonaCornerReinforcementMarks: false, LonaCornerReinforcementSpacingCentimeters: 5,
            exportEachCopy,
            0,
            0,
            (product is ProductType.Adesivo or ProductType.Etiqueta || product == ProductType.Imagem) && _convertCmyk.Checked,
            product == ProductType.Etiqueta ? (double)_contourOffset.Value : 0, product == ProductType.Etiqueta ? (double)_contourThickness.Value : 0.2,
            product == ProductType.Etiqueta && _contourFill.Checked,
            _outputFormat.SelectedIndex == 1 ? ProductionFormat.Pdf : _outputFormat.SelectedIndex == 2 ? ProductionFormat.Tiff : ProductionFormat.Jpeg,
            _labelOutput.SelectedIndex == 1 ? LabelOutputMode.ArtworkAndCutSeparate : LabelOutputMode.ArtworkAndCutTogether,
            _material.SelectedIndex switch { 0 => NoFinishMaterial.Lona, 2 => NoFinishMaterial.VinilTransparente, 3 => NoFinishMaterial.VinilPerfurado, 4 => NoFinishMaterial.LonaBacklight, 5 => NoFinishMaterial.LonaFrontlight, 6 => NoFinishMaterial.LonaBlackout, 7 => NoFinishMaterial.Tecido, 8 => NoFinishMaterial.Papel, 9 => NoFinishMaterial.Outro, _ => NoFinishMaterial.Adesivo }, product == ProductType.Adesivo && _boundaryLine.Checked, (double)_boundaryThickness.Value,
            product == ProductType.Cavalete ? (double)_cavaleteHorizontalBleed.Value : null, product == ProductType.Cavalete ? (double)_cavaleteVerticalBleed.Value : null,
            _cutDxfFolder.Text, (double)_cutMaterialWidth.Value, (double)_cutMaterialMaxHeight.Value, (double)_cutGap.Value, (double)_cutVerticalGap.Value, (double)_cutMargin.Value,
            (double)_cutMarginRight.Value, (double)_cutMarginTop.Value, (double)_cutMarginBottom.Value, (double)_cutMarkDiameter.Value, (double)_cutMarkOffset.Value,
            _cutCenterOnMaterial.Checked, _cutAutoPages.Checked, _cutGeneratePrint.Checked, _cutGenerateDxf.Checked, _cutIncludeMarksInDxf.Checked,
            _cutOptimizeAll.Checked, _cutAllowRotation.Checked, product == ProductType.MesaCorte ? (int)_quantity.Value : (int)_cutDuplicateQuantity.Value,
            _cutExtraMarks.Checked, (double)_cutExtraMarkSpacing.Value,
            _cutHalfCut.Checked, (double)_cutHalfCutOffset.Value, CutColorPayload(_cutHalfCutColor.BackColor),
            _cutTotalCut.Checked, (double)_cutTotalCutOffset.Value, CutColorPayload(_cutTotalCutColor.BackColor),
            CutTableFinish(),
            product is ProductType.Adesivo or ProductType.Lona && _fabricShrink.Checked, (double)_fabricExtra.Value,
            product is ProductType.Adesivo or ProductType.Lona ? (double)_fabricSideExtra.Value : 0,
            false,
            IsAdhesivePanelizeMode, (double)_adhesivePanelWidth.Value, (double)_adhesiveOverlap.Value,
            IsLonaPanelizeMode, _lonaPanelDirection.SelectedIndex == 1 ? PanelDirection.Vertical : PanelDirection.Horizontal,
            (double)_lonaPanelSize.Value, (double)_lonaPanelOverlap.Value,
            product switch { ProductType.Adesivo => SeamGuideFromIndex(_adhesiveSeamGuide.SelectedIndex), ProductType.Lona => SeamGuideFromIndex(_lonaSeamGuide.SelectedIndex), _ => SeamGuideMode.None },
            (double)(product == ProductType.Lona ? _lonaSeamGuideMark.Value : _adhesiveSeamGuideMark.Value),
            (double)(product == ProductType.Lona ? _lonaSeamGuideSpacing.Value : _adhesiveSeamGuideSpacing.Value),
            product == ProductType.Lona ? CutColorPayload(_lonaSeamGuideColor.BackColor) : CutColorPayload(_adhesiveSeamGuideColor.BackColor),
            (int)_imageUpscaleFactor.Value, _imageSmoothPixels.Checked, _imageSharpen.Checked, _imageReplaceOriginal.Checked,
            (int)_vectorizeColors.Value, (int)_vectorizeSmoothing.Value, _vectorizeReduceNodes.Checked,
            _vectorizeRemoveBackground.Checked, _vectorizePlaceBelow.Checked,
            _reseller.Checked ? null : _equipmentSettings.CustomerLogoPath,
            _equipmentSettings.BrandLogoPath);
    }

    /// <summary>
    /// Maps seam-guide combo indexes 1 to 3 onto modes; 0, -1 or any other index means no guide.
    /// </summary>
    private static SeamGuideMode SeamGuideFromIndex(int index) => index switch
    {
        1 => SeamGuideMode.ShortMark,
        2 => SeamGuideMode.Dotted,
        3 => SeamGuideMode.SolidLine,
        _ => SeamGuideMode.None
    };

    /// <summary>
    /// Clamps the product combo index into the finish list's range, so index -1 reads entry 0 and
    /// index 7 with three finishes reads entry 2.
    /// </summary>
    private string SelectedFinishName =>
        _availableFinishes[Math.Max(0, Math.Min(_product.SelectedIndex, _availableFinishes.Count - 1))].Label;

    private bool IsCutTableMode => SelectedProduct == ProductType.MesaCorte;

    /// <summary>
    /// The finish is matched by its display label, ignoring case, so renaming that label changes
    /// which mode is detected.
    /// </summary>
    private bool IsSeamOverlapFinish =>
        string.Equals(SelectedFinishName, "Emendas e sobreposição", StringComparison.OrdinalIgnoreCase);

    private bool IsNoFinishSelected =>
        string.Equals(SelectedFinishName, "Arte sem acabamento", StringComparison.OrdinalIgnoreCase);

    private bool IsAdhesiveFinishSelected => SelectedProduct == ProductType.Adesivo && !IsNoFinishSelected;

    /// <summary>
    /// Always false, so CreateOptions never requests adhesive panelization.
    /// </summary>
    private bool IsAdhesivePanelizeMode => false;

    /// <summary>
    /// Seam-overlap finishes panelize only outside cut-table mode.
    /// </summary>
    private bool IsLonaPanelizeMode => IsSeamOverlapFinish && !IsCutTableMode;

    private bool IsImageOptimizeMode => SelectedProduct == ProductType.Imagem;

    private bool IsVectorizeMode => SelectedProduct == ProductType.Vetorizar;

    private bool IsFabricCompensationMode => false;

    /// <summary>
    /// The "is" pattern binds before &amp;&amp;, so this reads as: product is Lona, Adesivo or
    /// Cavalete, and not cut-table mode.
    /// </summary>
    private bool IsVisualFinishPreviewMode => SelectedProduct is ProductType.Lona or ProductType.Adesivo or ProductType.Cavalete && !IsCutTableMode;

    /// <summary>
    /// Outside cut-table mode the finish is the product itself. In cut-table mode it is the chosen
    /// cut finish's type, with an unselected index (-1) clamped to the first entry.
    /// </summary>
    private ProductType CutTableFinish() =>
        SelectedProduct != ProductType.MesaCorte
            ? SelectedProduct
            : _availableCutFinishes[Math.Max(0, _cutFinish.SelectedIndex)].Type;

    /// <summary>
    /// Serializes a color as decimal "R,G,B" with alpha dropped; pure red gives "255,0,0".
    /// </summary>
    private static string CutColorPayload(Color color) => $"{color.R},{color.G},{color.B}";

    private void ChooseCutColor(Button button)
    {
        using var dialog = new ColorDialog { Color = button.BackColor, FullOpen = true };
        // Cancelling leaves the button color unchanged and skips saving preferences.
        if (dialog.ShowDialog() != DialogResult.OK) return;

        button.BackColor = dialog.Color;
        // Picks contrasting caption text: a dark choice (brightness below 0.5) gets white text, a
        // light one gets black.
        button.ForeColor = dialog.Color.GetBrightness() < .5f ? Color.White : Color.Black;
        // Persists right away so the new color survives without a separate save action.
        SaveProductionPreferences();
    }

    /// <summary>
    /// Modal dialog built in code. A blank key on save clears the stored key instead of saving an
    /// empty value.
    /// </summary>
    private void ConfigureOpenAiKey()
    {
        var store = new BelteNex.Security.OpenAiKeyStore();
        using var form = new Form
        {
            Text = "Configurar IA",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(470, 210)
        };
        var label = new Label
        {
            Text = "Informe sua propria chave da OpenAI. O custo de uso da IA fica na conta/API configurada pelo usuario.",
            AutoSize = false,
            Width = 430,
            Height = 44,
            Left = 18,
            Top = 14
        };
        // The field starts masked and prefilled with any stored key; a null load becomes an empty
        // box.
        var key = new TextBox
        {
            Left = 18,
            Top = 70,
            Width = 430,
            UseSystemPasswordChar = true,
            Text = store.Load() ?? ""
        };
        var show = new CheckBox { Text = "Mostrar chave", AutoSize = true, Left = 18, Top = 102 };
        var save = new Button { Text = "Salvar", Width = 110, Left = 218, Top = 152, DialogResult = DialogResult.OK };
        var clear = new Button { Text = "Apagar chave", Width = 110, Left = 98, Top = 152 };
        var cancel = new Button { Text = "Cancelar", Width = 110, Left = 338, Top = 152, DialogResult = DialogResult.Cancel };

        show.CheckedChanged += (_, _) => key.UseSystemPasswordChar = !show.Checked;
        // The clear button has no DialogResult, so it removes the stored key at once and leaves
        // the dialog open. The key stays deleted even if the user then cancels.
        clear.Click += (_, _) =>
        {
            store.Clear();
            key.Clear();
            MessageBox.Show("Chave apagada deste computador.", "Configurar IA", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        form.Controls.AddRange(new Control[] { label, key, show, clear, save, cancel });
        form.AcceptButton = save;
        form.CancelButton = cancel;

        // Both Save and Enter (AcceptButton) return OK. Cancel, Escape, or closing the window
        // returns without writing anything.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var value = key.Text.Trim();
        // The value was already trimmed, so whitespace-only input also counts as removal.
        if (string.IsNullOrWhiteSpace(value))
        {
            store.Clear();
            MessageBox.Show("Chave de IA removida.", "Configurar IA", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        store.Save(value);
        MessageBox.Show("Chave de IA salva com protecao do Windows.", "Configurar IA", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
