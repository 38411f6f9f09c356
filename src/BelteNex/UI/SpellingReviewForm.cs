/*
 * Shows each flagged word as a row of word, comma-joined suggestions, source and context, and
 * keeps the SpellingIssue in the row's Tag. The add button sends each selected word to the review
 * service's dictionary and drops its row. Continue and Cancel close the dialog with OK or Cancel,
 * and Enter and Esc press them.
 */
using BelteNex.Review;

namespace BelteNex.UI;

/// <summary>
/// Lists the words the review flagged with their suggestions. A word can be added to the personal
/// dictionary; OK continues the finish and Cancel stops it.
/// </summary>
internal sealed class SpellingReviewForm : Form
{
    public SpellingReviewForm(List<SpellingIssue> issues, SpellingReviewService review)
    {
        Text = "Revisão ortográfica";
        Width = 620; Height = 420; StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 9.5f);
        var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        list.Columns.Add("Palavra", 140); list.Columns.Add("Sugestões", 200); list.Columns.Add("Origem", 110); list.Columns.Add("Trecho", 150);
        foreach (var issue in issues)
            list.Items.Add(new ListViewItem([issue.Word, string.Join(", ", issue.Suggestions), issue.Source, issue.Context]) { Tag = issue });
        var add = new Button { Text = "Adicionar ao dicionário", AutoSize = true };
        add.Click += (_, _) =>
        {
            // The selection is copied first, because removing a row changes SelectedItems while
            // the loop is still walking it.
            foreach (ListViewItem item in list.SelectedItems.Cast<ListViewItem>().ToList())
            {
                review.AddToDictionary(((SpellingIssue)item.Tag).Word);
                list.Items.Remove(item);
            }
        };
        // Setting DialogResult makes these buttons close the form. The add button has none, so the
        // form stays open after it is used.
        var ok = new Button { Text = "Continuar", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.AddRange([cancel, ok, add]);
        var note = new Label { Dock = DockStyle.Top, Height = 36, Padding = new Padding(8), Text = "Confira as palavras abaixo antes de continuar o fechamento." };
        // The list is added first so it docks last and fills whatever space the note above and the
        // buttons below leave.
        Controls.AddRange([list, note, buttons]);
        AcceptButton = ok; CancelButton = cancel;
    }
}
