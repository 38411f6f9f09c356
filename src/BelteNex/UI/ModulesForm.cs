/*
 * Shows a read-only dialog that lists every module in the feature catalog with its category and
 * whether the given set of enabled keys includes it. The set is only read, when the form is built;
 * the dialog does not refresh on its own.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BelteNex.Commercial;

namespace BelteNex.UI;

internal sealed class ModulesForm : Form
{
    public ModulesForm(ISet<string> enabledFeatures)
    {
        Text = "Módulos do BelteNex";
        Width = 580;
        Height = 470;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9.5f);

        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        grid.Columns.Add("category", "Categoria");
        grid.Columns.Add("module", "Módulo");
        grid.Columns.Add("status", "Situação");
        // The weights sum to 100, so the columns split the grid width in a 28/47/25 percent ratio.
        grid.Columns[0].FillWeight = 28; grid.Columns[1].FillWeight = 47; grid.Columns[2].FillWeight = 25;
        foreach (var item in FeatureCatalog.Items)
        {
            // Any catalog key missing from the set is shown as available for upgrade.
            var enabled = enabledFeatures.Contains(item.Key);
            var index = grid.Rows.Add(item.Category, item.Label, enabled ? "Habilitado" : "Disponível para upgrade");
            grid.Rows[index].DefaultCellStyle.ForeColor = enabled ? System.Drawing.Color.SeaGreen : System.Drawing.Color.DimGray;
        }
        var note = new Label { Text = "Os módulos são liberados pela licença. Um upgrade aparece automaticamente após a confirmação da assinatura.", Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 12, 12, 4) };
        var close = new Button { Text = "Fechar", AutoSize = true, DialogResult = DialogResult.OK };
        // Right-to-left flow puts the close button at the right edge.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        bottom.Controls.Add(close);
        // The grid is added first so that the top label and bottom panel take their edges and the
        // grid fills the space left between them.
        Controls.Add(grid); Controls.Add(note); Controls.Add(bottom);
        // Both Enter and Escape close the dialog with an OK result.
        AcceptButton = close; CancelButton = close;
    }
}
