/*
 * Modal dialog that collects an e-mail, a license key and a Brazilian state code for activation.
 * Editing the e-mail or the key clears the company name. Once both look complete, it restarts a
 * 600 ms timer whose tick runs a profile lookup through the injected delegate. The Ativar button
 * runs the same lookup again and closes with OK only when a company was found and a state is
 * selected. A version counter discards results that a newer lookup has overtaken.
 */
using System.Net.Mail;

namespace BelteNex.UI;

/// <summary>
/// Lookup result: Found with a non-blank CompanyName fills the form; otherwise Message is shown as
/// the reason. RegionCode may preselect the state.
/// </summary>
internal sealed record ActivationProfile(bool Found, string? CompanyName, string? RegionCode, string Message);

internal sealed class ActivationForm : Form
{
    private readonly Func<string, string, Task<ActivationProfile>> _lookupProfile;
    private readonly TextBox _email = new() { PlaceholderText = "seu@email.com" };
    /// <summary>
    /// Read-only, so only a successful lookup fills it, and RegisteredCompanyName reflects the
    /// lookup rather than typed input.
    /// </summary>
    private readonly TextBox _companyName = new() { PlaceholderText = "Preenchido automaticamente", ReadOnly = true, TabStop = false, BackColor = SystemColors.ControlLightLight };
    private readonly TextBox _key = new() { PlaceholderText = "XXXX-XXXX-XXXX-XXXX", CharacterCasing = CharacterCasing.Upper };
    private readonly ComboBox _region = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _companyStatus = new() { AutoSize = true, ForeColor = Color.DimGray };
    private readonly System.Windows.Forms.Timer _lookupTimer = new() { Interval = 600 };
    /// <summary>
    /// Bumped by each lookup that reaches the delegate; a result is applied only if no later lookup
    /// has started meanwhile.
    /// </summary>
    private int _lookupVersion;

    public string Email => _email.Text.Trim();
    public string RegisteredCompanyName => _companyName.Text.Trim();
    public string LicenseKey => _key.Text.Trim();
    public string RegionCode => _region.SelectedItem?.ToString() ?? "";

    public ActivationForm(Func<string, string, Task<ActivationProfile>> lookupProfile)
    {
        _lookupProfile = lookupProfile;
        Text = "Ativar BelteNex APP";
        Width = 470; Height = 450; FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen; MaximizeBox = MinimizeBox = false;
        Font = new Font("Segoe UI", 10f);
        _region.Items.AddRange(["AC","AL","AP","AM","BA","CE","DF","ES","GO","MA","MT","MS","MG","PA","PB","PR","PE","PI","RJ","RN","RS","RO","RR","SC","SP","SE","TO"]);
        var title = new Label { Text = "Ative sua licença", Font = new Font(Font, FontStyle.Bold), AutoSize = true };
        var subtitle = new Label { Text = "Informe o mesmo e-mail usado no cadastro e a chave recebida.", AutoSize = true };
        var activate = new Button { Text = "Ativar", DialogResult = DialogResult.None, Width = 110, Height = 34 };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 110, Height = 34 };
        // Stops before awaiting so the interval cannot fire again while this lookup is in flight.
        _lookupTimer.Tick += async (_, _) => { _lookupTimer.Stop(); await LoadProfileAsync(false); };
        _email.TextChanged += ScheduleLookup;
        _key.TextChanged += ScheduleLookup;
        activate.Click += async (_, _) =>
        {
            // This button's DialogResult is None, so returning here keeps the dialog open; only
            // the assignment below closes it.
            if (!IsValidEmail(_email.Text)) { MessageBox.Show("Digite um e-mail válido."); return; }
            if (_key.Text.Trim().Length < 12) { MessageBox.Show("Digite a chave de licença completa."); return; }
            activate.Enabled = false;
            try
            {
                // Repeats the lookup even if the timer already filled the company, passing
                // showError so a failed lookup explains itself in a message box.
                if (!await LoadProfileAsync(true)) return;
                if (_region.SelectedIndex < 0) { MessageBox.Show("Selecione o estado (UF) onde a licença será utilizada."); return; }
                DialogResult = DialogResult.OK;
            }
            finally
            {
                // The dialog may have been closed and disposed during the await, so the button is
                // re-enabled only on a live form.
                if (!IsDisposed) activate.Enabled = true;
            }
        };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), RowCount = 13, ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.Controls.Add(title, 0, 0); layout.SetColumnSpan(title, 2);
        layout.Controls.Add(subtitle, 0, 1); layout.SetColumnSpan(subtitle, 2);
        layout.Controls.Add(new Label { Text = "E-mail", AutoSize = true }, 0, 2); layout.SetColumnSpan(_email, 2); layout.Controls.Add(_email, 0, 3);
        layout.Controls.Add(new Label { Text = "Chave", AutoSize = true }, 0, 4); layout.SetColumnSpan(_key, 2); layout.Controls.Add(_key, 0, 5);
        layout.Controls.Add(new Label { Text = "Nome da empresa", AutoSize = true }, 0, 6); layout.SetColumnSpan(_companyName, 2); layout.Controls.Add(_companyName, 0, 7);
        layout.Controls.Add(_companyStatus, 0, 8); layout.SetColumnSpan(_companyStatus, 2);
        layout.Controls.Add(new Label { Text = "Estado (UF)", AutoSize = true }, 0, 9); layout.SetColumnSpan(_region, 2); layout.Controls.Add(_region, 0, 10);
        var consent = new Label { Text = "Enviamos apenas UF e contagem de fechamentos. Nenhuma arte, texto ou nome de arquivo é enviado.", AutoSize = true, MaximumSize = new Size(390, 0), ForeColor = Color.DimGray };
        layout.Controls.Add(consent, 0, 11); layout.SetColumnSpan(consent, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(activate); buttons.Controls.Add(cancel); layout.Controls.Add(buttons, 0, 12); layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout); AcceptButton = activate; CancelButton = cancel;
    }

    /// <summary>
    /// Any edit to the e-mail or key clears the shown company and restarts the debounce; for
    /// example, typing the twelfth key character with a valid e-mail starts a 600 ms wait, and each
    /// further keystroke resets it.
    /// </summary>
    private void ScheduleLookup(object? sender, EventArgs args)
    {
        _companyName.Clear();
        _companyStatus.Text = "";
        _lookupTimer.Stop();
        if (IsValidEmail(_email.Text) && _key.Text.Trim().Length >= 12)
            _lookupTimer.Start();
    }

    private async Task<bool> LoadProfileAsync(bool showError)
    {
        _lookupTimer.Stop();
        if (!IsValidEmail(_email.Text) || _key.Text.Trim().Length < 12) return false;
        var version = ++_lookupVersion;
        _companyStatus.ForeColor = Color.DimGray;
        _companyStatus.Text = "Consultando cadastro...";
        var profile = await _lookupProfile(Email, LicenseKey);
        // Discards the result when a newer lookup started during the await or the form was
        // disposed.
        if (version != _lookupVersion || IsDisposed) return false;
        if (!profile.Found || string.IsNullOrWhiteSpace(profile.CompanyName))
        {
            _companyName.Clear();
            _companyStatus.ForeColor = Color.Firebrick;
            _companyStatus.Text = profile.Message;
            if (showError) MessageBox.Show(profile.Message, "Ativação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        _companyName.Text = profile.CompanyName;
        _companyStatus.ForeColor = Color.SeaGreen;
        _companyStatus.Text = "Empresa vinculada à licença.";
        // The returned code is uppercased so it can match one of the 27 listed UFs.
        if (!string.IsNullOrWhiteSpace(profile.RegionCode))
            _region.SelectedItem = profile.RegionCode.ToUpperInvariant();
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not part of the control tree, so it is disposed here.
        if (disposing) _lookupTimer.Dispose();
        base.Dispose(disposing);
    }

    private static bool IsValidEmail(string value)
    {
        try { return new MailAddress(value).Address.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
}
