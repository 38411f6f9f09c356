/*
 * Persists the main window's production settings and runs its contour-cut, export and
 * spelling-review actions. LoadProductionPreferences copies stored values into the controls while
 * _loadingProductionPreferences is raised, so the change handlers wired by
 * RegisterProductionPreferenceHandlers do not write a half-loaded state back. After loading, each
 * wired edit saves the whole preference record again. The faixa dialog edits two fields that the
 * save path also reads, then refreshes the size suggestion. The contour actions revalidate the
 * license before calling the Corel wrapper, keep the run buttons disabled until they finish and
 * report progress through SetProgress.
 */
using BelteNex.Corel;
using BelteNex.Licensing;

namespace BelteNex.UI;

sealed partial class MainForm : Form
{
    /// <summary>
    /// Nothing changes unless the dialog closes with Salvar; only then are the label, the stored
    /// preferences and the size suggestion refreshed.
    /// </summary>
    void ConfigureFaixaExportRule()
    {
        using var form = new Form
        {
            Text = "Padrão de exportação da faixa",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ClientSize = new Size(440, 205),
            Font = Font
        };
        var enabled = new CheckBox
        {
            Text = "Usar medida padrão para aproveitamento do material",
            Checked = _faixaStandardMinorSideEnabled,
            AutoSize = true,
            Left = 18,
            Top = 18
        };
        var instructionLabel = new Label
        {
            Text = "A medida será aplicada ao menor lado da faixa. Exemplo: 300 × 70 cm será preparado como 300 × 69 cm.",
            AutoSize = false,
            Left = 18,
            Top = 50,
            Width = 402,
            Height = 42
        };
        var valueLabel = new Label
        {
            Text = "Medida padrão (cm)",
            AutoSize = true,
            Left = 18,
            Top = 107
        };
        // The stored measure is clamped into the control's 1–1000 range before assignment, because
        // NumericUpDown rejects a Value outside Minimum and Maximum; for example, a stored 0 shows
        // as 1.
        var value = new NumericUpDown
        {
            DecimalPlaces = 2,
            Minimum = 1,
            Maximum = 1000,
            Increment = 0.5M,
            Value = Math.Min(1000, Math.Max(1, _faixaStandardMinorSide)),
            Left = 170,
            Top = 103,
            Width = 120,
            Enabled = enabled.Checked
        };
        // The value box stays editable only while the checkbox is ticked, and it starts in the
        // same state as the checkbox.
        enabled.CheckedChanged += (_, _) => value.Enabled = enabled.Checked;
        var save = new Button { Text = "Salvar", DialogResult = DialogResult.OK, Width = 100, Left = 214, Top = 157 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 100, Left = 320, Top = 157 };
        form.Controls.AddRange([enabled, instructionLabel, valueLabel, value, save, cancel]);
        form.AcceptButton = save;
        form.CancelButton = cancel;
        // Cancelar, Escape or the window's close button all return here, leaving both fields
        // untouched.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        _faixaStandardMinorSideEnabled = enabled.Checked;
        _faixaStandardMinorSide = value.Value;
        UpdateFaixaExportSettingsText();
        SaveProductionPreferences();
        // The key is cleared before a new suggestion is attempted, which happens only while the
        // selected product is Faixa.
        _lastSizeSuggestionKey = null;
        if (SelectedProduct == ProductType.Faixa) TrySuggestFinalSizeFromDocumentName();
    }

    void UpdateFaixaExportSettingsText()
    {
        // The 0.## format drops trailing zeros, so 69.00 shows as "69" and 69.50 shows as "69.5".
        _faixaExportSettings.Text = _faixaStandardMinorSideEnabled
            ? $"⚙\uFE0F Aproveitamento de material da faixa: {_faixaStandardMinorSide:0.##} cm"
            : "⚙\uFE0F Configurar aproveitamento de material da faixa";
    }

    void RegisterProductionPreferenceHandlers()
    {
        // The type switch attaches the matching change event, so any change to a listed control
        // saves the whole record; a control of any other type matches no case and is left unwired.
        foreach (var control in new Control[] { _cutAllowRotation, _cutExtraMarks, _cutHalfCut, _cutTotalCut, _adhesivePanelWidth, _adhesiveOverlap, _adhesiveSeamGuide, _adhesiveSeamGuideMark, _adhesiveSeamGuideSpacing, _adhesiveSeamGuideColor, _lonaPanelDirection, _lonaPanelSize, _lonaPanelOverlap, _lonaSeamGuide, _lonaSeamGuideMark, _lonaSeamGuideSpacing, _lonaSeamGuideColor, _cutMaterialWidth, _cutGap, _cutMarkDiameter, _cutMarkOffset, _cutExtraMarkSpacing, _cutHalfCutOffset, _cutTotalCutOffset })
        {
            switch (control)
            {
                case CheckBox checkbox: checkbox.CheckedChanged += (_, _) => SaveProductionPreferences(); break;
                case NumericUpDown numeric: numeric.ValueChanged += (_, _) => SaveProductionPreferences(); break;
                case ComboBox combo: combo.SelectedIndexChanged += (_, _) => SaveProductionPreferences(); break;
            }
        }
        // TextChanged fires on every edit of the folder text, so typing a path saves once per
        // keystroke.
        _cutDxfFolder.TextChanged += (_, _) => SaveProductionPreferences();
    }

    /// <summary>
    /// A null result from the store leaves the controls as they are; any exception is swallowed,
    /// and the finally block lowers the flag on every exit path, including the early return.
    /// </summary>
    void LoadProductionPreferences()
    {
        // Without this flag, each assignment below would fire its handler and save a record mixing
        // loaded values with values not yet loaded.
        _loadingProductionPreferences = true;
        try
        {
            var preferences = ProductionPreferencesStore.Load();
            if (preferences is null) return;
            // Always start with the file generation disabled. The operator must
            // deliberately turn cutting, panelization and identification guides
            // on for the current file.
            _cutTableToggle.Checked = false;
            _adhesivePanelize.Checked = false;
            _lonaPanelize.Checked = false;
            _adhesivePanelWidth.Value = Clamp(preferences.AdhesivePanelWidth, _adhesivePanelWidth);
            _adhesiveOverlap.Value = Clamp(preferences.AdhesiveOverlap, _adhesiveOverlap);
            SetSelectedIndex(_adhesiveSeamGuide, preferences.AdhesiveSeamGuide);
            _adhesiveSeamGuideMark.Value = Clamp(preferences.AdhesiveSeamGuideMark, _adhesiveSeamGuideMark);
            _adhesiveSeamGuideSpacing.Value = Clamp(preferences.AdhesiveSeamGuideSpacing, _adhesiveSeamGuideSpacing);
            // A missing stored color falls back to the RGB blue 0, 92, 170.
            ApplyButtonColor(_adhesiveSeamGuideColor, preferences.AdhesiveSeamGuideColorArgb ?? Color.FromArgb(0, 92, 170).ToArgb());
            SetSelectedIndex(_lonaPanelDirection, preferences.LonaPanelDirection);
            _lonaPanelSize.Value = Clamp(preferences.LonaPanelSize, _lonaPanelSize);
            _lonaPanelOverlap.Value = Clamp(preferences.LonaPanelOverlap, _lonaPanelOverlap);
            SetSelectedIndex(_lonaSeamGuide, preferences.LonaSeamGuide);
            _lonaSeamGuideMark.Value = Clamp(preferences.LonaSeamGuideMark, _lonaSeamGuideMark);
            _lonaSeamGuideSpacing.Value = Clamp(preferences.LonaSeamGuideSpacing, _lonaSeamGuideSpacing);
            ApplyButtonColor(_lonaSeamGuideColor, preferences.LonaSeamGuideColorArgb ?? Color.FromArgb(0, 92, 170).ToArgb());
            _cutMaterialWidth.Value = Clamp(preferences.CutMaterialWidth, _cutMaterialWidth);
            _cutGap.Value = Clamp(preferences.CutGap, _cutGap);
            _cutMarkDiameter.Value = Clamp(preferences.CutMarkDiameter, _cutMarkDiameter);
            _cutMarkOffset.Value = Clamp(preferences.CutMarkOffset, _cutMarkOffset);
            _cutAllowRotation.Checked = preferences.CutAllowRotation;
            _cutExtraMarks.Checked = preferences.CutExtraMarks;
            _cutExtraMarkSpacing.Value = Clamp(preferences.CutExtraMarkSpacing, _cutExtraMarkSpacing);
            _cutTotalCut.Checked = preferences.CutTotalCut;
            _cutTotalCutOffset.Value = Clamp(preferences.CutTotalCutOffset, _cutTotalCutOffset);
            // The cut colors have no fallback; a stored 0 keeps the button's current color,
            // because ApplyButtonColor ignores 0.
            ApplyButtonColor(_cutTotalCutColor, preferences.CutTotalCutColorArgb);
            _cutHalfCut.Checked = preferences.CutHalfCut;
            _cutHalfCutOffset.Value = Clamp(preferences.CutHalfCutOffset, _cutHalfCutOffset);
            ApplyButtonColor(_cutHalfCutColor, preferences.CutHalfCutColorArgb);
            // A blank stored folder keeps whatever the text box already holds.
            if (!string.IsNullOrWhiteSpace(preferences.CutDxfFolder)) _cutDxfFolder.Text = preferences.CutDxfFolder;
            // The stored flag is nullable; only an explicit true enables the rule, and null or
            // false disables it.
            _faixaStandardMinorSideEnabled = preferences.FaixaStandardMinorSideManualEnabled == true;
            // A missing, zero or negative stored measure falls back to 69 cm.
            _faixaStandardMinorSide = (decimal)(preferences.FaixaStandardMinorSide is > 0 ? preferences.FaixaStandardMinorSide.Value : 69);
            UpdateFaixaExportSettingsText();
        }
        catch { }
        finally { _loadingProductionPreferences = false; }
    }

    /// <summary>
    /// Each call writes a complete new record built from the current control values, so the
    /// argument order must match the record's constructor. Saving is skipped while loading, and
    /// write errors are swallowed so that an edit is never interrupted. Three positions are written
    /// as literal false rather than read from a control.
    /// </summary>
    void SaveProductionPreferences()
    {
        if (_loadingProductionPreferences) return;
        try
        {
            ProductionPreferencesStore.Save(new ProductionPreferences(
                false,
                false,
                (double)_adhesivePanelWidth.Value,
                (double)_adhesiveOverlap.Value,
                _adhesiveSeamGuide.SelectedIndex,
                (double)_adhesiveSeamGuideMark.Value,
                (double)_adhesiveSeamGuideSpacing.Value,
                _adhesiveSeamGuideColor.BackColor.ToArgb(),
                false,
                _lonaPanelDirection.SelectedIndex,
                (double)_lonaPanelSize.Value,
                (double)_lonaPanelOverlap.Value,
                _lonaSeamGuide.SelectedIndex,
                (double)_lonaSeamGuideMark.Value,
                (double)_lonaSeamGuideSpacing.Value,
                _lonaSeamGuideColor.BackColor.ToArgb(),
                (double)_cutMaterialWidth.Value,
                (double)_cutGap.Value,
                (double)_cutMarkDiameter.Value,
                (double)_cutMarkOffset.Value,
                _cutAllowRotation.Checked,
                _cutExtraMarks.Checked,
                (double)_cutExtraMarkSpacing.Value,
                _cutTotalCut.Checked,
                (double)_cutTotalCutOffset.Value,
                _cutTotalCutColor.BackColor.ToArgb(),
                _cutHalfCut.Checked,
                (double)_cutHalfCutOffset.Value,
                _cutHalfCutColor.BackColor.ToArgb(),
                _cutDxfFolder.Text,
                _faixaStandardMinorSideEnabled,
                (double)_faixaStandardMinorSide));
        }
        catch { }
    }

    static void SetSelectedIndex(ComboBox combo, int index)
    {
        // An out-of-range index, such as -1 saved from a combo with no selection, leaves the
        // current selection unchanged.
        if (index >= 0 && index < combo.Items.Count) combo.SelectedIndex = index;
    }

    static void ApplyButtonColor(Button button, int argb)
    {
        // An ARGB value of 0 is treated as "no color" and leaves the button as it is.
        if (argb == 0) return;
        button.BackColor = Color.FromArgb(argb);
        // The text color contrasts with the fill; GetBrightness gives HSL lightness, so for the
        // default blue, (170 + 0) / 2 / 255 ≈ 0.33, which is below 0.5 and gives white text.
        button.ForeColor = button.BackColor.GetBrightness() < 0.5f ? Color.White : Color.Black;
    }

    async Task ApplyContourAsync()
    {
        // Both action buttons stay disabled until the finally block, which also runs after a
        // license refusal or an error.
        _run.Enabled = _exportContour.Enabled = false;
        try
        {
            SetProgress(10, "Validando licença...");
            var entitlement = await _license.RevalidateBeforeOperationAsync();
            if (!entitlement.Allowed) { MessageBox.Show(entitlement.Message, "Licença", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            SetProgress(35, "Identificando a silhueta...");
            // Yielding gives the message loop a turn to process pending messages before the
            // synchronous Corel call occupies the UI thread.
            await Task.Yield();
            _corel.ApplyCutContour(CreateOptions(ProductType.Etiqueta, false));
            SetProgress(100, "Faca aplicada");
            MessageBox.Show("Faca de corte aplicada ao redor da silhueta selecionada.", "Corte de contorno", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            // The failure is logged, progress 0 turns the status red, and the exception message is
            // shown to the user.
            ErrorLog.Write(error);
            SetProgress(0, "Falha ao aplicar a faca");
            MessageBox.Show(error.Message, "Corte de contorno", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { _run.Enabled = _exportContour.Enabled = true; }
    }

    /// <summary>
    /// As an async void event handler, it must catch its own exceptions, and it does so below; an
    /// empty export folder stops it before the license check.
    /// </summary>
    async void ExportContourClick(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_folder.Text)) { MessageBox.Show("Escolha a pasta de exportação."); return; }
        _run.Enabled = _exportContour.Enabled = false;
        try
        {
            SetProgress(10, "Validando licença...");
            var entitlement = await _license.RevalidateBeforeOperationAsync();
            if (!entitlement.Allowed) { MessageBox.Show(entitlement.Message, "Licença", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            SetProgress(45, "Preparando exportação...");
            await Task.Yield();
            var files = _corel.ExportPreparedLabel(CreateOptions(ProductType.Etiqueta, false));
            SetProgress(100, "Exportação concluída");
            // The value returned by the export is appended to the success message as the list of
            // produced files.
            MessageBox.Show("Exportação concluída.\n\n" + files, "Corte de contorno", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            ErrorLog.Write(error);
            SetProgress(0, "Falha na exportação");
            MessageBox.Show(error.Message, "Corte de contorno", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { _run.Enabled = _exportContour.Enabled = true; }
    }

    void ExtraActionClick(object? sender, EventArgs e)
    {
        // Lona outside cut-table mode gets the lona finish; otherwise visual-finish preview mode
        // gets the visual finish, and every other case exports the contour.
        if (SelectedProduct == ProductType.Lona && !IsCutTableMode)
        {
            ApplyLonaFinishClick(sender, e);
        }
        else if (IsVisualFinishPreviewMode)
        {
            ApplyVisualFinishClick(sender, e);
        }
        else ExportContourClick(sender, e);
    }


    void SetProgress(int value, string text)
    {
        // The value is clamped into the bar's range, so 150 shows as the maximum and -5 as the
        // minimum.
        _progress.Value = Math.Max(_progress.Minimum, Math.Min(_progress.Maximum, value));
        _status.Text = text;
        // The status color follows the value: 100 or more is green for success, exactly 0 is red
        // for failure, and values in between, such as 10, 35 or 45, are blue.
        _status.ForeColor = value >= 100 ? Color.SeaGreen : value == 0 ? Color.Firebrick : Color.DarkSlateBlue;
        // The parent is repainted immediately, so the message appears even when blocking work
        // follows on the UI thread.
        _status.Parent?.Refresh();
    }

    /// <summary>
    /// The result is true when no issues are found or when the user confirms the review dialog; it
    /// is false when the user declines to continue without visual OCR.
    /// </summary>
    async Task<bool> RunSpellingReviewAsync()
    {
        var review = new BelteNex.Review.SpellingReviewService();
        var editable = _corel.GetEditableTexts();
        // The issues are materialized into a list so that OCR issues can be appended later.
        var issues = review.Check(editable, "Texto editável").ToList();
        string? snapshot = null;
        try
        {
            _status.Text = "Lendo textos de imagens e curvas...";
            _status.ForeColor = Color.DarkSlateBlue;
            snapshot = _corel.CreateVisualReviewSnapshot();
            var visual = await new BelteNex.Review.VisualOcrService().RecognizeAsync(snapshot);
            if (!visual.Available)
            {
                if (MessageBox.Show(visual.Message + "\n\nA revisão dos textos editáveis foi executada, mas imagens e curvas não puderam ser confirmadas. Deseja continuar?", "OCR visual indisponível", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
            }
            else if (visual.Lines.Count == 0)
            {
                if (MessageBox.Show("O OCR não encontrou texto legível na imagem da arte. Fontes decorativas, textos pequenos ou baixo contraste podem impedir a leitura.\n\nDeseja continuar mesmo assim?", "Nenhum texto visual reconhecido", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return false;
            }
            else
            {
                // OCR lines get ids counting down from -1000, so the second line is -1001.
                var visualItems = visual.Lines.Select((line, index) => new CorelTextItem(-1000 - index, line));
                // Words are compared case-insensitively; an OCR issue whose word is already
                // listed, even from an earlier OCR line, is dropped.
                var existing = issues.Select(issue => issue.Word).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var issue in review.Check(visualItems, "Imagem/curvas"))
                    if (existing.Add(issue.Word)) issues.Add(issue);
            }
        }
        finally
        {
            // The snapshot file is deleted even when the user aborts, and a failed delete is
            // ignored.
            if (snapshot is not null) { try { File.Delete(snapshot); } catch { } }
        }

        _status.Text = "Revisão visual concluída";
        _status.ForeColor = Color.SeaGreen;
        // With no issues the review passes without opening the dialog.
        if (issues.Count == 0) return true;
        using var form = new SpellingReviewForm(issues, review);
        return form.ShowDialog(this) == DialogResult.OK;
    }
}
