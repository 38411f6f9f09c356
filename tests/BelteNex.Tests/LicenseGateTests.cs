/*
 * Starts the licence server executable under mono on a free loopback port with a temporary data
 * folder, shares that one process with each test in a class through xUnit's class fixture, and
 * tests the licence lookup, the activation dialog and the interop attach. The fixture constructor
 * chooses a port, launches the process, then retries TCP connects until the server accepts.
 * CreateClient points every LicenseClient at that URL and at one licence file inside the data
 * folder. Window tests run on TestUi's STA thread and pump messages with Application.DoEvents
 * while they poll for a result.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using BelteNex.Corel;
using BelteNex.Licensing;
using BelteNex.Security;
using BelteNex.UI;
using Xunit;

namespace BelteNex.Tests;

/// <summary>
/// Runs the licence-server stand-in (out/bin/LicenseServer/LicenseServer.exe) under mono on a free
/// loopback port with its own data folder, for the whole class.
/// </summary>
public sealed class LicenseServerFixture : IDisposable
{
    private readonly Process _server;
    /// <summary>
    /// The GUID in "N" format makes a folder name unique to this fixture instance, so its
    /// license.dat is never shared with another run.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "beltenex-ls-" + Guid.NewGuid().ToString("N"));
    public string BaseUrl { get; }

    public LicenseServerFixture()
    {
        var exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "LicenseServer", "LicenseServer.exe"));
        if (!File.Exists(exe)) throw new FileNotFoundException("Build stubs/LicenseServer first.", exe);
        Directory.CreateDirectory(_data);
        // Binding to port 0 makes the OS assign a free port, which is read back and released
        // before the server is asked to listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        // Arguments are the quoted executable path, the port, and the quoted data folder; the
        // null-forgiving operator covers Process.Start's nullable return.
        _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{_data}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Each attempt connects and returns on the first success. The exception filter swallows
        // SocketException only while the 15-second deadline has not passed and the process is
        // still running. Once either condition fails, the exception leaves the constructor and the
        // fixture fails. With 100 ms pauses that is at most about 150 attempts.
        var until = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            try { using var client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return; }
            catch (SocketException) when (DateTime.UtcNow < until && !_server.HasExited) { Thread.Sleep(100); }
        }
    }

    /// <summary>
    /// Each call builds a new client, but all of them share the one license.dat in the fixture's
    /// data folder.
    /// </summary>
    internal LicenseClient CreateClient() =>
        new(new AppSettings(BaseUrl, BaseUrl, "", 30, 72), new SecureLicenseStore(Path.Combine(_data, "license.dat")), new MachineFingerprint());

    public void Dispose()
    {
        // Kill runs only if the process is still running; the empty catch covers the process
        // exiting between the check and the kill.
        try { if (!_server.HasExited) _server.Kill(); } catch { }
        _server.Dispose();
        // The recursive delete's failures are ignored, so Dispose never throws here.
        try { Directory.Delete(_data, true); } catch { }
    }
}

public sealed class LicenseGateTests(LicenseServerFixture server) : IClassFixture<LicenseServerFixture>
{
    [Fact]
    public async Task Licence_lookup_is_refused_by_the_stand_in()
    {
        using var client = server.CreateClient();
        // The e-mail has surrounding spaces and mixed case. The server must answer with Found
        // false, no company name, and a message containing the refusal text.
        var profile = await client.LookupActivationProfileAsync(" Cliente@Exemplo.com ", "ABCD-EFGH-IJKL-MNOP");
        Assert.False(profile.Found);
        Assert.Null(profile.CompanyName);
        Assert.Contains("Licença não encontrada", profile.Message);
    }

    /// <summary>
    /// The dialog looks the licence up only for a plausible e-mail and a key of 12 or more
    /// characters, after the typing pause, and shows the server's refusal.
    /// </summary>
    [Fact]
    public void Activation_dialog_checks_email_and_key_before_the_lookup()
    {
        using var client = server.CreateClient();
        // Records every lookup the dialog asks for, through the delegate that wraps the real
        // client.
        var lookups = new List<(string Email, string Key)>();
        string? status = null;
        RunSta(() =>
        {
            using var form = new ActivationForm((email, key) => { lookups.Add((email, key)); return client.LookupActivationProfileAsync(email, key); });
            form.Show();
            var boxes = TextBoxes(form);
            // Assumes the first two text boxes in depth-first control order are the e-mail and the
            // key.
            TextBox email = boxes[0], key = boxes[1];
            // First state: e-mail without '@' and a 14-character key. The 1500 ms pump waits out
            // the typing pause, and no lookup may follow.
            email.Text = "cliente.exemplo.com"; key.Text = "ABCD-EFGH-IJKL";
            Pump(1500);
            // Second state: a plausible e-mail but a 9-character key, below the 12-character
            // minimum, so there is still no lookup.
            email.Text = "cliente@exemplo.com"; key.Text = "ABCD-EFGH";
            Pump(1500);
            Assert.Empty(lookups);
            key.Text = "ABCD-EFGH-IJKL";
            // With a predicate, Pump's budget is 1500 × 40 = 60000 ms, but it returns as soon as a
            // lookup is recorded and a label shows the refusal.
            Pump(1500, () => lookups.Count > 0 && Labels(form).Any(label => label.Text.Contains("não encontrada")));
            status = Labels(form).FirstOrDefault(label => label.Text.Contains("não encontrada"))?.Text;
            form.Close();
        });
        // Exactly one lookup, with the valid pair, proves that neither earlier state triggered a
        // call.
        Assert.Equal([("cliente@exemplo.com", "ABCD-EFGH-IJKL")], lookups);
        Assert.Equal("Licença não encontrada ou não autorizada para este computador.", status);
    }

    [Fact]
    public void Attach_without_CorelDRAW_raises_the_exception_the_start_tolerates()
    {
        // No running instance is registered under this ProgID, so Get must raise
        // CorelUnavailableException.
        Assert.Throws<CorelUnavailableException>(() => ActiveObject.Get("CorelDRAW.Application"));
    }

    private static List<TextBox> TextBoxes(Control root) => Descendants(root).OfType<TextBox>().ToList();
    private static List<Label> Labels(Control root) => Descendants(root).OfType<Label>().ToList();
    private static IEnumerable<Control> Descendants(Control root) => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));

    private static void Pump(int milliseconds, Func<bool>? done = null)
    {
        // Example: Pump(1500) always waits 1500 ms; Pump(1500, done) may wait up to 60000 ms but
        // stops early once done() is true.
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds * (done is null ? 1 : 40));
        // DoEvents runs queued window messages and timer ticks; the 20 ms sleep keeps the loop
        // from spinning.
        while (DateTime.UtcNow < until && (done is null || !done())) { Application.DoEvents(); Thread.Sleep(20); }
    }

    private static void RunSta(Action action) => TestUi.Run(() =>
    {
        // Installing the WinForms context on this STA thread makes the dialog's awaits resume on
        // it, where DoEvents in Pump runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        action();
    });
}
