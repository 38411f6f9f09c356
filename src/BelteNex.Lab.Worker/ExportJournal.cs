/*
 * Keeps a journal of exported files, one JSON receipt per export, and later hands unsynced
 * receipts to a sender callback. Record hashes the exported file and builds a receipt from the job
 * options. Save writes each receipt atomically. Flush walks receipts in file-name order under a
 * lock file and marks each one synced once the sender accepts it. Pending counts the current
 * account's receipts that still lack SyncedAt. The account is a SHA-256 hex digest of the license
 * email and key, so receipts belonging to other licenses are skipped.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using BelteNex.Corel;
using BelteNex.Laboratorio;
using BelteNex.Licensing;
using BelteNex.Security;
using BelteNex.UI;

namespace BelteNex;

internal sealed record ExportReceipt(
    Guid EventId, string Account, string File, string Sha256, long Bytes, DateTimeOffset ExportedAt,
    string Order, string FinishType, string Tool, string Material, int Quantity,
    string EquipmentId, string EquipmentName, string EquipmentType,
    double WidthCm, double HeightCm, string Format, int Dpi, DateTimeOffset? SyncedAt = null);

internal sealed class ExportJournal
{
    private readonly string folder, account;

    public ExportJournal(string? directory = null, string? identity = null)
    {
        folder = directory ?? Path.Combine(RuntimePaths.StoreRoot, "export-history");
        account = identity ?? CurrentAccount();
        Directory.CreateDirectory(folder);
    }

    public static string CurrentAccount() =>
        AccountFor(new SecureLicenseStore().Load() ?? throw new InvalidOperationException("Licença indisponível para registrar a exportação."));

    /// <summary>
    /// Trimming and lower-casing the email makes differently typed forms of one address give the
    /// same account, and the newline keeps the email and the key apart in the hashed text.
    /// </summary>
    public static string AccountFor(StoredLicense stored) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(stored.Email.Trim().ToLowerInvariant() + "\n" + stored.Key)));

    public void Record(string file, double widthCm, double heightCm, JobOptions options, string equipmentId, string equipmentType)
    {
        if (string.IsNullOrWhiteSpace(options.MaterialName))
            throw new InvalidOperationException("Mídia obrigatória para registrar a exportação.");
        var info = new FileInfo(file);
        if (!info.Exists || info.Length == 0) throw new IOException("Arquivo exportado ausente ou vazio.");
        using var stream = File.OpenRead(file);
        var sha = Convert.ToHexString(SHA256.HashData(stream));
        // The product label is remapped: an X-banner is recorded as "lona", a panelized lona as
        // "adesivo", and any other product as its enum name in lower case.
        var product = options.Product == ProductType.XBanner ? "lona"
            : options.Product == ProductType.Lona && options.LonaPanelize ? "adesivo"
            : options.Product.ToString().ToLowerInvariant();
        // When the job has more than one copy, the quantity is recorded as 1 instead of
        // options.Quantity.
        var receipt = new ExportReceipt(Guid.NewGuid(), account, Path.GetFullPath(file), sha, info.Length,
            DateTimeOffset.UtcNow, options.OrderNumber, product, options.FinishDisplayName ?? options.Product.ToString(), options.MaterialName.Trim(),
            options.CopyTotal > 1 ? 1 : options.Quantity, equipmentId, options.EquipmentName, equipmentType, widthCm, heightCm, options.OutputFormat.ToString(), options.Dpi);
        Save(receipt);
    }

    private void Save(ExportReceipt value)
    {
        var path = Path.Combine(folder, value.EventId + ".json");
        // The receipt is written to a uniquely named temp file and then moved over the final name,
        // so readers never see a half-written receipt; Flush(true) forces the bytes to disk before
        // the move.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(file, value);
            file.Flush(true);
        }
        File.Move(temp, path, true);
    }

    public async Task<int> Flush(Func<ExportReceipt, Task<bool>> sender)
    {
        FileStream lease;
        // The lock file is opened without sharing, so a concurrent Flush gets an IOException and
        // only reports the pending count instead of sending the same receipts again.
        try { lease = new FileStream(Path.Combine(folder, "sync.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return Pending(); }
        using (lease)
        {
            foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(f => f))
            {
                ExportReceipt? item; try { item = JsonSerializer.Deserialize<ExportReceipt>(File.ReadAllText(file)); } catch { continue; }
                if (item == null || item.Account != account || item.SyncedAt != null) continue;
                // A false result or an exception from the sender stops the whole pass and leaves
                // this receipt and all later ones pending for the next Flush, whereas unreadable
                // files are simply skipped.
                try { if (!await sender(item)) break; Save(item with { SyncedAt = DateTimeOffset.UtcNow }); }
                catch { break; }
            }
        }
        return Pending();
    }

    public int Pending()
    {
        var pending = 0;
        foreach (var file in Directory.GetFiles(folder, "*.json"))
        {
            try { var item = JsonSerializer.Deserialize<ExportReceipt>(File.ReadAllText(file)); if (item?.Account == account && item.SyncedAt == null) pending++; } catch { }
        }
        return pending;
    }

    public static async Task<int> SyncPending()
    {
        var journal = new ExportJournal();
        using var client = new LicenseClient(AppSettings.Load(), new SecureLicenseStore(), new MachineFingerprint());
        return await journal.Flush(client.SendExportReceiptAsync);
    }
}
