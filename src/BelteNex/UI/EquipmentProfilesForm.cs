/*
 * Stores output equipment profiles, plus logo and selected-equipment settings, as indented JSON in
 * the runtime store folder, and provides a dialog to add, edit and delete those profiles. The
 * dialog works on its own copy of the profile list and writes the whole settings record to disk on
 * every save or delete. After the dialog closes, the caller reads the latest record from Settings.
 * Loading returns empty settings when the file is missing, cannot be read or parsed, or
 * deserializes to null.
 */
using System.Text.Json;

namespace BelteNex.UI;

/// <summary>
/// Id is the key the dialog matches on when replacing or deleting a profile. MaterialNames is
/// optional and defaults to null.
/// </summary>
internal sealed record EquipmentProfile(
    string Id,
    string Name,
    string Kind,
    string? PrintFolder,
    string? DxfFolder,
    double MaterialWidthCentimeters,
    int Dpi,
    int OutputFormatIndex,
    List<string>? MaterialNames = null);

/// <summary>
/// SelectedEquipmentId holds a profile Id. The dialog sets it to null when that profile is deleted.
/// </summary>
internal sealed record EquipmentSettings(string? SelectedEquipmentId, string? CustomerLogoPath, string? CustomerLogoHash, string? BrandLogoPath, string? BrandLogoHash, List<EquipmentProfile> Profiles);

internal static class EquipmentSettingsStore
{
    /// <summary>
    /// Used only for writing; Load builds its own case-insensitive options so property names match
    /// regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    public static string FolderPath => BelteNex.Laboratorio.RuntimePaths.StoreRoot;
    private static string FilePath => Path.Combine(FolderPath, "equipment-profiles.json");

    public static EquipmentSettings Load()
    {
        // Any exception from reading or parsing, such as malformed JSON, yields empty settings
        // instead of propagating to the caller.
        try
        {
            if (!File.Exists(FilePath)) return new EquipmentSettings(null, null, null, null, null, []);
            var json = File.ReadAllText(FilePath);
            // Deserialize returns null for a file containing the JSON literal null, hence the
            // fallback.
            return JsonSerializer.Deserialize<EquipmentSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new EquipmentSettings(null, null, null, null, null, []);
        }
        catch { return new EquipmentSettings(null, null, null, null, null, []); }
    }
    /// <summary>
    /// The folder is created first because WriteAllText does not create directories. The previous
    /// file is kept as .bak; a failed backup does not stop the save.
    /// </summary>
    public static void Save(EquipmentSettings settings) { Directory.CreateDirectory(FolderPath); if (File.Exists(FilePath)) try { File.Copy(FilePath, FilePath + ".bak", overwrite: true); } catch { } File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, JsonOptions)); }
}

internal sealed class EquipmentProfilesForm : Form
{
    /// <summary>
    /// The record is immutable, so changing SelectedEquipmentId replaces this field through a
    /// with-copy, while the Profiles list is mutated in place.
    /// </summary>
    private EquipmentSettings _settings;
    public EquipmentSettings Settings => _settings;
    private readonly ListBox _profiles = new() { Dock = DockStyle.Fill };
    private readonly TextBox _name = new();
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Holds one decimal place in the range 0 to 10000, with 160 as the default for new entries.
    /// </summary>
    private readonly NumericUpDown _width = new() { DecimalPlaces = 1, Minimum = 0, Maximum = 10000, Value = 160 };
    private readonly Button _save = new() { Text = "Salvar equipamento", Height = 34 };
    private readonly Button _new = new() { Text = "Novo", Height = 30 };
    private readonly Button _delete = new() { Text = "Excluir", Height = 30 };
    private readonly Button _close = new() { Text = "Fechar", Height = 34 };

    public EquipmentProfilesForm(EquipmentSettings settings)
    {
        // Copies the list so that RemoveAll and Add here do not change the list inside the
        // caller's record.
        _settings = settings with { Profiles = settings.Profiles.ToList() };
        Text = "Equipamentos de saída";
        Width = 760; Height = 430; StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5F);
        // Kind is stored as the displayed text, and the list shows each profile through its Name
        // property.
        _kind.Items.AddRange(["Impressão", "Plotter de corte", "Impressão + corte"]); _kind.SelectedIndex = 0; _profiles.DisplayMember = "Name";
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 2 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230F)); root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        var left = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2 }; left.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        left.Controls.Add(_profiles, 0, 0); var actions = new FlowLayoutPanel { AutoSize = true }; actions.Controls.Add(_new); actions.Controls.Add(_delete); left.Controls.Add(actions, 0, 1); root.Controls.Add(left, 0, 0);
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true }; form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F)); form.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        AddRow(form, "Nome do equipamento", _name); AddRow(form, "Tipo", _kind); AddRow(form, "Largura útil (cm)", _width);
        var closeRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom };
        // Incrementing RowCount places the button row below the three field rows. RightToLeft flow
        // puts Fechar at the far right.
        closeRow.Controls.Add(_close); closeRow.Controls.Add(_save); form.Controls.Add(closeRow, 0, form.RowCount++); form.SetColumnSpan(closeRow, 3); root.Controls.Add(form, 1, 0); Controls.Add(root);
        // Closing through the button always reports OK, whether or not anything was saved.
        _profiles.SelectedIndexChanged += (_, _) => LoadSelected(); _new.Click += (_, _) => ClearFields(); _delete.Click += (_, _) => DeleteSelected(); _save.Click += (_, _) => SaveCurrent(); _close.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        RefreshList();
    }
    /// <summary>
    /// Each call appends an auto-sized row with the label in column 0, the control in column 1 and
    /// an optional extra control in column 2.
    /// </summary>
    private static void AddRow(TableLayoutPanel form, string label, Control control, Control? extra = null)
    {
        var row = form.RowCount++; form.RowStyles.Add(new RowStyle(SizeType.AutoSize)); form.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 7, 8, 0) }, 0, row);
        control.Dock = DockStyle.Top; form.Controls.Add(control, 1, row); if (extra is not null) form.Controls.Add(extra, 2, row);
    }
    /// <summary>
    /// Items are the profile records themselves, sorted by name, so the selected item can be cast
    /// back to EquipmentProfile.
    /// </summary>
    private void RefreshList() { _profiles.Items.Clear(); foreach (var item in _settings.Profiles.OrderBy(item => item.Name)) _profiles.Items.Add(item); }
    private void LoadSelected()
    {
        // Returns early when nothing is selected, for example after ClearSelected.
        if (_profiles.SelectedItem is not EquipmentProfile profile) return;
        _name.Text = profile.Name; _kind.SelectedItem = string.IsNullOrWhiteSpace(profile.Kind) ? "Impressão" : profile.Kind;
        // A stored width outside the control's range is clamped, so 12000 becomes 10000.
        _width.Value = Clamp(profile.MaterialWidthCentimeters, _width);
    }
    private void ClearFields() { _profiles.ClearSelected(); _name.Text = ""; _kind.SelectedIndex = 0; _width.Value = 160; _name.Focus(); }
    private void SaveCurrent()
    {
        var name = _name.Text.Trim();
        if (name.Length < 2) { MessageBox.Show("Informe o nome do equipamento."); return; }
        // Edit or create is decided by the list selection; Novo clears it, so the next save gets a
        // fresh 32-hex-digit Guid.
        var editing = _profiles.SelectedItem is EquipmentProfile;
        var id = editing ? ((EquipmentProfile)_profiles.SelectedItem!).Id : Guid.NewGuid().ToString("N");
        var existing = _settings.Profiles.FirstOrDefault(item => item.Id == id);
        // Folders, DPI and output format index come from the stored profile with this Id. A new
        // profile gets null folders and zeros.
        var profile = new EquipmentProfile(id, name, _kind.Text, existing?.PrintFolder, existing?.DxfFolder, (double)_width.Value, existing?.Dpi ?? 0, existing?.OutputFormatIndex ?? 0);
        // Replacing by Id moves the profile to the end of the list; the display order is
        // unaffected because RefreshList sorts by name.
        _settings.Profiles.RemoveAll(item => item.Id == id); _settings.Profiles.Add(profile);
        EquipmentSettingsStore.Save(_settings); RefreshList();
        // Reselecting after the refresh fires LoadSelected, which fills the fields again from the
        // saved profile.
        _profiles.SelectedItem = _settings.Profiles.FirstOrDefault(item => item.Id == id);
        MessageBox.Show(editing ? "Equipamento atualizado com sucesso." : "Equipamento cadastrado com sucesso.", "Equipamentos", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    private void DeleteSelected()
    {
        if (_profiles.SelectedItem is not EquipmentProfile profile) return;
        if (MessageBox.Show($"Excluir {profile.Name}?", "Equipamentos", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _settings.Profiles.RemoveAll(item => item.Id == profile.Id);
        if (_settings.SelectedEquipmentId == profile.Id) _settings = _settings with { SelectedEquipmentId = null };
        // Saving happens before the list is rebuilt, so the disk and the display agree.
        EquipmentSettingsStore.Save(_settings); RefreshList(); ClearFields();
    }
    private static decimal Clamp(double value, NumericUpDown target) => Math.Max(target.Minimum, Math.Min(target.Maximum, (decimal)value));
}
