/*
 * Exercises the installer end to end. The diagnostic modes run Setup.exe under mono and read the
 * JSON it writes, and damaged payloads are spliced into a copied Setup.exe to trigger each
 * verification failure. InstallEngine, LegacyTransition and LegacyLauncher are also called
 * in-process against temporary folders. Temp records every folder it makes in the static Created
 * list, and Dispose deletes and clears them after each test, so tests should get folders only
 * through Temp. The static constructor points Mono's registry at a per-run folder, and tests that
 * change the working directory restore it in finally.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

// Install and the launcher change the working directory and Mono's registry, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a new instance for each test and calls Dispose after it, which is what turns the
/// static Created list into per-test cleanup.
/// </summary>
public class SetupTests : IDisposable
{
    /// <summary>
    /// Folders made by Temp during the current test; static so the static helpers can add to it,
    /// and emptied by Dispose.
    /// </summary>
    private static readonly List<string> Created = new();
    /// <summary>
    /// Test output folder: the real Setup.exe is read from here and it is passed to mono as
    /// MONO_PATH.
    /// </summary>
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Two levels above the output folder; CopyEditor copies the editor executable from here.
    /// </summary>
    private static readonly string Editor = Path.GetFullPath(Path.Combine(Bin, "../../Corel/CorelDRAW Graphics Suite 2022/Programs64"));

    // HKLM under Mono is a folder; each run gets its own.
    static SetupTests() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "setup-tests-registry-" + Guid.NewGuid().ToString("N")));

    public void Dispose()
    {
        // Deletion is recursive; a listed folder that a test already removed would make
        // Directory.Delete throw.
        foreach (string dir in Created) Directory.Delete(dir, true);
        Created.Clear();
    }

    private static string Temp(string name)
    {
        // The GUID suffix keeps names unique across tests and runs, e.g. Temp("run") gives
        // setup-tests-run- followed by 32 hex digits under the system temp folder.
        string dir = Path.Combine(Path.GetTempPath(), "setup-tests-" + name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Created.Add(dir);
        return dir;
    }

    // Lays out the CorelDRAW stand-in's CorelDRW.exe and an Assemblies folder under root, as ValidateCorel expects.
    private static string CopyEditor(string root)
    {
        string programs = Path.Combine(root, "Corel", "CorelDRAW Graphics Suite 2022", "Programs64");
        // The empty Assemblies folder is part of the layout ValidateCorel checks; the returned exe
        // path is what Install receives, and Install puts Addons beside it.
        Directory.CreateDirectory(Path.Combine(programs, "Assemblies"));
        File.Copy(Path.Combine(Editor, "CorelDRW.exe"), Path.Combine(programs, "CorelDRW.exe"));
        return Path.Combine(programs, "CorelDRW.exe");
    }

    private static JsonElement RunSetup(string exe, string mode, int exitCode)
    {
        // Each run gets its own working folder, and the output JSON is written there.
        string dir = Temp("run"), output = Path.Combine(dir, "out.json");
        // Both paths are quoted so spaces in temp folders survive mono's argument parsing.
        var start = new ProcessStartInfo("mono", $"\"{exe}\" {mode} \"{output}\"") { UseShellExecute = false, WorkingDirectory = dir };
        // MONO_PATH lets a copy made by WithPayload in another folder still load the assemblies
        // next to the real Setup.exe.
        start.EnvironmentVariables["MONO_PATH"] = Bin;
        using var process = Process.Start(start)!;
        // Fails the test if the process runs longer than 60 s; the exit code must match before the
        // output file is read, and a missing file makes ReadAllText throw.
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(exitCode, process.ExitCode);
        return JsonDocument.Parse(File.ReadAllText(output)).RootElement;
    }

    // A copy of Setup.exe whose embedded payload.zip is replaced in place by a smaller archive.
    private static string WithPayload(byte[] zip)
    {
        // The payload is located by searching the exe bytes for the first 256 bytes of the
        // embedded payload.zip stream.
        byte[] exe = File.ReadAllBytes(Path.Combine(Bin, "Setup.exe"));
        using var original = new MemoryStream();
        using (Stream payload = InstallEngine.Payload()) payload.CopyTo(original);
        // Code page 28591 maps each byte to exactly one char, so the offset IndexOf returns equals
        // the byte offset in exe.
        var latin1 = Encoding.GetEncoding(28591);
        // The original payload must be at least 256 bytes, or GetString throws; the first match is
        // taken as the payload's start.
        int at = latin1.GetString(exe).IndexOf(latin1.GetString(original.ToArray(), 0, 256), StringComparison.Ordinal);
        // The new archive must fit inside the old span; bytes of the old payload beyond it stay in
        // place.
        Assert.True(zip.Length <= original.Length);
        // The four bytes just before the payload are taken as its length field and overwritten
        // with zip.Length in the machine's byte order.
        BitConverter.GetBytes(zip.Length).CopyTo(exe, at - 4);
        zip.CopyTo(exe, at);
        string path = Path.Combine(Temp("exe"), "Setup.exe");
        File.WriteAllBytes(path, exe);
        return path;
    }

    [Theory]
    [InlineData("--self-test", "RollbackRestored")]
    [InlineData("--verify-package", "ok")]
    public void DiagnosticModeWritesJson(string mode, string flag)
    {
        // The unmodified Setup.exe must exit 0, set the mode's flag to true and report a Count
        // equal to the file count InstallEngine.Verify gives in this process.
        JsonElement result = RunSetup(Path.Combine(Bin, "Setup.exe"), mode, 0);
        Assert.True(result.GetProperty(flag).GetBoolean());
        Assert.Equal(InstallEngine.Verify().Files.Count, result.GetProperty("Count").GetInt32());
    }

    [Theory]
    [InlineData("size", "Arquivo inválido no pacote.")]
    [InlineData("hash", "Falha na integridade: a.txt")]
    [InlineData("extra", "Arquivos fora do manifesto.")]
    [InlineData("missing", "Arquivo inválido no pacote.")]
    [InlineData("symlink", "Arquivo inválido no pacote.")]
    [InlineData("unsafe", "Caminho inválido no pacote.")]
    public void VerifyPackageWritesFailureForDamagedPayload(string damage, string error)
    {
        // Builds a one-file payload whose manifest and entries disagree in exactly one way. size
        // adds a byte to the manifest size, hash uses 64 zeros, extra adds an unlisted b.txt,
        // missing stores b.txt instead of a.txt, symlink marks the entry as a link, and unsafe
        // lists ../a.txt.
        byte[] data = Encoding.UTF8.GetBytes("conteúdo");
        string name = damage == "unsafe" ? "../a.txt" : "a.txt";
        // Uppercase hex of the SHA-256 with the dashes removed; 64 characters, the same length as
        // the all-zero value.
        string hash = damage == "hash" ? new string('0', 64) : BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");
        var manifest = new { Schema = 1, Product = "BelteNex", Channel = "corel-visual", Version = "t", CorelMajor = 24, Files = new[] { new { Path = name, Size = data.Length + (damage == "size" ? 1 : 0), Sha256 = hash } } };
        using var buffer = new MemoryStream();
        // leaveOpen is true so buffer stays usable after disposing the archive writes its central
        // directory.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("package-manifest.json").Open())) writer.Write(JsonSerializer.Serialize(manifest));
            foreach (string entryName in damage == "extra" ? new[] { name, "b.txt" } : new[] { damage == "missing" ? "b.txt" : name })
            {
                var entry = zip.CreateEntry(entryName);
                // The upper 16 bits hold a Unix mode: 0xA1FF is file type 0xA000, a symbolic link,
                // with permissions 0777.
                if (damage == "symlink") entry.ExternalAttributes = 0xA1FF << 16;
                using var stream = entry.Open();
                stream.Write(data, 0, data.Length);
            }
        }
        // Verification must fail with exit code 1 and still write the JSON, whose error text
        // carries the exception type before the message.
        JsonElement result = RunSetup(WithPayload(buffer.ToArray()), "--verify-package", 1);
        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Contains("IOException: " + error, result.GetProperty("error").GetString());
    }

    [Fact]
    public void InstallFromWorkingDirectoryThenAgainKeepsBackup()
    {
        // Sets up an older BelteNex.exe and an add-on marker, then installs twice from cwd and
        // checks the root, registry, add-on files, legacy launcher swap and marker migration.
        string cwd = Temp("install"), previous = Environment.CurrentDirectory, exe = CopyEditor(cwd);
        string legacy = Path.Combine(cwd, "BelteNex", "BelteNex.exe"), addons = Path.Combine(Path.GetDirectoryName(exe)!, "Addons");
        string marker = Path.Combine(addons, "BelteNexLaboratorio", "CorelDrw.addon");
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        File.WriteAllText(marker, "laboratorio");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, "aplicativo antigo");
        // Install resolves its root under the working directory, as the root assertion shows, so
        // cwd is switched and restored in finally.
        Environment.CurrentDirectory = cwd;
        try
        {
            var lines = new List<string>();
            string root = Path.GetFullPath(InstallEngine.Install(exe, lines.Add));
            Assert.Equal(Path.Combine(cwd, "BelteNex", "ComunicacaoVisual"), root);
            Assert.Equal("Instalação concluída. Licença e dados do usuário preservados.", lines.Last());
            Assert.True(File.Exists(Path.Combine(root, "Setup.exe")) && File.Exists(Path.Combine(root, "installed.json")));
            // Install records the editor path as CorelExe under HKLM at RegistryPath.
            Assert.Equal(exe, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + InstallEngine.RegistryPath, "CorelExe", null));
            Assert.Equal(4, Directory.GetFiles(Path.Combine(addons, InstallEngine.AddonName)).Length);
            // The legacy BelteNex.exe is replaced byte for byte by the installed launcher, while
            // its old content survives in a single BelteNex.antes-corel-*.exe backup.
            Assert.Equal(File.ReadAllBytes(Path.Combine(root, "launcher", "BelteNex.exe")), File.ReadAllBytes(legacy));
            Assert.Equal("aplicativo antigo", File.ReadAllText(Directory.GetFiles(Path.GetDirectoryName(legacy)!, "BelteNex.antes-corel-*.exe").Single()));
            // The old add-on marker is renamed with a .migrated suffix rather than deleted.
            Assert.True(File.Exists(marker + ".migrated") && !File.Exists(marker));

            InstallEngine.Install(exe, lines.Add);
            // Reinstalling over an existing root must leave exactly one ComunicacaoVisual.backup-*
            // folder, with installed.json present again.
            Assert.Single(Directory.GetDirectories(Path.Combine(cwd, "BelteNex"), "ComunicacaoVisual.backup-*"));
            Assert.True(File.Exists(Path.Combine(root, "installed.json")));
        }
        finally { Environment.CurrentDirectory = previous; }
    }

    [Fact]
    public void InstallRefusedWhileEditorRuns()
    {
        // host is a copy of the mono binary named CorelDRW; running it on the copied exe gives a
        // process under that name.
        string cwd = Temp("running"), previous = Environment.CurrentDirectory, exe = CopyEditor(cwd), host = Path.Combine(cwd, "CorelDRW");
        // Mono names a process after its runtime binary, so the editor runs under a copy of it called CorelDRW.
        File.Copy("/proc/self/exe", host);
        using var editor = Process.Start(new ProcessStartInfo(host, $"\"{exe}\"") { UseShellExecute = false })!;
        Environment.CurrentDirectory = cwd;
        try
        {
            // Waits up to 10 s (100 × 100 ms) for the process to be visible by name; if it never
            // appears, the loop just ends and the Throws assertion decides.
            for (int i = 0; i < 100 && Process.GetProcessesByName("CorelDRW").Length == 0; i++) Thread.Sleep(100);
            // Install must refuse with an IOException, not just log, while a process with that
            // name is running.
            var error = Assert.Throws<IOException>(() => InstallEngine.Install(exe, _ => { }));
            Assert.StartsWith("Salve seu trabalho e feche todas as janelas do CorelDRAW", error.Message);
        }
        finally { editor.Kill(); Environment.CurrentDirectory = previous; }
    }

    [Fact]
    public void LauncherRefusesWhenNothingInstalled()
    {
        // Passing false stops DeleteSubKeyTree from throwing when the key is already absent, so
        // the test holds whatever earlier tests left.
        Registry.LocalMachine.DeleteSubKeyTree(InstallEngine.RegistryPath, false);
        Assert.Equal("Instale o Comunicação Visual para abrir o BelteNex dentro do Corel.", RunLauncher());
    }

    // Runs the launcher; returns the message it showed, read and closed from inside its modal loop
    // (Mono's MessageBoxForm keeps the text in msgbox_text), or null.
    private static string? RunLauncher()
    {
        // A WinForms timer ticks on the UI thread, which the launcher's message box pumps while
        // modal; each tick reads the private text of every open form and closes it so Main can
        // return.
        string? shown = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            // ToList copies OpenForms first, because closing a form changes the collection during
            // the loop.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                shown = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);
                form.Close();
            }
        };
        timer.Start();
        // Main is non-public, static and parameterless, so it is called through reflection; an
        // exception it throws arrives wrapped in TargetInvocationException.
        typeof(LegacyLauncher).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        return shown;
    }

    [Fact]
    public void LauncherStartsTheInstalledSetupToLaunchCorel()
    {
        string previous = Environment.CurrentDirectory, dir = Temp("launch");
        // ProgramFiles is "" under Mono, so the expected install folder lies under the working directory.
        Environment.CurrentDirectory = dir;
        try
        {
            // started is the file the fake Setup.exe writes its arguments to.
            string root = Path.Combine(dir, "BelteNex", "ComunicacaoVisual"), started = Path.Combine(dir, "started");
            Directory.CreateDirectory(root);
            // A Setup.exe that only records how it was started.
            File.WriteAllText(Path.Combine(root, "Setup.exe"), $"#!/bin/sh\necho \"$@\" > '{started}'\n");
            // chmod makes the script executable so it can be started as a program.
            Process.Start("chmod", $"+x \"{Path.Combine(root, "Setup.exe")}\"")!.WaitForExit();
            // The registry and the folder both point at root; the key is removed in finally so
            // later tests see no install.
            Registry.LocalMachine.CreateSubKey(InstallEngine.RegistryPath)!.SetValue("InstallDir", root);
            // A null result means no message box was shown before the launcher returned.
            Assert.Null(RunLauncher());
            // The shell creates the file before it writes the line, so the wait is for its content.
            for (var until = DateTime.UtcNow.AddSeconds(20); (!File.Exists(started) || new FileInfo(started).Length == 0) && DateTime.UtcNow < until;) Thread.Sleep(50);
            // --launch-corel must be the only argument; Trim drops the newline echo adds.
            Assert.Equal("--launch-corel", File.ReadAllText(started).Trim());
        }
        finally { Registry.LocalMachine.DeleteSubKeyTree(InstallEngine.RegistryPath, false); Environment.CurrentDirectory = previous; }
    }

    [Theory]
    [InlineData("addon/AppUI.xslt", true)]
    [InlineData("", false)]
    [InlineData("../escape", false)]
    [InlineData("/absolute", false)]
    [InlineData("C:/absolute", false)]
    [InlineData("a\\b", false)]
    [InlineData("a/./b", false)]
    [InlineData("a//b", false)]
    [InlineData("a./b", false)]
    [InlineData("a /b", false)]
    public void ChildAcceptsOnlyPlainRelativePaths(string relative, bool accepted)
    {
        // Plain slash-separated segments are joined under root. Empty, parent, rooted, drive,
        // backslash, dot and empty segments, and segments ending in a dot or space ("a.", "a "),
        // all give the same message.
        string root = Temp("child");
        if (accepted) Assert.Equal(Path.Combine(root, "addon", "AppUI.xslt"), InstallEngine.Child(root, relative));
        else Assert.Equal("Caminho inválido no pacote.", Assert.Throws<IOException>(() => InstallEngine.Child(root, relative)).Message);
    }

    [Fact]
    public void SwitchDirectoriesRestoresTargetWhenAfterSwitchFails()
    {
        // Stage and backup are siblings of target, and the afterSwitch callback throws after the
        // switch.
        string dir = Temp("switch"), target = Path.Combine(dir, "app"), stage = target + ".stage", backup = target + ".backup";
        Directory.CreateDirectory(target);
        Directory.CreateDirectory(stage);
        File.WriteAllText(Path.Combine(target, "old"), "");
        File.WriteAllText(Path.Combine(stage, "new"), "");
        Assert.Throws<IOException>(() => InstallEngine.SwitchDirectories(stage, target, backup, () => throw new IOException("falha simulada")));
        // After the failure, target holds its old content again, stage is kept as stage +
        // ".failed", and no backup folder is left.
        Assert.True(File.Exists(Path.Combine(target, "old")) && !File.Exists(Path.Combine(target, "new")));
        Assert.True(File.Exists(Path.Combine(stage + ".failed", "new")) && !Directory.Exists(backup));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LegacyTransitionReplacesAndRollsBack(bool existed)
    {
        // ApplyFiles with stamp "t" must put the launcher's content at BelteNex.exe, whether or
        // not an older file was there.
        string dir = Temp("legacy"), exe = Path.Combine(dir, "BelteNex.exe"), launcher = Path.Combine(dir, "launcher.exe");
        File.WriteAllText(launcher, "launcher");
        if (existed) File.WriteAllText(exe, "antigo");
        var transition = LegacyTransition.ApplyFiles(dir, launcher, "t");
        Assert.Equal("launcher", File.ReadAllText(exe));
        transition.Rollback();
        // Rollback restores the old content, or removes the file when none existed, and in both
        // cases leaves no BelteNex.antes-corel-t.exe behind.
        Assert.Equal(existed ? "antigo" : null, File.Exists(exe) ? File.ReadAllText(exe) : null);
        Assert.False(File.Exists(Path.Combine(dir, "BelteNex.antes-corel-t.exe")));
    }
}
