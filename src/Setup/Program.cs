/*
 * Picks a mode from the command line: self-test or package verification, a launcher mode that
 * opens the host through CorelLaunch, or the setup window. The first two write a JSON report to
 * the file named by the second argument. On failure, report calls write ok false with the
 * exception text and set exit code 1; the other modes show a message box.
 */
using System.Text.Json;
using System.Windows.Forms;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        try
        {
            if (args.Length == 2 && args[0] == "--self-test")
            {
                File.WriteAllText(args[1], JsonSerializer.Serialize(InstallEngine.SelfTest(), InstallEngine.Json));
                return;
            }
            if (args.Length == 2 && args[0] == "--verify-package")
            {
                var manifest = InstallEngine.Verify();
                File.WriteAllText(args[1], JsonSerializer.Serialize(new { ok = true, manifest.Version, manifest.Files.Count }, InstallEngine.Json));
                return;
            }
            if (args.Length == 1 && args[0] == "--launch-corel")
            {
                string exe = InstallEngine.FindCorel();
                InstallEngine.ValidateCorel(exe);
                using var context = new ApplicationContext();
                EventHandler? show = null;
                // Runs on the first Idle event so a message loop is already running for the awaits
                // and message boxes. Removing the handler first stops later idle events from
                // starting it again, and ExitThread ends Application.Run.
                show = async (_, _) =>
                {
                    Application.Idle -= show;
                    try { if (!await CorelLaunch.Open(exe)) MessageBox.Show("No Corel, abra Janela > Comunicação Visual.", "BelteNex"); }
                    catch (Exception ex) { MessageBox.Show(ex.Message, "BelteNex"); }
                    finally { context.ExitThread(); }
                };
                Application.Idle += show;
                Application.Run(context);
                return;
            }
            string? corel = null;
            // --corel takes the next argument as a path; when it is the last argument it is
            // ignored.
            int index = Array.IndexOf(args, "--corel");
            if (index >= 0 && index + 1 < args.Length) corel = args[index + 1];
            using var form = new SetupForm(args.Contains("--update"), args.Contains("--from-parent"), corel);
            Application.Run(form);
        }
        catch (Exception ex)
        {
            // Any call with exactly two arguments whose first starts with "--" gets the JSON error
            // report written to the second argument.
            if (args.Length == 2 && args[0].StartsWith("--"))
            {
                File.WriteAllText(args[1], JsonSerializer.Serialize(new { ok = false, error = ex.ToString() }, InstallEngine.Json));
                Environment.ExitCode = 1;
            }
            else MessageBox.Show(ex.Message, "Comunicação Visual — Instalação", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
