/*
 * Verifies an embedded zip payload against its JSON manifest, extracts it into a staging folder,
 * and swaps that folder into the install root, renaming the previous install to a tagged backup.
 * Install drives the sequence: it validates the host executable and checks that it is not running,
 * extracts through Verify, then calls SwitchDirectories. The SwitchDirectories callback replaces
 * the add-on folder, renames a marker file, redirects a legacy executable through
 * LegacyTransition, and writes registry values and installed.json. Each step sets a local flag so
 * a failure can be undone in reverse order before the exception is rethrown. SelfTest and
 * LegacyTransition.SelfTest run the same code on temporary folders.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

internal static class InstallEngine
{
    /// <summary>
    /// Key under HKEY_LOCAL_MACHINE that holds InstallDir, Version, Channel and CorelExe; FindCorel
    /// reads CorelExe back from here.
    /// </summary>
    internal const string RegistryPath = @"SOFTWARE\BelteNex\CorelVisual";
    internal const string AddonName = "BelteNexComunicacaoVisual";
    /// <summary>
    /// Install root. Its parent folder also holds the legacy executable that LegacyTransition
    /// replaces, and the stage and backup folders are created as siblings of it.
    /// </summary>
    internal static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BelteNex", "ComunicacaoVisual");
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Each call opens a new stream over the embedded payload.zip resource, so Verify can run
    /// repeatedly; the caller disposes the stream.
    /// </summary>
    internal static Stream Payload() => typeof(InstallEngine).Assembly.GetManifestResourceStream("payload.zip") ?? throw new IOException("Pacote ausente.");
    internal static string Child(string root, string relative)
    {
        // Rejects any relative path that is blank, contains a backslash or drive colon, or starts
        // with a slash. It also rejects any path with an empty, "." or ".." segment, or a segment
        // ending in a dot or space; for example "a//b" and "a/./b" both fail the segment test.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains(':') || relative.Contains('\\') || relative.StartsWith('/') || relative.Split('/').Any(p => p is ".." or "." or "" || p.EndsWith('.') || p.EndsWith(' '))) throw new IOException("Caminho inválido no pacote.");
        string result = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Second guard after normalisation: the result must lie strictly below root. Root is
        // compared case-insensitively with a trailing separator so that a sibling such as root
        // plus "X" does not match. With root C:\T, "a/b.txt" becomes C:\T\a\b.txt.
        if (!result.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Caminho fora do destino.");
        return result;
    }
    /// <summary>
    /// Walks from the full path up through every ancestor until GetDirectoryName returns null at
    /// the drive root, throwing if any existing component is a reparse point. Components that do
    /// not exist yet are skipped, so this can run before a folder is created.
    /// </summary>
    internal static void NoLinks(string path) { for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)!) if ((Directory.Exists(p) || File.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("O destino não pode conter links de diretório."); }
    /// <summary>
    /// With a null extractionRoot it only hashes every entry; otherwise it also writes each file
    /// under that root. Returns the manifest once every entry matches it.
    /// </summary>
    internal static PackageManifest Verify(string? extractionRoot = null)
    {
        using Stream input = Payload();
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        var entry = archive.GetEntry("package-manifest.json") ?? throw new IOException("Manifesto ausente.");
        // Caps the manifest at 1 MiB before deserialising it.
        if (entry.Length > 1048576) throw new IOException("Manifesto inválido.");
        using Stream manifestStream = entry.Open();
        PackageManifest manifest = JsonSerializer.Deserialize<PackageManifest>(manifestStream, Json) ?? throw new IOException("Manifesto inválido.");
        // Accepts only schema 1, the expected channel and major version 24, between 1 and 2000
        // files, and a declared total size of at most 1 GiB.
        if (manifest.Schema != 1 || manifest.Channel != "corel-visual" || manifest.CorelMajor != 24 || manifest.Files.Count is < 1 or > 2000 || manifest.Files.Sum(x => x.Size) > 1024L * 1024 * 1024) throw new IOException("Pacote incompatível.");
        // Duplicate manifest paths, even ones differing only in case, make ToDictionary throw.
        var expected = manifest.Files.ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
        // The entry count must equal the manifest files plus the manifest itself. Since duplicates
        // are rejected and every entry must be found in expected, archive and manifest then hold
        // exactly the same set; for 3 manifest files the zip must have 4 entries.
        if (archive.Entries.Count != expected.Count + 1) throw new IOException("Arquivos fora do manifesto.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in archive.Entries)
        {
            if (!seen.Add(item.FullName)) throw new IOException("Arquivo duplicado no pacote.");
            if (item.FullName == "package-manifest.json") continue;
            // Checks the entry name's shape against an arbitrary root even when nothing is
            // extracted; the returned path is discarded.
            Child(Path.GetTempPath(), item.FullName);
            // Each entry must be listed with the same size, be at most 512 MiB, and must not carry
            // the Unix symlink file type 0xA000 in the high 16 bits of its external attributes.
            if (!expected.TryGetValue(item.FullName, out var file) || file.Size != item.Length || file.Size is < 0 or > 512L * 1024 * 1024 || ((item.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("Arquivo inválido no pacote.");
            using Stream source = item.Open();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            FileStream? output = null;
            try
            {
                // CreateNew fails if the file already exists, so extraction never overwrites
                // anything under the target folder.
                if (extractionRoot is not null) { string target = Child(extractionRoot, item.FullName); Directory.CreateDirectory(Path.GetDirectoryName(target)!); output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
                byte[] buffer = new byte[64 * 1024];
                long total = 0;
                // Stops as soon as the stream yields more bytes than declared; each chunk is
                // hashed and, when extracting, written.
                for (int read; (read = source.Read(buffer)) > 0; ) { total += read; if (total > file.Size) throw new IOException("Tamanho excedido."); hash.AppendData(buffer, 0, read); if (output is not null) output.Write(buffer, 0, read); }
                // Forces the written data to disk before the integrity check and before the tree
                // can be switched in.
                if (output is not null) output.Flush(true);
                // Both the byte count and the hex SHA-256, compared case-insensitively, must
                // match. A failed file stays in the extraction folder, and the exception aborts
                // the whole verification.
                if (total != file.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Falha na integridade: " + item.FullName);
            }
            finally { output?.Dispose(); }
        }
        return manifest;
    }
    internal static string FindCorel()
    {
        // A stored path is used only if that file still exists; otherwise the default location
        // under Program Files is returned, which ValidateCorel may still reject.
        string? configured = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + RegistryPath, "CorelExe", null) as string;
        if (configured is not null && File.Exists(configured)) return configured;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Corel", "CorelDRAW Graphics Suite 2022", "Programs64", "CorelDRW.exe");
    }
    internal static void ValidateCorel(string exe)
    {
        // Requires an existing file with the expected name and file major version 24.
        if (!File.Exists(exe) || !Path.GetFileName(exe).Equals("CorelDRW.exe", StringComparison.OrdinalIgnoreCase) || FileVersionInfo.GetVersionInfo(exe).FileMajorPart != 24) throw new IOException("Este candidato foi validado para CorelDRAW 2022 (64 bits). Selecione seu CorelDRW.exe dessa versão.");
        // Also requires an Assemblies folder next to the executable, then rejects any reparse
        // point on the executable's path.
        if (!Directory.Exists(Path.Combine(Path.GetDirectoryName(exe)!, "Assemblies"))) throw new IOException("Pasta do Corel inválida.");
        NoLinks(exe);
    }
    internal static void RequireCorelClosed()
    {
        // Matches by process name only, and throws rather than closing anything.
        if (Process.GetProcessesByName("CorelDRW").Length > 0)
            throw new IOException("Salve seu trabalho e feche todas as janelas do CorelDRAW antes de instalar. Nenhum documento será descartado automaticamente.");
    }
    /// <summary>
    /// Renames target to backup, then stage to target, then runs afterSwitch. On any exception the
    /// new tree is moved aside to stage plus ".failed", the old tree is moved back, and the
    /// exception is rethrown. On success the backup folder is left in place.
    /// </summary>
    internal static void SwitchDirectories(string stage, string target, string backup, Action afterSwitch)
    {
        NoLinks(stage); NoLinks(target); NoLinks(backup);
        // Stage and backup must share the target's parent folder, so each Directory.Move is a
        // rename within one directory.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(stage)), Path.GetDirectoryName(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(backup)), Path.GetDirectoryName(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase)) throw new IOException("Destinos de troca fora da pasta de instalação.");
        // Refuses to start when backup exists, because the first move needs that name free.
        if (Directory.Exists(backup)) throw new IOException("Backup já existente.");
        bool movedOld = false, newInPlace = false;
        try
        {
            // A first install has no target, so movedOld stays false and rollback has nothing to
            // restore.
            if (Directory.Exists(target)) { Directory.Move(target, backup); movedOld = true; }
            Directory.Move(stage, target); newInPlace = true;
            afterSwitch();
        }
        catch
        {
            // Undo runs in reverse order: the new tree must leave the target name before the
            // backup can move back into it.
            if (newInPlace && Directory.Exists(target))
            {
                string failed = stage + ".failed";
                Directory.Move(target, failed);
            }
            if (movedOld && Directory.Exists(backup)) Directory.Move(backup, target);
            throw;
        }
    }
    internal static string Install(string corelExe, Action<string> report)
    {
        // Checks come before anything is written; only the parent folder and the stage exist until
        // Verify succeeds.
        ValidateCorel(corelExe);
        RequireCorelClosed();
        string root = DefaultRoot, parent = Path.GetDirectoryName(root)!;
        NoLinks(parent); Directory.CreateDirectory(parent);
        // The tag is a local timestamp plus 8 hex characters of a GUID. It is shared by the stage,
        // backup, old add-on and legacy backup names so all of them belong to one run.
        string tag = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        string stage = root + ".stage-" + tag, backup = root + ".backup-" + tag;
        Directory.CreateDirectory(stage);
        report("Verificando pacote e preparando arquivos…");
        // Extracts into the empty stage; on failure the partial stage folder stays behind.
        PackageManifest manifest = Verify(stage);
        // A copy of the running setup goes into the install tree, where the launcher starts it
        // with --launch-corel.
        File.Copy(Application.ExecutablePath, Path.Combine(stage, "Setup.exe"), true);
        // Checked again because extraction can take long enough for the host to be started in the
        // meantime.
        RequireCorelClosed();
        string addonParent = Path.Combine(Path.GetDirectoryName(corelExe)!, "Addons");
        string addon = Path.Combine(addonParent, AddonName), oldAddon = addon + ".backup-" + tag;
        // Marker of a separate add-on folder; renaming it to .migrated below keeps the file but
        // takes it off its original name.
        string labMarker = Path.Combine(addonParent, "BelteNexLaboratorio", "CorelDrw.addon"), disabledMarker = labMarker + ".migrated";
        NoLinks(addonParent); NoLinks(addon); NoLinks(oldAddon); NoLinks(Path.GetDirectoryName(labMarker)!);
        Directory.CreateDirectory(addonParent);
        RegistryKey registry = Registry.LocalMachine.CreateSubKey(RegistryPath)!;
        var oldRegistry = new Dictionary<string,object?>();
        // Snapshot of the four values this run overwrites; a null entry means the value did not
        // exist, so rollback deletes it.
        foreach (string name in new[]{"InstallDir","Version","Channel","CorelExe"}) oldRegistry[name]=registry.GetValue(name);
        bool addonMoved=false, newAddon=false, labDisabled=false;
        LegacyTransition? legacyTransition = null;
        report("Instalando Comunicação Visual " + manifest.Version + "…");
        try {
        // All add-on, legacy executable and registry changes run inside afterSwitch, so they see
        // the new tree at root and any failure there also reverses the directory switch.
        SwitchDirectories(stage, root, backup, () =>
        {
            // The catch undoes the steps in reverse: the legacy executable, then the new add-on
            // renamed to a .failed folder, then the old add-on and its marker restored, the lab
            // marker restored and the registry values reset. It rethrows so SwitchDirectories then
            // restores the directories.
            try {
            // The old add-on is kept under a tagged backup name with its marker renamed to
            // .disabled; each flag is set only after its step completes, so rollback touches only
            // what changed.
            if (Directory.Exists(addon)) { Directory.Move(addon, oldAddon); addonMoved = true; string oldAddonMarker = Path.Combine(oldAddon, "CorelDrw.addon"); if (File.Exists(oldAddonMarker)) File.Move(oldAddonMarker, oldAddonMarker + ".disabled"); }
            Directory.CreateDirectory(addon); newAddon=true;
            // Files come from root\addon, which holds the new tree only after the switch;
            // overwriting is allowed because the folder was just created.
            foreach (string file in new[]{"AppUI.xslt","UserUI.xslt","BelteNex.Laboratorio.dll","CorelDrw.addon"}) File.Copy(Path.Combine(root,"addon",file), Path.Combine(addon,file), true);
            // Skipped when a .migrated file already exists, so an earlier migration is not
            // overwritten.
            if (File.Exists(labMarker) && !File.Exists(disabledMarker)) { File.Move(labMarker, disabledMarker); labDisabled = true; }
            report("Preparando o acesso direto ao Corel…");
            legacyTransition = LegacyTransition.Apply(root, tag);
            // Registry values and installed.json are written last, after every file move has
            // succeeded.
            registry.SetValue("InstallDir", root); registry.SetValue("Version", manifest.Version); registry.SetValue("Channel", manifest.Channel); registry.SetValue("CorelExe", corelExe);
            File.WriteAllText(Path.Combine(root,"installed.json"), JsonSerializer.Serialize(new{manifest.Version,manifest.Channel,CorelExe=corelExe,InstalledAt=DateTimeOffset.UtcNow},Json));
            }
            catch { legacyTransition?.Rollback(); if (newAddon && Directory.Exists(addon)) { string addonMarker=Path.Combine(addon,"CorelDrw.addon"); if(File.Exists(addonMarker))File.Move(addonMarker, addonMarker+".failed"); Directory.Move(addon, addon + ".failed-" + tag); } if (addonMoved) { string oldAddonMarker = Path.Combine(oldAddon, "CorelDrw.addon.disabled"); if (File.Exists(oldAddonMarker)) File.Move(oldAddonMarker, Path.Combine(oldAddon,"CorelDrw.addon")); Directory.Move(oldAddon, addon); } if (labDisabled) File.Move(disabledMarker, labMarker); foreach (var item in oldRegistry) { if(item.Value is null) registry.DeleteValue(item.Key,false); else registry.SetValue(item.Key,item.Value);} throw; }
        });
        } finally { registry.Dispose(); }
        report("Instalação concluída. Licença e dados do usuário preservados.");
        return root;
    }
    /// <summary>
    /// Runs Verify twice, first hashing only and then extracting into a new temp folder, and
    /// compares the extracted file count. It then simulates a failing switch to confirm the old
    /// contents return and checks that Child rejects each listed unsafe path. The temp folder is
    /// not deleted; its path is returned.
    /// </summary>
    internal static object SelfTest()
    {
        PackageManifest manifest = Verify();
        string temp = Path.Combine(Path.GetTempPath(), "fp-setup-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        string output = Path.Combine(temp, "payload"); Directory.CreateDirectory(output); Verify(output);
        // Directory entries would fail Child's empty-segment check, so every extracted entry is a
        // file and the counts should match.
        if (Directory.GetFiles(output, "*", SearchOption.AllDirectories).Length != manifest.Files.Count) throw new Exception("Extração incompleta");
        string current = Path.Combine(temp, "current"), stage = Path.Combine(temp, "stage"), backup = Path.Combine(temp, "backup");
        Directory.CreateDirectory(current); Directory.CreateDirectory(stage);
        File.WriteAllText(Path.Combine(current, "old"), "preserved"); File.WriteAllText(Path.Combine(stage, "new"), "candidate");
        bool rolledBack = false;
        // The callback throws after both moves, so passing means "old" is back in current and
        // "new" was moved aside.
        try { SwitchDirectories(stage, current, backup, () => throw new IOException("simulated failure")); }
        catch (IOException) { rolledBack = File.Exists(Path.Combine(current, "old")) && !File.Exists(Path.Combine(current, "new")); }
        if (!rolledBack) throw new Exception("Rollback falhou");
        foreach (string unsafePath in new[]{"../escape","/absolute","C:/absolute","a/../../escape","a\\b"}) { bool blocked=false; try{Child(temp,unsafePath);}catch(IOException){blocked=true;} if(!blocked) throw new Exception("Caminho perigoso aceito"); }
        return new{Ok=true,manifest.Version,manifest.Files.Count,PayloadMatches=true,RollbackRestored=true,UnsafePathsBlocked=true,LegacySwitchRestored=LegacyTransition.SelfTest(),Temp=temp};
    }
}

/// <summary>
/// Replaces the executable in the install root's parent with the new launcher and keeps enough
/// state to undo it.
/// </summary>
internal sealed class LegacyTransition
{
    private readonly string target, backup;
    private readonly bool existed;
    /// <summary>
    /// Set only after the original is renamed; Rollback clears it so a second call does not move
    /// anything again.
    /// </summary>
    private bool oldMoved;
    private LegacyTransition(string target, string backup, bool existed){this.target=target;this.backup=backup;this.existed=existed;}
    internal static LegacyTransition Apply(string runtime, string tag)
    {
        string legacyRoot = Path.GetDirectoryName(InstallEngine.DefaultRoot)!;
        string legacyExe = Path.Combine(legacyRoot,"BelteNex.exe");
        // MainModule can throw for processes that cannot be inspected; those count as
        // non-matching. A process running the legacy path is asked to close its main window and
        // given 20 seconds; it is never killed.
        foreach (var p in Process.GetProcessesByName("BelteNex")) using(p){string? running=null;try{running=p.MainModule?.FileName;}catch{} if(!string.Equals(running,legacyExe,StringComparison.OrdinalIgnoreCase))continue; if(!p.CloseMainWindow()||!p.WaitForExit(20000))throw new IOException("Feche o aplicativo antigo para concluir a migração. Nenhum processo será encerrado à força.");}
        return ApplyFiles(legacyRoot,Path.Combine(runtime,"launcher","BelteNex.exe"),tag);
    }
    internal static LegacyTransition ApplyFiles(string legacyRoot,string launcher,string tag)
    {
        InstallEngine.NoLinks(legacyRoot);InstallEngine.NoLinks(launcher);string legacyExe=Path.Combine(legacyRoot,"BelteNex.exe");InstallEngine.NoLinks(legacyExe);string legacyBackup=Path.Combine(legacyRoot,"BelteNex.antes-corel-"+tag+".exe");bool existed=File.Exists(legacyExe);var transition=new LegacyTransition(legacyExe,legacyBackup,existed);
        if(File.Exists(legacyBackup))throw new IOException("Backup do acesso anterior já existe.");
        // The copy does not overwrite, so it fails if the executable name is still taken; any
        // failure here rolls back before rethrowing.
        try{if(existed){File.Move(legacyExe,legacyBackup);transition.oldMoved=true;}File.Copy(launcher,legacyExe,false);return transition;}catch{transition.Rollback();throw;}
    }
    /// <summary>
    /// Deletes the copied launcher only when this object put it there, that is when the original
    /// was moved or none existed. If the move itself failed, the file at target is still the
    /// original and is kept.
    /// </summary>
    internal void Rollback(){if((oldMoved||!existed)&&File.Exists(target))File.Delete(target);if(oldMoved&&File.Exists(backup)){File.Move(backup,target);oldMoved=false;}}
    /// <summary>
    /// Applies and then rolls back a transition on synthetic files in a fresh temp folder, which is
    /// left behind.
    /// </summary>
    internal static bool SelfTest(){string folder=Path.Combine(Path.GetTempPath(),"fp-legacy-switch-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);string oldExe=Path.Combine(folder,"BelteNex.exe"),launcher=Path.Combine(folder,"launcher.exe");File.WriteAllText(oldExe,"old synthetic application");File.WriteAllText(launcher,"new synthetic launcher");var transition=ApplyFiles(folder,launcher,"test");if(File.ReadAllText(oldExe)!="new synthetic launcher")throw new Exception("Acesso antigo não foi redirecionado");transition.Rollback();if(File.ReadAllText(oldExe)!="old synthetic application")throw new Exception("Reversão do acesso antigo falhou");return true;}
}
