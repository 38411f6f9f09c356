using BelteNex.Corel;

namespace BelteNex.UI;

/// <summary>
/// Button handlers: each checks the licence first, then runs its CorelService job.
/// </summary>
internal sealed partial class MainForm : Form
{
    async void RunClick(object? sender, EventArgs e)
    {
        _run.Enabled = false;
        try
        {
            // An empty order box takes the order number from the document name ("banner_pedido-123.cdr").
            if (string.IsNullOrWhiteSpace(_order.Text)) _order.Text = _corel.TryGetOrderNumberFromDocumentName() ?? "";
            if (!await LicenseAllowsOperationAsync()) return;
            if (_spellCheck.Enabled && _spellCheck.Checked)
            {
                SetProgress(25, "Revisando textos...");
                if (!await RunSpellingReviewAsync()) { SetProgress(0, "Fechamento cancelado na revisão"); return; }
            }
            SetProgress(45, "Executando fechamento...");
            await Task.Yield();
            var options = CreateOptions(SelectedProduct);
            var result = _corel.Execute(options, _preview.Enabled && _preview.Checked ? ApprovePreview : null);
            if (!result.Approved) { SetProgress(0, "Fechamento cancelado"); return; }
            await _license.ReportClosureAsync(SelectedFinishName, options.Quantity, SelectedEquipmentForReport());
            SetProgress(100, "Etapas concluídas");
            MessageBox.Show("Fechamento concluído." + (string.IsNullOrWhiteSpace(result.ExportedFile) ? "" : "\n\n" + result.ExportedFile), "BelteNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            ErrorLog.Write(error);
            SetProgress(0, "Falha no fechamento");
            MessageBox.Show(error.Message, "BelteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { _run.Enabled = true; }
    }

    /// <summary>
    /// PREPARAR: prepares what the mode calls for (contour knife, cut table, lona or adhesive panels,
    /// fabric compensation) for the user to check in CorelDRAW before exporting.
    /// </summary>
    async void PrepareSecondaryActionClick(object? sender, EventArgs e)
    {
        if (SelectedProduct == ProductType.Etiqueta) { await ApplyContourAsync(); return; }
        await RunCorelActionAsync("Preparando...", () =>
        {
            var options = CreateOptions(SelectedProduct);
            return Task.FromResult(IsCutTableMode ? _corel.PrepareCutTable(options)
                : IsLonaPanelizeMode ? _corel.PrepareLonaPanels(options)
                : IsAdhesivePanelizeMode ? _corel.PrepareAdhesivePanels(options)
                : _corel.PrepareFabricCompensation(options));
        });
    }

    async void ApplyLonaFinishClick(object? sender, EventArgs e) =>
        await RunCorelActionAsync("Aplicando acabamento da lona...", () => Task.FromResult(_corel.ApplyLonaFinish(CreateOptions(ProductType.Lona))));

    async void ApplyVisualFinishClick(object? sender, EventArgs e) =>
        await RunCorelActionAsync("Aplicando acabamento...", () => _corel.ApplyVisualFinishAsync(CreateOptions(SelectedProduct)));

    /// <summary>
    /// Puts the chosen files side by side on the page; PREPARAR MESA then fits them to the material.
    /// </summary>
    async void ImportCutTableFilesClick(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog { Title = "Adicionar arquivos à mesa de corte", Multiselect = true, Filter = "Artes|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp;*.pdf;*.eps;*.ai;*.svg;*.cdr|Todos os arquivos|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var files = dialog.FileNames;
        await RunCorelActionAsync("Importando arquivos...", () => Task.FromResult(_corel.ImportFilesForCutTable(files, CreateOptions(SelectedProduct))));
    }

    /// <summary>
    /// Revalidates the licence before an operation; a refusal is shown and stops the operation.
    /// </summary>
    private async Task<bool> LicenseAllowsOperationAsync()
    {
        SetProgress(10, "Validando licença...");
        var entitlement = await _license.RevalidateBeforeOperationAsync();
        if (entitlement.Allowed) return true;
        SetProgress(0, "Licença não liberada");
        MessageBox.Show(entitlement.Message, "Licença", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    private async Task RunCorelActionAsync(string progressText, Func<Task<string>> action)
    {
        _run.Enabled = _prepareCutTable.Enabled = _exportContour.Enabled = false;
        try
        {
            if (!await LicenseAllowsOperationAsync()) return;
            SetProgress(45, progressText);
            await Task.Yield();
            var message = await action();
            SetProgress(100, "Etapa concluída");
            MessageBox.Show(message, "BelteNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error)
        {
            ErrorLog.Write(error);
            SetProgress(0, "Falha na etapa");
            MessageBox.Show(error.Message, "BelteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { _run.Enabled = _prepareCutTable.Enabled = _exportContour.Enabled = true; }
    }

    /// <summary>
    /// Shows the export preview; only OK lets the export go on.
    /// </summary>
    private bool ApprovePreview(ProductionPreview preview)
    {
        using var form = new Form { Text = "Prévia de exportação", StartPosition = FormStartPosition.CenterParent, Width = 640, Height = 560, Font = Font };
        using var image = File.Exists(preview.ImagePath) ? Image.FromFile(preview.ImagePath) : null;
        var picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = image };
        var note = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8), Text = $"Tamanho de impressão: {preview.PrintWidthCm:0.##} × {preview.PrintHeightCm:0.##} cm. {preview.Note}" };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var ok = new Button { Text = "Exportar", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, AutoSize = true };
        buttons.Controls.AddRange([cancel, ok]);
        form.Controls.AddRange([picture, note, buttons]);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog(this) == DialogResult.OK;
    }
}
