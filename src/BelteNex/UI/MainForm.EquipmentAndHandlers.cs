/*
 * Handles the main form's equipment profiles, export and DXF folder choices, customer logo setup,
 * license actions, the advertisement popup and tube face sizes. Profiles live in the
 * `_equipmentSettings` record: the profiles dialog or the remote sync replaces it, folder pickers
 * edit the selected profile in place, and most of these paths persist it through
 * `EquipmentSettingsStore.Save` before refreshing the list. Remote profiles are told apart from
 * local ones by a "remote:" Id prefix. The popup's open state decides when messages are marked
 * read and when the timer rotates through `_advertisements`.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows.Forms;
using BelteNex.Licensing;

namespace BelteNex.UI;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Replaces the settings only when the dialog returns OK, then refreshes the list and reapplies
    /// the selection with `true`; this method does not call `EquipmentSettingsStore.Save` itself.
    /// </summary>
    private void ManageEquipmentProfiles()
    {
        using var form = new EquipmentProfilesForm(_equipmentSettings);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _equipmentSettings = form.Settings;
        RefreshEquipmentList();
        ApplySelectedEquipment(true);
    }

    /// <summary>
    /// Any exception, whether from the license call, saving or UI refresh, is swallowed, so a
    /// failed sync leaves the settings as they were before the step that threw.
    /// </summary>
    private async Task SyncRemoteEquipmentAsync()
    {
        try
        {
            var remoteEquipment = await _license.GetEquipmentAsync();
            // An empty remote list keeps existing remote profiles rather than clearing them.
            if (remoteEquipment.Count == 0)
            {
                return;
            }

            // Built before filtering so folders chosen for a remote profile survive the rebuild;
            // duplicate Ids make `ToDictionary` throw, which ends the sync through the empty
            // catch.
            var previousById = _equipmentSettings.Profiles.ToDictionary(item => item.Id, item => item);
            // All earlier remote profiles are dropped here, so one no longer returned by the
            // server disappears; the prefix test ignores case.
            var localProfiles = _equipmentSettings.Profiles.Where(item => !item.Id.StartsWith("remote:", StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var remote in remoteEquipment)
            {
                // A remote Id of 42 becomes "remote:42", the key used to find its earlier local
                // copy.
                var id = $"remote:{remote.Id}";
                previousById.TryGetValue(id, out var local);
                // Name, kind, width and format always come from the server; only the two folders
                // are carried over, and a null width becomes 0.
                localProfiles.Add(new EquipmentProfile(
                    id,
                    remote.Name,
                    RemoteEquipmentKind(remote.EquipmentType),
                    local?.PrintFolder,
                    local?.DxfFolder,
                    remote.MaterialWidthCentimeters ?? 0,
                    0,
                    RemoteOutputFormatIndex(remote.OutputFormat)));
            }

            // The record is copied with the new list, saved, and reapplied with `false`.
            _equipmentSettings = _equipmentSettings with { Profiles = localProfiles };
            EquipmentSettingsStore.Save(_equipmentSettings);
            RefreshEquipmentList();
            ApplySelectedEquipment(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A null argument keeps that folder's current value, so each picker changes only its own
    /// folder.
    /// </summary>
    private void SaveSelectedEquipmentFolders(string? printFolder = null, string? dxfFolder = null)
    {
        // No selection or a blank Id means nothing is written.
        if (_equipment.SelectedItem is not EquipmentProfile selected || string.IsNullOrWhiteSpace(selected.Id))
        {
            return;
        }

        // Matched by Id, not by reference; if no stored profile has that Id the change is
        // discarded.
        var index = _equipmentSettings.Profiles.FindIndex(item => item.Id == selected.Id);
        if (index < 0)
        {
            return;
        }

        var current = _equipmentSettings.Profiles[index];
        // Replaces the list entry in place, so `_equipmentSettings` keeps the same `Profiles` list
        // object.
        _equipmentSettings.Profiles[index] = current with
        {
            PrintFolder = printFolder ?? current.PrintFolder,
            DxfFolder = dxfFolder ?? current.DxfFolder
        };
        EquipmentSettingsStore.Save(_equipmentSettings);
        RefreshEquipmentList();
    }

    /// <summary>
    /// Profiles with a blank Id are reported as no selection.
    /// </summary>
    private EquipmentProfile? SelectedEquipmentForReport()
    {
        return _equipment.SelectedItem is EquipmentProfile selected && !string.IsNullOrWhiteSpace(selected.Id)
            ? selected
            : null;
    }

    /// <summary>
    /// Any type other than the two codes shown, including unknown ones, maps to "Impressão".
    /// </summary>
    private static string RemoteEquipmentKind(string type) => type switch
    {
        "plotter" => "Plotter de corte",
        "impressao_corte" => "Impressão + corte",
        _ => "Impressão"
    };

    /// <summary>
    /// Case-insensitive: "pdf" gives 1, "tif" gives 2, anything else 0.
    /// </summary>
    private static int RemoteOutputFormatIndex(string format) => StringComparer.OrdinalIgnoreCase.Equals(format, "PDF") ? 1
        : StringComparer.OrdinalIgnoreCase.Equals(format, "TIF") ? 2 : 0;

    /// <summary>
    /// Copies the chosen file to a fixed name in the settings folder so the saved path does not
    /// depend on where the user picked it from.
    /// </summary>
    private void ConfigureCustomerLogo()
    {
        var confirm = MessageBox.Show("Padrão da assinatura do cliente:\n\n• Preferencial: SVG.\n• Alternativa: PDF vetorial.\n• PNG/JPG só se estiver em alta resolução.\n• Usar versão monocromática/preta e sem fundo.\n• O app aplica automaticamente com 4 cm de largura, mantendo a proporção.\n\nDeseja escolher o arquivo agora?",
            "Padrão da assinatura", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Title = "Escolha o logo/assinatura do cliente",
            InitialDirectory = Directory.Exists(EquipmentSettingsStore.FolderPath)
                ? EquipmentSettingsStore.FolderPath
                : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Filter = "Recomendado: SVG ou PDF vetorial|*.svg;*.pdf|PNG/JPG em alta resolução|*.png;*.jpg;*.jpeg|Todos os arquivos|*.*",
            CheckFileExists = true,
            CheckPathExists = true,
            RestoreDirectory = true,
            AutoUpgradeEnabled = false
        };
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // The settings folder must exist before the copy targets it.
        Directory.CreateDirectory(EquipmentSettingsStore.FolderPath);
        var extension = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        // Raster files are still accepted; the user is only warned.
        if (extension is ".png" or ".jpg" or ".jpeg")
        {
            MessageBox.Show("PNG/JPG foi aceito, mas pode perder qualidade na assinatura.\n\nPara o padrão final do cliente, prefira SVG ou PDF vetorial.",
                "Atenção ao padrão da assinatura", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        // The source extension is kept in lowercase, so "logo.SVG" becomes
        // "assinatura-cliente.svg", overwriting an earlier logo with that extension while ones
        // with other extensions stay.
        var stableTarget = Path.Combine(EquipmentSettingsStore.FolderPath, "assinatura-cliente" + extension);
        // Skips copying when the user picked the stored file itself, avoiding a copy of a file
        // onto itself.
        if (!string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(stableTarget), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(dialog.FileName, stableTarget, true);
        }
        // The hash is reset to null alongside the new path.
        _equipmentSettings = _equipmentSettings with { CustomerLogoPath = stableTarget, CustomerLogoHash = null };
        EquipmentSettingsStore.Save(_equipmentSettings);
        UpdateCustomerLogoButton();
        MessageBox.Show("Logo do cliente salvo. Ele será aplicado com 4 cm de largura, mantendo a proporção.", "Assinatura do cliente", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// The label reflects whether the file exists at call time, not only whether a path is stored.
    /// </summary>
    private void UpdateCustomerLogoButton()
    {
        _customerLogo.Text = File.Exists(_equipmentSettings.CustomerLogoPath) ? "Logo configurado..." : "Logo/assinatura...";
    }

    /// <summary>
    /// Default folder is "BelteNex" on the user's desktop.
    /// </summary>
    private static string DefaultExportFolder() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BelteNex");

    /// <summary>
    /// Static, so every form instance shares one client with an 8-second timeout.
    /// </summary>
    private static readonly HttpClient AdHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    private void OnSelectFolder(object? sender, EventArgs e)
    {
        // Starts in the current export folder if it exists, else the desktop; only the print
        // folder is saved.
        var selected = ChooseFolderWithExplorer(Directory.Exists(_folder.Text) ? _folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Escolha a pasta de exportação");
        if (selected is null)
        {
            return;
        }

        _folder.Text = selected;
        SaveSelectedEquipmentFolders(selected, null);
    }

    private void OnSelectCutFolder(object? sender, EventArgs e)
    {
        // Start folder falls back from the DXF folder to the export folder to the desktop.
        var selected = ChooseFolderWithExplorer(Directory.Exists(_cutDxfFolder.Text) ? _cutDxfFolder.Text : Directory.Exists(_folder.Text) ? _folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Escolha a pasta do DXF");
        if (selected is null)
        {
            return;
        }

        _cutDxfFolder.Text = selected;
        SaveSelectedEquipmentFolders(null, selected);
    }

    private void OnEquipmentChanged(object? sender, EventArgs e) => ApplySelectedEquipment(true);

    private void OnManageEquipment(object? sender, EventArgs e) => ManageEquipmentProfiles();
    private void OnAvailableProductChanged(object? sender, EventArgs e) => UpdateEnabledState();
    private void OnProductChanged(object? sender, EventArgs e)
    {
        // Suggestion runs only with resizing on and is skipped while `_applyingSuggestedSize` is
        // set, so a change made during that suggestion does not trigger another one.
        if (!_applyingSuggestedSize && _resize.Checked)
        {
            TrySuggestFinalSizeFromDocumentName();
        }

        UpdateProductDefaults();
    }
    private void OnFaixaExportRuleClick(object? sender, EventArgs e) => ConfigureFaixaExportRule();

    private void OnModulesClick(object? sender, EventArgs e)
    {
        using var modules = new ModulesForm(_features);
        modules.ShowDialog(this);
    }

    private void OnCustomerPanelClick(object? sender, EventArgs e)
    {
        // The leading slash makes "/cliente" replace any path in `ApiBaseUrl`, so it resolves at
        // the host root.
        Process.Start(new ProcessStartInfo(new Uri(new Uri(_license.ApiBaseUrl), "/cliente").ToString()) { UseShellExecute = true });
    }

    private async void OnDeactivateLicenseClick(object? sender, EventArgs e)
    {
        var confirm = MessageBox.Show(
            "Deseja realmente desativar a licença neste computador?\n\nDepois disso, este computador não poderá exportar até ativar novamente ou ser liberado pelo administrador.",
            "Desativar licença", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // The form closes only when the deactivation result is allowed; otherwise the message is
        // shown as a warning and the form stays open.
        var result = await _license.DeactivateThisComputerAsync();
        MessageBox.Show(result.Message, "BelteNex — Licença", MessageBoxButtons.OK, result.Allowed ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        if (result.Allowed)
        {
            Close();
        }
    }

    private void OnSelectEquipmentPrintFolder(object? sender, EventArgs e)
    {
        var selected = ChooseFolderWithExplorer(Directory.Exists(_equipmentPrintFolder.Text) ? _equipmentPrintFolder.Text : Directory.Exists(_folder.Text) ? _folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Escolha a pasta de impressão do equipamento");
        if (selected is null)
        {
            return;
        }

        // Both the equipment field and the main export field take the choice, then the panel is
        // redrawn with the equipment list's visibility.
        _equipmentPrintFolder.Text = selected;
        _folder.Text = selected;
        SaveSelectedEquipmentFolders(selected, null);
        UpdateEquipmentFolderPanel(_equipment.Visible);
    }

    /// <summary>
    /// Does nothing without an advertisement; messages are marked read only when the popup opens,
    /// not when it closes.
    /// </summary>
    private async Task ToggleAdvertisementPopupAsync()
    {
        if (!_hasAdvertisement)
        {
            return;
        }

        _adPopup.Visible = !_adPopup.Visible;
        _adPopup.BringToFront();
        if (_adPopup.Visible)
        {
            await MarkMessagesReadAsync();
        }
        UpdateAdvertisingVisibility();
    }

    private async void OnToggleAdvertisementPopup(object? sender, EventArgs e) => await ToggleAdvertisementPopupAsync();
    private async void OnAdvertisementPopupActivate(object? sender, EventArgs e) => await ToggleAdvertisementPopupAsync();
    private async void OnAdvertisementSurfaceActivate(object? sender, EventArgs e) => await ToggleAdvertisementPopupAsync();

    private void OnCloseAdvertisementPopup(object? sender, EventArgs e)
    {
        _adPopup.Visible = false;
        UpdateAdvertisingVisibility();
    }

    /// <summary>
    /// Reloads first, then advances cyclically only when the popup is visible and more than one ad
    /// exists: with 3 ads, index 2 goes to 0.
    /// </summary>
    private async void OnAdvertisementMessageTimerTick(object? sender, EventArgs e)
    {
        await LoadAdvertisementsAsync();
        if (_adPopup.Visible && _advertisements.Count > 1)
        {
            _messageIndex = (_messageIndex + 1) % _advertisements.Count;
            await ShowAdvertisementAsync();
        }
    }

    private void OnAdvertisementLinkClicked(object? sender, LinkLabelLinkClickedEventArgs e) => OpenAdvertisement();
    private void OnAdvertisementClicked(object? sender, EventArgs e) => OpenAdvertisement();

    private void OnTubeChanged(object? sender, EventArgs e)
    {
        // Indexes 0–7 pick a fixed face value; any other index yields null, so `??` keeps the
        // current value.
        _tubeFace.Value = _tube.SelectedIndex switch
        {
            0 => 2M,
            1 => 3M,
            2 => 4M,
            3 => 5M,
            4 => 2.54M,
            5 => 3.18M,
            6 => 3.81M,
            7 => 5.08M,
            _ => default(decimal?)
        } ?? _tubeFace.Value;
        // The face can be typed only for index 8 while structure calculation is checked.
        _tubeFace.Enabled = _calculateStructure.Checked && _tube.SelectedIndex == 8;
        UpdateLonaResult();
    }

    /// <summary>
    /// Every preference change is saved at once.
    /// </summary>
    private void OnProductionPreferenceChanged(object? sender, EventArgs e) => SaveProductionPreferences();
}
