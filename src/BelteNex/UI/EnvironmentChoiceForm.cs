/*
 * Shows a fixed-size dialog that asks which production environment to open and stores the answer
 * in SelectedEnvironment, closing with OK once a choice is made. The textile choice is enabled
 * only when the features list holds "textil" or an entry starting with "textil.". Without that
 * feature, the bottom button opens the upgrade link instead of choosing.
 */
using System.Diagnostics;

namespace BelteNex.UI;

internal sealed class EnvironmentChoiceForm : Form
{
    /// <summary>
    /// Defaults to the enum's zero value if the dialog closes without a choice.
    /// </summary>
    public ProductionEnvironment SelectedEnvironment { get; private set; }

    public EnvironmentChoiceForm(IReadOnlyCollection<string> features, string upgradeUrl)
    {
        Text = "BelteNex";
        Width = 520;
        Height = 330;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 10);

        // The prefix test ignores case, while the exact "textil" test uses the default comparer.
        var hasTextile = features.Contains("textil") || features.Any(item => item.StartsWith("textil.", StringComparison.OrdinalIgnoreCase));

        var title = new Label
        {
            Text = "O que você deseja produzir hoje?",
            Dock = DockStyle.Top,
            Height = 54,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Font = new Font(Font, System.Drawing.FontStyle.Bold)
        };

        var visual = new Button
        {
            Text = "Comunicação Visual\nBanner, faixa, lona, sobras e mesa de corte",
            Height = 72,
            Dock = DockStyle.Top
        };
        visual.Click += (_, _) =>
        {
            SelectedEnvironment = ProductionEnvironment.Visual;
            // Setting DialogResult on a modal form closes it, so the selection is assigned first
            // to be readable when ShowDialog returns.
            DialogResult = DialogResult.OK;
        };

        var textile = new Button
        {
            Text = hasTextile
                ? "BelteNex Têxtil\nGabaritos, Wind Banner, mockups e produção"
                : "BelteNex Têxtil — Upgrade\nConheça gabaritos, Wind Banner e mockups",
            Height = 72,
            Dock = DockStyle.Top,
            Enabled = hasTextile
        };
        textile.Click += (_, _) =>
        {
            SelectedEnvironment = ProductionEnvironment.Textile;
            DialogResult = DialogResult.OK;
        };

        var upgrade = new Button
        {
            Text = hasTextile ? "Entrar em Comunicação Visual" : "Conhecer / Fazer upgrade",
            Dock = DockStyle.Top,
            Height = 38
        };
        // With textile available this is a second way into Visual; otherwise it opens upgradeUrl
        // through the shell, leaves the dialog open and ignores launch errors.
        upgrade.Click += (_, _) =>
        {
            if (hasTextile)
            {
                SelectedEnvironment = ProductionEnvironment.Visual;
                DialogResult = DialogResult.OK;
                return;
            }

            try { Process.Start(new ProcessStartInfo(upgradeUrl) { UseShellExecute = true }); } catch { }
        };

        var choices = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 8, 24, 18) };
        // Top-docked controls added later take the top first, so adding in reverse shows visual, a
        // spacer, textile, a spacer, then upgrade.
        choices.Controls.Add(upgrade);
        choices.Controls.Add(new Panel { Height = 12, Dock = DockStyle.Top });
        choices.Controls.Add(textile);
        choices.Controls.Add(new Panel { Height = 12, Dock = DockStyle.Top });
        choices.Controls.Add(visual);
        Controls.Add(choices);
        // The title is added after the Fill panel so that it docks first and the panel fills
        // only the space below it.
        Controls.Add(title);
        // Enter chooses Visual.
        AcceptButton = visual;
    }
}
