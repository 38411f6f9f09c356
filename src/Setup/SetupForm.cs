/*
 * Builds a window with the target executable's path, a browse button, a log, and install and close
 * buttons. When install is pressed, it runs InstallEngine.Install on a thread-pool thread. Install
 * reports its steps through Report, which moves each line onto the UI thread before it reaches the
 * log. While a run lasts, _running blocks closing and all three buttons are disabled. A failure is
 * logged and shown and install can be tried again, whereas after success only Close comes back.
 */
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The setup window: shows the CorelDRW.exe to install for, lets the user choose another, runs
/// InstallEngine.Install off the UI thread and lists each step it reports.
/// </summary>
internal sealed class SetupForm : Form
{
    private readonly TextBox _corel = new() { ReadOnly = true, Dock = DockStyle.Fill };
    private readonly Button _browse = new() { Text = "Procurar…", AutoSize = true };
    private readonly Button _install = new() { AutoSize = true };
    private readonly Button _close = new() { Text = "Fechar", AutoSize = true };
    private readonly TextBox _log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private bool _running;

    // fromParent only says that another program started this one; nothing in the code gives it
    // another effect.
    internal SetupForm(bool update, bool fromParent, string? corelExe)
    {
        Text = "Comunicação Visual — " + (update ? "Atualização" : "Instalação");
        _install.Text = update ? "Atualizar" : "Instalar";
        // A path passed in wins over the one FindCorel finds.
        _corel.Text = corelExe ?? InstallEngine.FindCorel();
        ClientSize = new Size(640, 360);
        StartPosition = FormStartPosition.CenterScreen;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Row 2 holds the log and takes all the height the other rows leave.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = "CorelDRW.exe do CorelDRAW 2022 (64 bits):", AutoSize = true }, 0, 0);
        layout.SetColumnSpan(layout.GetControlFromPosition(0, 0), 2);
        layout.Controls.Add(_corel, 0, 1);
        layout.Controls.Add(_browse, 1, 1);
        layout.Controls.Add(_log, 0, 2);
        layout.SetColumnSpan(_log, 2);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(_close);
        buttons.Controls.Add(_install);
        layout.Controls.Add(buttons, 0, 3);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        AcceptButton = _install;
        _browse.Click += (_, _) => Browse();
        _install.Click += async (_, _) => await InstallAsync();
        _close.Click += (_, _) => Close();
        // Cancelling here also blocks the title bar's close box and Alt+F4 while an install runs.
        FormClosing += (_, e) => e.Cancel = _running;
    }

    private void Browse()
    {
        using var dialog = new OpenFileDialog { Title = "Selecione o CorelDRW.exe", Filter = "CorelDRW.exe|CorelDRW.exe|Programas (*.exe)|*.exe", FileName = _corel.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) _corel.Text = dialog.FileName;
    }

    private void Report(string line)
    {
        // Install calls this from the worker thread. BeginInvoke queues the call on the UI thread
        // and does not make the worker wait for it.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Report), line); return; }
        _log.AppendText(line + Environment.NewLine);
    }

    private async Task InstallAsync()
    {
        // The path is read here, on the UI thread, because the worker must not touch controls.
        string exe = _corel.Text;
        _running = true;
        _install.Enabled = _browse.Enabled = _close.Enabled = false;
        try
        {
            // The await resumes on the UI thread, so the lines below can touch the buttons.
            await Task.Run(() => InstallEngine.Install(exe, Report));
        }
        catch (Exception ex)
        {
            Report(ex.Message);
            MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Install and browse come back only on failure, so the user can retry; after a success
            // they stay disabled.
            _install.Enabled = _browse.Enabled = true;
        }
        finally
        {
            _running = false;
            _close.Enabled = true;
        }
    }
}
