/*
 * Provides the worker's online entry points. Sync prepares local data and refreshes license state,
 * signatures and pending export receipts, while Activate validates user input and then activates a
 * license. Before going online, Sync copies the license and equipment profiles from an older local
 * folder without overwriting existing files. It imports laboratory data only when that license
 * resolves to the same account as the current one. Both methods return an anonymous object whose
 * LicenseRequired flag tells the caller whether activation is still needed.
 */
using System.IO;
using System.Net.Mail;
using System.Text.Json;
using BelteNex.Corel;
using BelteNex.Laboratorio;
using BelteNex.Licensing;
using BelteNex.Security;
using BelteNex.UI;

namespace BelteNex;

internal static class OnlineAssets
{
    private static void MigrateMatchingLaboratoryData(string target)
    {
        var laboratory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelteNex-Laboratorio");
        var labLicense = new SecureLicenseStore(Path.Combine(laboratory, "license.dat")).Load();
        var currentLicense = new SecureLicenseStore().Load();
        // Migration proceeds only when both licenses load and hash to the same account, so another
        // customer's settings and history are never pulled in.
        if (labLicense == null || currentLicense == null || ExportJournal.AccountFor(labLicense) != ExportJournal.AccountFor(currentLicense)) return;
        foreach (var name in new[] { "banner-settings.json", "equipment-profiles.json" })
        {
            var source = Path.Combine(laboratory, name);
            var destination = Path.Combine(target, name);
            if (File.Exists(source) && !File.Exists(destination)) File.Copy(source, destination);
        }
        var sourceHistory = Path.Combine(laboratory, "export-history");
        if (!Directory.Exists(sourceHistory)) return;
        var destinationHistory = Path.Combine(target, "export-history");
        Directory.CreateDirectory(destinationHistory);
        foreach (var item in Directory.GetFiles(sourceHistory, "*.json"))
        {
            try
            {
                var receipt = JsonSerializer.Deserialize<ExportReceipt>(File.ReadAllText(item));
                // Each receipt is checked again against the current account and stored under its
                // EventId, so an existing receipt with the same id is kept and running the
                // migration again adds no duplicates; unreadable files are ignored.
                if (receipt == null || receipt.EventId == Guid.Empty || receipt.Account != ExportJournal.AccountFor(currentLicense)) continue;
                var destination = Path.Combine(destinationHistory, receipt.EventId + ".json");
                if (!File.Exists(destination)) File.Copy(item, destination);
            }
            catch { }
        }
    }

    public static async Task<object> Sync()
    {
        var source = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelteNex");
        var target = EquipmentSettingsStore.FolderPath;
        Directory.CreateDirectory(target);
        if (!File.Exists(Path.Combine(target, "license.dat")) && File.Exists(Path.Combine(source, "license.dat")))
            File.Copy(Path.Combine(source, "license.dat"), Path.Combine(target, "license.dat"));
        // Order matters here: laboratory files are migrated before the fallback copy of
        // equipment-profiles.json, so a matching laboratory profile file takes precedence over the
        // one in the older folder.
        MigrateMatchingLaboratoryData(target);
        if (!File.Exists(Path.Combine(target, "equipment-profiles.json")) && File.Exists(Path.Combine(source, "equipment-profiles.json")))
            File.Copy(Path.Combine(source, "equipment-profiles.json"), Path.Combine(target, "equipment-profiles.json"));
        var settings = AppSettings.Load();
        using var client = new LicenseClient(settings, new SecureLicenseStore(), new MachineFingerprint());
        // A missing or rejected license still returns Ok = true with LicenseRequired set, so the
        // caller receives it as a state to act on rather than as an error.
        if (new SecureLicenseStore().Load() == null) return new { Ok = true, LicenseRequired = true, Message = "Ative sua licença para começar." };
        var result = await client.ValidateStoredOnlineAsync();
        if (!result.Allowed) return new { Ok = true, LicenseRequired = true, Message = result.Message };
        await client.SyncCustomerSignatureAsync();
        await client.SyncBrandSignatureAsync();
        var assets = EquipmentSettingsStore.Load();
        // A signature counts as present only when the server reported one, the locally stored hash
        // matches it and the logo file still exists; otherwise its path is returned as null.
        var hasSignature = client.CurrentCustomerSignature != null && assets.CustomerLogoHash == client.CurrentCustomerSignature.Hash
            && File.Exists(assets.CustomerLogoPath);
        var hasBrandSignature = client.CurrentBrandSignature != null && assets.BrandLogoHash == client.CurrentBrandSignature.Hash
            && File.Exists(assets.BrandLogoPath);
        // Pending export receipts are flushed only after the license has been validated, and the
        // returned count is the number of receipts still unsent.
        var pending = await ExportJournal.SyncPending();
        var equipment = await client.GetEquipmentAsync();
        return new { Finishes = client.CurrentFinishNames, Pending = pending, Features = client.CurrentFeatures,
            Equipment = equipment, ClientUrl = new Uri(new Uri(settings.ApiBaseUrl), "/cliente").ToString(),
            SignatureUpdated = true, Message = (hasSignature ? "Cliente sincronizado" : "Cliente: sem nova assinatura disponível") + " • "
                + (hasBrandSignature ? "Marca sincronizada" : "Marca: sem nova assinatura disponível"),
            CustomerSignaturePath = hasSignature ? assets.CustomerLogoPath : null,
            BrandSignaturePath = hasBrandSignature ? assets.BrandLogoPath : null,
            CustomerName = client.CurrentCompanyName,
            HasCustomerSignature = hasSignature,
            HasBrandSignature = hasBrandSignature };
    }

    public static async Task<object> Activate(JsonElement input)
    {
        var email = input.GetProperty("Email").GetString()?.Trim() ?? "";
        var key = input.GetProperty("Key").GetString()?.Trim() ?? "";
        var region = input.GetProperty("Region").GetString()?.Trim().ToUpperInvariant() ?? "";
        try { if (new MailAddress(email).Address != email || key.Length < 12) throw new FormatException(); }
        catch { return new { Ok = true, LicenseRequired = true, Message = "Informe um e-mail válido e a chave completa." }; }

        using var client = new LicenseClient(AppSettings.Load(), new SecureLicenseStore(), new MachineFingerprint());
        var profile = await client.LookupActivationProfileAsync(email, key);
        if (!profile.Found || string.IsNullOrWhiteSpace(profile.CompanyName)) return new { Ok = true, LicenseRequired = true, Message = profile.Message };
        // An empty region falls back to the one in the activation profile, and the result must be
        // one of the listed Brazilian state codes before ActivateAsync is called.
        if (string.IsNullOrWhiteSpace(region)) region = profile.RegionCode ?? "";
        if (!new[] { "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA", "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS", "RO", "RR", "SC", "SP", "SE", "TO" }.Contains(region))
            return new { Ok = true, LicenseRequired = true, CompanyName = profile.CompanyName, Message = "Selecione o estado (UF) para ativar." };
        var result = await client.ActivateAsync(email, key, profile.CompanyName, region);
        // LicenseRequired is the inverse of whether the server allowed the activation.
        return new { Ok = true, LicenseRequired = !result.Allowed, CompanyName = result.CompanyName, Message = result.Message };
    }
}
