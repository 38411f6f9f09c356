using BelteNex.Corel;

namespace BelteNex.UI;

/// <summary>
/// The image tools. A tool with options first shows its own options group; clicked with that
/// group shown, it runs on the CorelDRAW selection after the licence check.
/// </summary>
internal sealed partial class MainForm : Form
{
    async void ImproveImageClick(object? sender, EventArgs e)
    {
        if (!ShowToolOptions(_imageOptions)) return;
        await RunCorelActionAsync("Melhorando imagem...", () => Task.FromResult(_corel.ImproveSelectedImage(CreateOptions(ProductType.Imagem))));
    }

    async void VectorizeImageClick(object? sender, EventArgs e)
    {
        if (!ShowToolOptions(_vectorizeOptions)) return;
        await RunCorelActionAsync("Vetorizando imagem...", () => Task.FromResult(_corel.VectorizeSelectedImage(CreateOptions(ProductType.Vetorizar))));
    }

    async void IconLibraryClick(object? sender, EventArgs e)
    {
        string file;
        using (var dialog = new OpenFileDialog { Title = "Biblioteca de ícones", Filter = "Ícones SVG ou PNG|*.svg;*.png", CheckFileExists = true, RestoreDirectory = true })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            file = dialog.FileName;
        }
        await RunCorelActionAsync("Inserindo ícone...", () => Task.FromResult(_corel.ImportIconFromFile(file)));
    }

    /// <summary>
    /// Shows the given tool options group alone; true when it was already shown. Choosing a finish
    /// hides it again (UpdateProductDefaults).
    /// </summary>
    private bool ShowToolOptions(GroupBox options)
    {
        if (options.Visible) return true;
        _imageOptions.Visible = options == _imageOptions;
        _vectorizeOptions.Visible = options == _vectorizeOptions;
        _refreshLayout?.Invoke();
        return false;
    }
}
