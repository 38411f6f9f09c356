/*
 * Starts the app on an STA thread. It loads settings, then validates or activates the license,
 * attaches to a running CorelDRAW instance if there is one, and runs the main window. A refused
 * license shows its message and exits. A CorelUnavailableException ends in an informational box,
 * and any other failure is logged and shown as a generic error.
 */
using BelteNex.Corel;
using BelteNex.Licensing;
using BelteNex.UI;
using BelteNex.Security;

namespace BelteNex;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        try
        {
            var settings = AppSettings.Load();
            using var licenseClient = new LicenseClient(settings, new SecureLicenseStore(), new MachineFingerprint());
            // Waited for on this STA thread, so the dialogs, the COM lookup and the message loop
            // below stay on it.
            var entitlement = licenseClient.ValidateOrActivateAsync().GetAwaiter().GetResult();
            if (!entitlement.Allowed)
            {
                MessageBox.Show(entitlement.Message, "BelteNex — Licença", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The leading slash makes the path root-relative, so any path in ApiBaseUrl is
                // replaced by /cliente on the same host.
                if (entitlement.Status == "expired")
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(new Uri(new Uri(settings.ApiBaseUrl), "/cliente").ToString()) { UseShellExecute = true });
                return;
            }
            dynamic? corel = null;
            // With no running instance, corel stays null and CorelService receives null, so
            // startup does not end here.
            try { corel = ActiveObject.Get("CorelDRAW.Application"); } catch (CorelUnavailableException) { }
            var service = new CorelService(corel);
            using var form = new MainForm(service, licenseClient,
                entitlement.Features ?? licenseClient.CurrentFeatures,
                entitlement.CompanyName ?? licenseClient.CurrentCompanyName ?? "EMPRESA NÃO CADASTRADA");
            Application.Run(form);
        }
        catch (CorelUnavailableException ex)
        {
            MessageBox.Show(ex.Message, "BelteNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex);
            MessageBox.Show("Não foi possível iniciar o BelteNex. Consulte o log de suporte.",
                "BelteNex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
