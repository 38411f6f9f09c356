/*
 * Collects an e-mail, a license key and a Brazilian state code in a fixed dialog, and looks up the
 * company tied to the e-mail and key through the injected lookup delegate. Edits to either field
 * clear the shown company and restart a 600 ms timer. When the timer fires, a silent lookup fills
 * the read-only company box and may preselect the state. The Activate button runs the same lookup
 * with error pop-ups and closes with OK only after the lookup succeeds and a state is selected. A
 * version counter lets only the latest lookup's result reach the controls.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelteNex.UI;

internal sealed class ActivationForm : Form
{
    /// <summary>
    /// Called with the trimmed e-mail and the upper-cased, trimmed key; the profile it returns
    /// decides whether activation may proceed.
    /// </summary>
    readonly Func<string, string, Task<ActivationProfile>> _lookupProfile;
    readonly TextBox _email, _key;
    readonly TextBox _companyName;
    readonly ComboBox _region;
    readonly Label _companyStatus;
    readonly System.Windows.Forms.Timer _lookupTimer;
    /// <summary>
    /// Incremented at the start of each lookup; a finished lookup whose captured number no longer
    /// matches is discarded, e.g. lookups 1 and 2 overlap and lookup 1 returns late.
    /// </summary>
    int _lookupVersion;
    public string Email => _email.Text.Trim();
    public string RegisteredCompanyName => _companyName.Text.Trim();
    public string LicenseKey => _key.Text.Trim();
    public string RegionCode => _region.SelectedItem?.ToString() ?? "";

    public ActivationForm(Func<string, string, Task<ActivationProfile>> lookupProfile)
    {
        _email = new();
        _companyName = new()
        {
            ReadOnly = true,
            TabStop = false,
            BackColor = SystemColors.ControlLightLight
        };
        _key = new() { CharacterCasing = CharacterCasing.Upper };
        _region = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        _companyStatus = new() { AutoSize = true, ForeColor = Color.DimGray };
        // Debounce delay: because each edit stops and restarts the timer, a lookup runs only after
        // 600 ms without further edits.
        _lookupTimer = new() { Interval = 600 };
        _lookupProfile = lookupProfile;
        Text = "Ativar BelteNex APP"; Width = 470; Height = 450; FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen; MaximizeBox = false; MinimizeBox = false; Font = new Font("Segoe UI", 10F);
        _region.Items.AddRange(new object[] { "AC","AL","AP","AM","BA","CE","DF","ES","GO","MA","MT","MS","MG","PA","PB","PR","PE","PI","RJ","RN","RS","RO","RR","SC","SP","SE","TO" });
        var title = new Label { Text = "Ative sua licença", Font = new Font(Font, FontStyle.Bold), AutoSize = true };
        var note = new Label { Text = "Informe o mesmo e-mail usado no cadastro e a chave recebida.", AutoSize = true };
        var activate = new Button { Text = "Ativar", DialogResult = DialogResult.None, Width = 110, Height = 34 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 110, Height = 34 };
        // Stopped first so that one pause in typing yields one lookup rather than one every 600
        // ms.
        _lookupTimer.Tick += async (_, _) => { _lookupTimer.Stop(); await LoadProfileAsync(showError: false); };
        _email.TextChanged += ScheduleLookup;
        _key.TextChanged += ScheduleLookup;
        activate.Click += async (_, _) =>
        {
            if (!IsValidEmail(_email.Text)) { MessageBox.Show("Digite um e-mail válido."); return; }
            // Same 12-character minimum that LoadProfileAsync checks, so a shorter key would make
            // the lookup return false without any message.
            if (_key.Text.Trim().Length < 12) { MessageBox.Show("Digite a chave de licença completa."); return; }
            // Disabled during the await so that repeated clicks or Enter presses cannot start
            // overlapping activations.
            activate.Enabled = false;
            try
            {
                if (!await LoadProfileAsync(showError: true)) return;
                if (_region.SelectedIndex < 0) { MessageBox.Show("Selecione o estado (UF) onde a licença será utilizada."); return; }
                // Setting DialogResult closes the form when it is shown modally; every failure
                // path leaves it at None, so the dialog stays open.
                DialogResult = DialogResult.OK;
            }
            finally { if (!IsDisposed) activate.Enabled = true; }
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 13, ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.Controls.Add(title, 0, 0); layout.SetColumnSpan(title, 2);
        layout.Controls.Add(note, 0, 1); layout.SetColumnSpan(note, 2);
        layout.Controls.Add(new Label { Text = "E-mail", AutoSize = true }, 0, 2); layout.SetColumnSpan(_email, 2);
        layout.Controls.Add(_email, 0, 3);
        layout.Controls.Add(new Label { Text = "Chave", AutoSize = true }, 0, 4); layout.SetColumnSpan(_key, 2);
        layout.Controls.Add(_key, 0, 5);
        layout.Controls.Add(new Label { Text = "Nome da empresa", AutoSize = true }, 0, 6);
        layout.SetColumnSpan(_companyName, 2);
        layout.Controls.Add(_companyName, 0, 7);
        layout.Controls.Add(_companyStatus, 0, 8);
        layout.SetColumnSpan(_companyStatus, 2);
        layout.Controls.Add(new Label { Text = "Estado (UF)", AutoSize = true }, 0, 9);
        layout.SetColumnSpan(_region, 2);
        layout.Controls.Add(_region, 0, 10);
        var privacy = new Label { Text = "Enviamos apenas UF e contagem de fechamentos. Nenhuma arte, texto ou nome de arquivo é enviado.", AutoSize = true, MaximumSize = new(390, 0), ForeColor = Color.DimGray };
        layout.Controls.Add(privacy, 0, 11); layout.SetColumnSpan(privacy, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(activate); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 12); layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout); AcceptButton = activate; CancelButton = cancel;
    }

    void ScheduleLookup(object? sender, EventArgs args)
    {
        _companyName.Clear();
        _companyStatus.Text = "";
        _lookupTimer.Stop();
        // Only schedules a lookup when the input would pass LoadProfileAsync's own checks;
        // otherwise the company fields just stay cleared.
        if (IsValidEmail(_email.Text) && _key.Text.Trim().Length >= 12)
            _lookupTimer.Start();
    }

    async Task<bool> LoadProfileAsync(bool showError)
    {
        _lookupTimer.Stop();
        if (!IsValidEmail(_email.Text) || _key.Text.Trim().Length < 12)
            return false;
        var version = ++_lookupVersion;
        _companyStatus.ForeColor = Color.DimGray;
        _companyStatus.Text = "Consultando cadastro...";
        var profile = await _lookupProfile(Email, LicenseKey);
        // Also stops if the form was closed and disposed while the delegate was awaited, since its
        // controls can no longer be updated.
        if (version != _lookupVersion || IsDisposed)
            return false;
        // A found profile without a company name is treated the same as a profile that was not
        // found.
        if (!profile.Found || string.IsNullOrWhiteSpace(profile.CompanyName))
        {
            _companyName.Clear();
            _companyStatus.ForeColor = Color.Firebrick;
            _companyStatus.Text = profile.Message;
            if (showError)
                MessageBox.Show(profile.Message, "Ativação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        _companyName.Text = profile.CompanyName;
        _companyStatus.ForeColor = Color.SeaGreen;
        _companyStatus.Text = "Empresa vinculada à licença.";
        if (!string.IsNullOrWhiteSpace(profile.RegionCode))
            _region.SelectedItem = profile.RegionCode.ToUpperInvariant();
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not held in a components container, so it has to be disposed here
        // explicitly.
        if (disposing) _lookupTimer.Dispose();
        base.Dispose(disposing);
    }

    static bool IsValidEmail(string value)
    {
        try
        {
            // Parsing throws on malformed input, which is caught as false; the equality check also
            // rejects a display name with an angle-bracketed address, because the parsed Address
            // differs from the typed text.
            return new System.Net.Mail.MailAddress(value).Address.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
}
