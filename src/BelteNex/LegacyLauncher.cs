/*
 * Starts the installed Setup.exe with a launch argument, but only after the registry's install
 * directory matches the expected Program Files folder. Every failure, including the launcher's own
 * thrown errors, is shown in a message box instead of escaping Main.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class LegacyLauncher
{
    [STAThread]
    private static void Main()
    {
        try
        {
            // Yields null when the key or value is absent or the value is not a string.
            var root = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\BelteNex\CorelVisual",
                "InstallDir",
                null) as string;
            var expected = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "BelteNex",
                "ComunicacaoVisual"));
            // Trimming trailing backslashes lets "...\ComunicacaoVisual\" match the expected path,
            // and the comparison ignores case.
            var installed = !string.IsNullOrWhiteSpace(root)
                && Path.GetFullPath(root).TrimEnd('\\').Equals(
                    expected,
                    StringComparison.OrdinalIgnoreCase);
            if (!installed)
            {
                throw new IOException(
                    "Instale o Comunicação Visual para abrir o BelteNex dentro do Corel.");
            }

            // Reaching this line means root is a non-blank registry path.
            var setup = Path.Combine(root, "Setup.exe");
            if (!File.Exists(setup))
            {
                throw new IOException(
                    "A instalação do Comunicação Visual precisa ser reparada.");
            }

            var info = new ProcessStartInfo(setup, "--launch-corel")
            {
                UseShellExecute = true
            };
            Process.Start(info);
        }
        catch (Exception error)
        {
            MessageBox.Show(
                error.Message,
                "BelteNex — Comunicação Visual",
                MessageBoxButtons.OK,
                MessageBoxIcon.Asterisk);
        }
    }
}
