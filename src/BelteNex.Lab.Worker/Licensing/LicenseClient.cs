/*
 * Manages a desktop license against an HTTP licensing API: activation, online validation, a
 * signed-receipt fallback for outages, and reporting of usage, equipment, signature images and
 * ads. Each public call reloads the license from the secure store, sends the email, key and
 * machine fingerprint hash, and on success saves a changed copy back. A successful online
 * validation resets an operation counter and stamps the time. Closure reports raise that counter.
 * That counter, a change of local date and a backwards clock jump decide when the next operation
 * must go online instead of trusting the cached receipt. Features, company name and signature
 * details from the last success are held in fields and exposed through read-only properties.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using BelteNex.Security;
using BelteNex.UI;
using ActivationProfile = BelteNex.UI.ActivationProfile;
using EquipmentProfile = BelteNex.UI.EquipmentProfile;
using EquipmentSettings = BelteNex.UI.EquipmentSettings;
using EquipmentSettingsStore = BelteNex.UI.EquipmentSettingsStore;

namespace BelteNex.Licensing;

/// <summary>
/// One instance owns one HttpClient bound to the configured API base URL, so it must be disposed to
/// release that client.
/// </summary>
internal sealed class LicenseClient : IDisposable
{
    /// <summary>
    /// The count check is against this value minus one, so an online check is due once four local
    /// operations have been recorded since the last validation.
    /// </summary>
    private const int OperationsBeforeOnlineValidation = 5;
    /// <summary>
    /// A clock may be up to ten minutes behind the last recorded time before it counts as rolled
    /// back.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Uses the informational version, falls back to the assembly version, then to the literal
    /// "local". CleanVersion strips any "+suffix" before the value goes into the user agent and
    /// every request body.
    /// </summary>
    private static readonly string AppVersion = CleanVersion(typeof(LicenseClient).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(LicenseClient).Assembly.GetName().Version?.ToString()
        ?? "local");
    private readonly AppSettings _settings;
    private readonly SecureLicenseStore _store;
    private readonly MachineFingerprint _fingerprint;
    private readonly HttpClient _http;
    private DateTimeOffset _lastSuccess;
    /// <summary>
    /// Starts empty and is replaced after each successful online validation or activation, or each
    /// accepted cached receipt.
    /// </summary>
    private IReadOnlyList<string> _currentFeatures = Array.Empty<string>();
    private string? _currentCompanyName;
    private CustomerSignatureInfo? _currentCustomerSignature;
    private CustomerSignatureInfo? _currentBrandSignature;
    public IReadOnlyList<string> CurrentFeatures => _currentFeatures;
    /// <summary>
    /// Replaced only by a successful GetEquipmentAsync; failed fetches leave the previous map in
    /// place.
    /// </summary>
    public IReadOnlyDictionary<string, string> CurrentFinishNames { get; private set; } = new Dictionary<string, string>();
    public string? CurrentCompanyName => _currentCompanyName;
    public CustomerSignatureInfo? CurrentCustomerSignature => _currentCustomerSignature;
    public CustomerSignatureInfo? CurrentBrandSignature => _currentBrandSignature;
    public string ApiBaseUrl => _settings.ApiBaseUrl;

    public LicenseClient(AppSettings settings, SecureLicenseStore store, MachineFingerprint fingerprint)
    {
        _settings = settings;
        _store = store;
        _fingerprint = fingerprint;
        // Every licensing request shares this client, so a server that stalls for more than ten
        // seconds surfaces as a TaskCanceledException, which IsNetworkFailure treats as offline.
        _http = new HttpClient
        {
            BaseAddress = new Uri(settings.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(10)
        };
        // ParseAdd accepts the product/version token, so the server sees the cleaned app version
        // on every request.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"BelteNex/{AppVersion} Windows");
    }

    /// <summary>
    /// Always goes online. Unlike RevalidateBeforeOperationAsync, it allows the cached receipt on a
    /// network failure whatever the clock says.
    /// </summary>
    public Task<EntitlementResult> ValidateStoredOnlineAsync()
    {
        var stored = _store.Load();
        return stored is null
            ? Task.FromResult(EntitlementResult.Denied("Ative a licença no aplicativo principal primeiro.", "invalid"))
            : ValidateAsync(stored, force: true, allowCachedFallback: true);
    }

    /// <summary>
    /// Used at startup: a stored license is validated online, and some denials discard it and
    /// reopen activation. With no stored license, the activation dialog opens straight away.
    /// Cancelling either dialog yields a denied "invalid" result.
    /// </summary>
    public async Task<EntitlementResult> ValidateOrActivateAsync()
    {
        var stored = _store.Load();
        if (stored is not null)
        {
            var current = await ValidateAsync(stored, true);
            if (current.Allowed) return current;
            // Only these statuses mean the saved email/key/device pair is unusable here, so the
            // store is wiped before prompting. Other denials such as offline or
            // service_unavailable keep the stored license and are returned as they are.
            if (current.Status is "invalid" or "not_found" or "company_required" or "device_mismatch")
            {
                _store.Clear();
                MessageBox.Show(
                    current.Status == "device_mismatch"
                        ? "Este computador não está ativo nesta licença. Vamos abrir a ativação para entrar novamente ou liberar este computador."
                        : "A licença salva neste computador não foi localizada neste ambiente. Vamos abrir a ativação para informar o e-mail e a chave corretos.",
                    "BelteNex — Licença", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The dialog receives LookupActivationProfileAsync as a callback, so it can
                // prefill company and region from the server before ActivateAsync runs.
                using var retryDialog = new ActivationForm(LookupActivationProfileAsync);
                if (retryDialog.ShowDialog() != DialogResult.OK) return EntitlementResult.Denied("Ativação cancelada.", "invalid");
                return await ActivateAsync(retryDialog.Email, retryDialog.LicenseKey, retryDialog.RegisteredCompanyName, retryDialog.RegionCode);
            }
            return current;
        }

        using var dialog = new ActivationForm(LookupActivationProfileAsync);
        if (dialog.ShowDialog() != DialogResult.OK) return EntitlementResult.Denied("Ativação cancelada.", "invalid");
        return await ActivateAsync(dialog.Email, dialog.LicenseKey, dialog.RegisteredCompanyName, dialog.RegionCode);
    }


    /// <summary>
    /// Call before each licensed operation. It validates online when the clock looks rolled back or
    /// when ShouldValidateOnline says a check is due. Otherwise it accepts the cached receipt, and
    /// goes online only if that receipt no longer verifies.
    /// </summary>
    public async Task<EntitlementResult> RevalidateBeforeOperationAsync()
    {
        var stored = _store.Load();
        if (stored is null) return EntitlementResult.Denied("Licença não ativada.", "invalid");
        var now = DateTimeOffset.UtcNow;
        // Example: LastSeenAt 12:00 and now 11:45 gives 11:55 < 12:00, a rollback. Now 11:55 gives
        // 12:05, which is not a rollback.
        var clockRollback = IsClockRollback(stored, now);
        if (clockRollback || ShouldValidateOnline(stored, now))
        {
            // After a rollback the cache is not allowed as a network-failure fallback, so an
            // unreachable server yields a "clock_rollback" denial instead of silent offline use.
            var validated = await ValidateAsync(stored, force: true, allowCachedFallback: !clockRollback);
            if (validated.Allowed) return validated;
            // These statuses can also come from the server's JSON, so the receipt gets another
            // chance. After a rollback it is checked without moving LastSeenAt forward, so the
            // wrong clock is never written into the store.
            if (validated.Status is "offline" or "service_unavailable" or "rate_limited" or "temporary_unavailable")
            {
                var cachedAfterFailure = CachedEntitlement(stored, updateSeenAt: !clockRollback);
                if (cachedAfterFailure.Allowed) return cachedAfterFailure;
            }
            return validated;
        }
        // The normal path: no online check is due, so the receipt is verified and LastSeenAt is
        // refreshed.
        var cached = CachedEntitlement(stored, updateSeenAt: true);
        return cached.Allowed ? cached : await ValidateAsync(stored, force: true, allowCachedFallback: true);
    }

    /// <summary>
    /// Asks the server to release this machine's seat and clears the local license on success. A
    /// network failure keeps the local license so the request can be retried.
    /// </summary>
    public async Task<EntitlementResult> DeactivateThisComputerAsync()
    {
        var stored = _store.Load();
        if (stored is null) return EntitlementResult.Success("Licença local já estava removida.", null);
        try
        {
            using var response = await _http.PostAsJsonAsync("/api/v1/desktop/deactivate", new { email = stored.Email, key = stored.Key, fingerprint = _fingerprint.GetHash(), appVersion = AppVersion });
            var result = await ReadResult(response);
            // A device_mismatch denial means the server no longer ties this machine to the
            // license, so the local copy is cleared as if the request had succeeded.
            if (!result.Allowed && result.Status != "device_mismatch") return result.Result;
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            return EntitlementResult.Denied("Não foi possível conectar ao servidor para desativar este computador. Tente novamente com internet.", "offline");
        }
        _store.Clear();
        return EntitlementResult.Success("Computador desativado nesta licença.", null);
    }

    public void DeactivateLocal() => _store.Clear();

    /// <summary>
    /// Looks up company and region for an email/key pair without activating anything. The email is
    /// trimmed and lower-cased and the key trimmed. Any missing message falls back to a generic
    /// Portuguese text.
    /// </summary>
    public async Task<ActivationProfile> LookupActivationProfileAsync(string email, string key)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("/api/v1/desktop/license-profile", new { email = email.Trim().ToLowerInvariant(), key = key.Trim() });
            var json = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            // Allowed only when the status code is a success and the JSON holds "allowed": true. A
            // 200 without that property counts as not allowed.
            var allowed = response.IsSuccessStatusCode && json.TryGetProperty("allowed", out var allowedValue) && allowedValue.GetBoolean();
            var companyName = json.TryGetProperty("companyName", out var company) ? company.GetString() : null;
            var regionCode = json.TryGetProperty("regionCode", out var region) ? region.GetString() : null;
            var message = json.TryGetProperty("message", out var messageValue) ? messageValue.GetString() ?? "Não foi possível localizar o cadastro." : "Não foi possível localizar o cadastro.";
            return new ActivationProfile(allowed, companyName, regionCode, message);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // When the API base URL is loopback or localhost, the message points at the local
            // license server instead of the internet connection.
            return new ActivationProfile(false, null, null, IsLocalApi()
                ? "Não foi possível consultar o servidor local de licenças. Verifique se ele está aberto em 127.0.0.1:8080."
                : "É necessário estar conectado à internet para consultar a licença.");
        }
    }

    /// <summary>
    /// Registers this machine with the license. On success it caches the returned features, company
    /// and signatures, and writes a fresh stored license.
    /// </summary>
    public async Task<EntitlementResult> ActivateAsync(string email, string key, string companyName, string regionCode)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("/api/v1/desktop/activate", new
            {
                email,
                key = key.Trim(),
                fingerprint = _fingerprint.GetHash(),
                companyName,
                regionCode,
                deviceName = Environment.MachineName,
                platform = "windows-x64",
                appVersion = AppVersion
            });
            var result = await ReadResult(response);
            if (result.Allowed)
            {
                _currentFeatures = result.Features;
                _currentCompanyName = result.CompanyName;
                _currentCustomerSignature = result.CustomerSignature;
                _currentBrandSignature = result.BrandSignature;
                var now = DateTimeOffset.UtcNow;
                // The stored copy keeps the email trimmed and lower-cased and the key trimmed,
                // with the server receipt and a zero operation count. It takes the current time
                // for both validation and last-seen, so the first operations after activation can
                // use the cache.
                _store.Save(new StoredLicense(email.Trim().ToLowerInvariant(), key.Trim(), result.Receipt, now, regionCode, 0, now));
                _lastSuccess = DateTimeOffset.UtcNow;
            }
            return result.Result;
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            return EntitlementResult.Denied(IsLocalApi()
                ? "Não foi possível conectar ao servidor local de licenças para ativar."
                : "É necessário estar conectado à internet para ativar.", "offline");
        }
    }

    /// <summary>
    /// Sends one recorded export as a closure event. It returns true only when a license is stored,
    /// the receipt belongs to that license's account, the request succeeds and the body contains
    /// "ok": true. Network exceptions are not caught here and reach the caller.
    /// </summary>
    public async Task<bool> SendExportReceiptAsync(ExportReceipt receipt)
    {
        var stored = _store.Load();
        if (stored is null || receipt.Account != ExportJournal.AccountFor(stored)) return false;
        long remoteId = 0;
        // An id like "remote:42" yields 42 (the prefix is seven characters and compared
        // case-sensitively here). Any other id, or an unparsable suffix, sends null.
        long? equipmentId = receipt.EquipmentId?.StartsWith("remote:", StringComparison.Ordinal) == true
            && long.TryParse(receipt.EquipmentId[7..], out remoteId)
                ? remoteId
                : null;
        // The 12-second token covers both the POST and the body read. The shared client's own
        // 10-second timeout also applies.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        using var response = await _http.PostAsJsonAsync("/api/v1/desktop/events/closure", new
        {
            eventId = receipt.EventId,
            email = stored.Email,
            key = stored.Key,
            fingerprint = _fingerprint.GetHash(),
            regionCode = stored.RegionCode,
            finishType = receipt.FinishType,
            quantity = receipt.Quantity,
            equipmentId,
            equipmentName = receipt.EquipmentName,
            equipmentType = receipt.EquipmentType,
            material = receipt.Material,
            artWidthCm = (double?)null,
            artHeightCm = (double?)null,
            finalWidthCm = receipt.WidthCm,
            finalHeightCm = receipt.HeightCm,
            appVersion = AppVersion,
            exportedAt = receipt.ExportedAt,
            order = receipt.Order,
            file = Path.GetFileName(receipt.File),
            sha256 = receipt.Sha256,
            format = receipt.Format,
            dpi = receipt.Dpi,
            tool = receipt.Tool
        }, timeout.Token);
        if (!response.IsSuccessStatusCode) return false;
        // The body is parsed as raw JSON, so "ok" must be the literal true; a string "true" or a
        // missing property returns false.
        using var body = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync(timeout.Token));
        return body.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True;
    }

    /// <summary>
    /// Reports a finished job without any caller-visible failure. HTTP errors and exceptions are
    /// logged, and the local operation count is raised in every case once a license is stored.
    /// </summary>
    public async Task ReportClosureAsync(string finishType, int quantity, EquipmentProfile? equipment = null, double? artWidthCm = null, double? artHeightCm = null,
        double? finalWidthCm = null, double? finalHeightCm = null, string? materialName = null)
    {
        var stored = _store.Load();
        if (stored is null) return;
        // Only profiles whose id has the "remote:" prefix with a numeric suffix send a server id;
        // locally created profiles send null.
        var remoteId = EquipmentRemoteId(equipment);
        try
        {
            using var response = await _http.PostAsJsonAsync("/api/v1/desktop/events/closure", new
            {
                eventId = Guid.NewGuid(),
                email = stored.Email,
                key = stored.Key,
                fingerprint = _fingerprint.GetHash(),
                regionCode = stored.RegionCode,
                finishType,
                quantity,
                equipmentId = remoteId,
                equipmentName = string.IsNullOrWhiteSpace(equipment?.Id) ? null : equipment?.Name,
                equipmentType = EquipmentTypeCode(equipment?.Kind),
                material = string.IsNullOrWhiteSpace(materialName) ? null : materialName.Trim(),
                artWidthCm,
                artHeightCm,
                finalWidthCm,
                finalHeightCm,
                appVersion = AppVersion
            });
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                ErrorLog.Write(new InvalidOperationException($"Falha ao registrar fechamento: HTTP {(int)response.StatusCode} {body}"));
            }
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex);
        }
        finally
        {
            // Runs in finally, so offline or failed reports still move the counter toward the next
            // forced online check. A quantity of 0 or less counts as one operation.
            RegisterLocalOperation(Math.Max(1, quantity));
        }
    }

    /// <summary>
    /// Returns the account's equipment list and refreshes CurrentFinishNames. Any failure,
    /// including a non-success status or bad JSON, returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<RemoteEquipmentProfile>> GetEquipmentAsync()
    {
        var stored = _store.Load();
        if (stored is null) return [];
        try
        {
            using var response = await _http.PostAsJsonAsync("/api/v1/desktop/equipment", new { email = stored.Email, key = stored.Key, fingerprint = _fingerprint.GetHash(), appVersion = AppVersion });
            if (!response.IsSuccessStatusCode) return [];
            var envelope = await response.Content.ReadFromJsonAsync<EquipmentEnvelope>();
            CurrentFinishNames = envelope?.FinishNames ?? new Dictionary<string, string>();
            return envelope?.Equipment ?? [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Creates or updates an equipment profile on the server and returns the server's copy, or null
    /// when no license is stored or the call fails.
    /// </summary>
    public async Task<RemoteEquipmentProfile?> SaveEquipmentAsync(EquipmentProfile profile)
    {
        var stored = _store.Load();
        if (stored is null) return null;
        try
        {
            using var response = await _http.PostAsJsonAsync("/api/v1/desktop/equipment/upsert", new
            {
                email = stored.Email,
                key = stored.Key,
                fingerprint = _fingerprint.GetHash(),
                appVersion = AppVersion,
                id = EquipmentRemoteId(profile),
                name = profile.Name,
                equipmentType = EquipmentTypeCode(profile.Kind),
                materialWidthCm = profile.MaterialWidthCentimeters > 0 ? (double?)profile.MaterialWidthCentimeters : null,
                outputFormat = profile.OutputFormatIndex == 1 ? "PDF" : profile.OutputFormatIndex == 2 ? "TIF" : "JPG",
                cutEnabled = profile.Kind is "Plotter de corte" or "Impressão + corte",
                materialNames = profile.MaterialNames ?? new List<string>()
            });
            if (!response.IsSuccessStatusCode) return null;
            var envelope = await response.Content.ReadFromJsonAsync<EquipmentUpsertEnvelope>();
            return envelope?.Equipment;
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex);
            return null;
        }
    }

    /// <summary>
    /// Uses the signature details from the last successful online validation or activation;
    /// CachedEntitlement never sets them, so this does nothing until one such success.
    /// </summary>
    public async Task SyncCustomerSignatureAsync()
    {
        await SyncSignatureAssetAsync(_currentCustomerSignature, "assinatura-cliente-remota", settings => settings.CustomerLogoHash, settings => settings.CustomerLogoPath,
            (settings, path, hash) => settings with { CustomerLogoPath = path, CustomerLogoHash = hash });
    }

    public async Task SyncBrandSignatureAsync()
    {
        await SyncSignatureAssetAsync(_currentBrandSignature, "assinatura-beltenex-remota", settings => settings.BrandLogoHash, settings => settings.BrandLogoPath,
            (settings, path, hash) => settings with { BrandLogoPath = path, BrandLogoHash = hash });
    }

    /// <summary>
    /// Downloads a signature image into the settings folder and records its path and hash in the
    /// equipment settings. The three delegates let one routine update either the customer or the
    /// brand fields.
    /// </summary>
    private async Task SyncSignatureAssetAsync(CustomerSignatureInfo? signature, string fileStem,
        Func<EquipmentSettings, string?> currentHash,
        Func<EquipmentSettings, string?> currentPath,
        Func<EquipmentSettings, string, string, EquipmentSettings> update)
    {
        if (signature is null || string.IsNullOrWhiteSpace(signature.Hash) || string.IsNullOrWhiteSpace(signature.DownloadUrl)) return;
        try
        {
            var settings = EquipmentSettingsStore.Load();
            // Skips the download when the stored hash matches (case-insensitively) and the
            // recorded file still exists, so an image deleted by hand is fetched again.
            if (string.Equals(currentHash(settings), signature.Hash, StringComparison.OrdinalIgnoreCase) && File.Exists(currentPath(settings))) return;
            // An absolute download URL is used as given; a relative one such as "/files/x" is
            // resolved against the API base address.
            var url = Uri.TryCreate(signature.DownloadUrl, UriKind.Absolute, out var absolute) ? absolute : new Uri(_http.BaseAddress!, signature.DownloadUrl);
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return;
            // The declared length rejects oversized files before the body is read; responses
            // without a Content-Length pass here and are checked after download.
            if (response.Content.Headers.ContentLength is > 307_200) return;
            var bytes = await response.Content.ReadAsByteArrayAsync();
            // The same 307,200-byte limit is applied to the real byte count, and an empty body is
            // also rejected.
            if (bytes.Length == 0 || bytes.Length > 307_200) return;
            Directory.CreateDirectory(EquipmentSettingsStore.FolderPath);
            // Only "image/png" gets a .png extension; every other MIME type, including the default
            // from ReadSignatureInfo, is saved as .svg.
            var extension = signature.Mime.Equals("image/png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".svg";
            var destination = Path.Combine(EquipmentSettingsStore.FolderPath, fileStem + extension);
            await File.WriteAllBytesAsync(destination, bytes);
            // Settings are saved only after the file write completes, so a failed write leaves the
            // previous path and hash in place.
            EquipmentSettingsStore.Save(update(settings, destination, signature.Hash));
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex);
        }
    }

    /// <summary>
    /// Failures of any kind, including bad JSON, return an empty list so the caller can render
    /// nothing.
    /// </summary>
    public async Task<IReadOnlyList<InAppAd>> GetActiveAdsAsync()
    {
        try
        {
            var result = await _http.GetFromJsonAsync<AdsEnvelope>($"/api/v1/desktop/ads?appVersion={Uri.EscapeDataString(AppVersion)}");
            return result?.Ads ?? [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Duplicate ids are removed before sending; all errors are swallowed.
    /// </summary>
    public async Task ReportAdImpressionsAsync(IEnumerable<long> ids)
    {
        try { using var _ = await _http.PostAsJsonAsync("/api/v1/desktop/ads/impressions", new { ids = ids.Distinct().ToArray() }); }
        catch { }
    }

    public async Task ReportAdClickAsync(long id)
    {
        try { using var _ = await _http.PostAsJsonAsync($"/api/v1/desktop/ads/{id}/click", new { }); }
        catch { }
    }

    /// <summary>
    /// Performs the online validation that the public methods build on. Success saves the new
    /// receipt and resets the counter and timestamps. A "revoked" or "expired" denial deletes the
    /// stored license. Network failures, including 429 and 5xx responses turned into exceptions by
    /// ReadResult, fall back to the cached receipt when allowed.
    /// </summary>
    private async Task<EntitlementResult> ValidateAsync(StoredLicense stored, bool force, bool allowCachedFallback = true)
    {
        try
        {
            // With force false the server is skipped while no online check is due, and the receipt
            // alone decides.
            if (!force && !ShouldValidateOnline(stored, DateTimeOffset.UtcNow))
                return CachedEntitlement(stored, updateSeenAt: true);
            using var response = await _http.PostAsJsonAsync("/api/v1/desktop/validate", new
            {
                email = stored.Email,
                key = stored.Key,
                fingerprint = _fingerprint.GetHash(),
                appVersion = AppVersion
            });
            var result = await ReadResult(response);
            if (result.Allowed)
            {
                _currentFeatures = result.Features;
                _currentCompanyName = result.CompanyName;
                _currentCustomerSignature = result.CustomerSignature;
                _currentBrandSignature = result.BrandSignature;
                var validatedAt = DateTimeOffset.UtcNow;
                _store.Save(stored with
                {
                    Receipt = result.Receipt,
                    LastValidatedAt = validatedAt,
                    OperationsSinceValidation = 0,
                    LastSeenAt = validatedAt
                });
                _lastSuccess = validatedAt;
            }
            else if (result.Status is "revoked" or "expired")
            {
                _store.Clear();
            }
            return result.Result;
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // This is how a detected clock rollback becomes a denial: the caller disables the
            // fallback, and the server could not be reached.
            if (!allowCachedFallback)
                return EntitlementResult.Denied("A data/hora deste computador parece ter sido alterada. Conecte-se à internet para validar a licença.", "clock_rollback");
            var cached = CachedEntitlement(stored, updateSeenAt: true);
            if (cached.Allowed) return cached;
            // When the receipt is no longer valid, the connectivity probes separate "no internet"
            // (status "offline") from "internet works but licensing does not" (the cached
            // "service_unavailable" denial).
            if (!await HasInternetAsync())
                return EntitlementResult.Denied("Sem conexão com a internet e sem comprovante local válido para liberar a licença.", "offline");
            return cached;
        }
    }

    /// <summary>
    /// Accepts the license offline when the stored receipt verifies against the configured public
    /// key, this machine's fingerprint hash and the outage window in hours. It refreshes features
    /// and company name from the receipt, but not the signatures.
    /// </summary>
    private EntitlementResult CachedEntitlement(StoredLicense stored, bool updateSeenAt = false)
    {
        var verifier = new ReceiptVerifier(_settings.ReceiptPublicKeyPem);
        if (!verifier.IsValid(stored.Receipt, _fingerprint.GetHash(), _settings.OutageCacheHours))
            return EntitlementResult.Denied("O serviço de licenças está indisponível e não há comprovante de contingência válido.", "service_unavailable");
        var features = ReceiptVerifier.ReadFeatures(stored.Receipt);
        var companyName = ReceiptVerifier.ReadCompanyName(stored.Receipt);
        _currentFeatures = features;
        _currentCompanyName = companyName;
        var now = DateTimeOffset.UtcNow;
        _lastSuccess = now;
        // LastSeenAt is written only when asked, so a caller that suspects a wrong clock can
        // accept the receipt without storing that clock's time.
        if (updateSeenAt) _store.Save(stored with { LastSeenAt = now });
        return EntitlementResult.Success("Validação em contingência liberada.", features, companyName);
    }

    /// <summary>
    /// Returns true when no receipt or validation time is stored, or when the local calendar date
    /// differs from the last validation. It also returns true once the operation count reaches
    /// OperationsBeforeOnlineValidation - 1.
    /// </summary>
    private static bool ShouldValidateOnline(StoredLicense stored, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(stored.Receipt) || stored.LastValidatedAt is null) return true;
        // Dates are compared in local time, so a validation at 23:50 is due again after local
        // midnight even though only minutes have passed.
        if (stored.LastValidatedAt.Value.LocalDateTime.Date != now.LocalDateTime.Date) return true;
        return stored.OperationsSinceValidation >= OperationsBeforeOnlineValidation - 1;
    }

    /// <summary>
    /// LastSeenAt is set on validation, cached acceptance and each recorded operation, so any
    /// stored time more than the tolerance ahead of now signals a clock moved backwards.
    /// </summary>
    private static bool IsClockRollback(StoredLicense stored, DateTimeOffset now)
        => stored.LastSeenAt is not null && now + ClockRollbackTolerance < stored.LastSeenAt.Value;

    /// <summary>
    /// Reloads the license first, so it counts against the latest stored copy rather than a
    /// snapshot from earlier.
    /// </summary>
    private void RegisterLocalOperation(int count)
    {
        var stored = _store.Load();
        if (stored is null) return;
        var now = DateTimeOffset.UtcNow;
        // A negative stored count is treated as 0 and a count below 1 as 1. Example: stored 3 with
        // count 5 saves 8.
        var operations = Math.Max(0, stored.OperationsSinceValidation) + Math.Max(1, count);
        _store.Save(stored with { OperationsSinceValidation = operations, LastSeenAt = now });
    }

    /// <summary>
    /// Checks for general internet access after the licensing API failed, trying the configured
    /// connectivity URL and then two fixed public probe URLs. The first 2xx response ends the
    /// check.
    /// </summary>
    private async Task<bool> HasInternetAsync()
    {
        // A local licensing API makes public connectivity irrelevant, so it reports connected
        // without probing.
        if (IsLocalApi()) return true;
        var probes = new[]
        {
            _settings.ConnectivityUrl,
            "https://www.google.com/generate_204",
            "http://www.msftconnecttest.com/connecttest.txt"
        }.Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct()
            .ToArray();

        // A separate short-lived client with a 4-second timeout keeps the probes apart from the
        // licensing client. The worst case is about 12 seconds across three probes.
        using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        foreach (var url in probes)
        {
            try
            {
                using var response = await probe.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NoContent) return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// True for loopback addresses or the host name "localhost". A base URL that cannot be parsed
    /// counts as not local.
    /// </summary>
    private bool IsLocalApi()
    {
        return Uri.TryCreate(_settings.ApiBaseUrl, UriKind.Absolute, out var uri)
            && (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// TaskCanceledException is included because HttpClient reports its own timeout that way.
    /// </summary>
    private static bool IsNetworkFailure(Exception ex)
    {
        return ex is HttpRequestException or TaskCanceledException or TimeoutException;
    }

    /// <summary>
    /// Example: "1.4.2+a1b2" becomes "1.4.2". A string without '+' or starting with '+' is returned
    /// as it is.
    /// </summary>
    private static string CleanVersion(string version)
    {
        var plusIndex = version.IndexOf('+');
        return plusIndex > 0 ? version[..plusIndex] : version;
    }

    /// <summary>
    /// Turns a licensing response into both raw fields and a ready EntitlementResult. A 429 or any
    /// 5xx is thrown as HttpRequestException so that callers' network-failure handlers treat it
    /// like being offline.
    /// </summary>
    private static async Task<ApiResult> ReadResult(HttpResponseMessage response)
    {
        if ((int)response.StatusCode == 429)
            throw new HttpRequestException("Licensing rate limited", null);
        if ((int)response.StatusCode >= 500)
            throw new HttpRequestException("Licensing service unavailable", null);
        var json = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        var allowed = response.IsSuccessStatusCode && json.TryGetProperty("allowed", out var v) && v.GetBoolean();
        var message = json.TryGetProperty("message", out var m) ? m.GetString() ?? "Licença inválida." : "Licença inválida.";
        // A missing "status" becomes "invalid" on a success code and "temporary_unavailable"
        // otherwise. For example, a 404 without JSON status counts as temporarily unavailable.
        var status = json.TryGetProperty("status", out var s) ? s.GetString() ?? "invalid" : response.IsSuccessStatusCode ? "invalid" : "temporary_unavailable";
        var receipt = json.TryGetProperty("receipt", out var r) ? r.GetString() : null;
        // Features come from the JSON array with blank entries dropped. When no array is present
        // they are read from the receipt instead.
        var features = json.TryGetProperty("features", out var featuresJson) && featuresJson.ValueKind == System.Text.Json.JsonValueKind.Array
            ? featuresJson.EnumerateArray().Select(item => item.GetString()).Where(item => !string.IsNullOrWhiteSpace(item)).Cast<string>().ToArray()
            : ReceiptVerifier.ReadFeatures(receipt).ToArray();
        // A "companyName" property takes precedence even when it is null; only its absence falls
        // back to the receipt.
        var companyName = json.TryGetProperty("companyName", out var company) ? company.GetString() : ReceiptVerifier.ReadCompanyName(receipt);
        CustomerSignatureInfo? customerSignature = null;
        CustomerSignatureInfo? brandSignature = null;
        CommercialNoticeInfo? commercialNotice = null;
        DateTimeOffset? trialEndsAt = null;
        if (json.TryGetProperty("customerSignature", out var sig) && sig.ValueKind == System.Text.Json.JsonValueKind.Object)
            customerSignature = ReadSignatureInfo(sig);
        if (json.TryGetProperty("brandSignature", out var brandSig) && brandSig.ValueKind == System.Text.Json.JsonValueKind.Object)
            brandSignature = ReadSignatureInfo(brandSig);
        if (json.TryGetProperty("trialEndsAt", out var trialValue)
            && trialValue.ValueKind == System.Text.Json.JsonValueKind.String
            && DateTimeOffset.TryParse(trialValue.GetString(), out var parsedTrialEndsAt))
            trialEndsAt = parsedTrialEndsAt;
        if (json.TryGetProperty("commercialNotice", out var notice) && notice.ValueKind == System.Text.Json.JsonValueKind.Object)
            commercialNotice = ReadCommercialNotice(notice);
        // Denied results carry only message and status; features and the rest are left out of the
        // EntitlementResult and stay available on the ApiResult.
        return new ApiResult(allowed, status, receipt, features, companyName, customerSignature, brandSignature, trialEndsAt, commercialNotice,
            allowed
                ? EntitlementResult.Success(message, features, companyName, customerSignature, brandSignature, trialEndsAt, commercialNotice)
                : EntitlementResult.Denied(message, status));
    }

    /// <summary>
    /// Keeps the parsed fields beside the prebuilt result so callers can update cached state and
    /// the store without parsing again.
    /// </summary>
    private sealed record ApiResult(
        bool Allowed,
        string Status,
        string? Receipt,
        IReadOnlyList<string> Features,
        string? CompanyName,
        CustomerSignatureInfo? CustomerSignature,
        CustomerSignatureInfo? BrandSignature,
        DateTimeOffset? TrialEndsAt,
        CommercialNoticeInfo? CommercialNotice,
        EntitlementResult Result);

    private sealed record AdsEnvelope(IReadOnlyList<InAppAd> Ads);
    /// <summary>
    /// FinishNames is optional, so responses without it still deserialize and GetEquipmentAsync
    /// substitutes an empty map.
    /// </summary>
    private sealed record EquipmentEnvelope(
        IReadOnlyList<RemoteEquipmentProfile> Equipment,
        IReadOnlyDictionary<string, string>? FinishNames = null);
    private sealed record EquipmentUpsertEnvelope(bool Ok, RemoteEquipmentProfile? Equipment);

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Case-insensitive prefix check; "REMOTE:7" yields 7, while a null profile or id yields null.
    /// </summary>
    private static long? EquipmentRemoteId(EquipmentProfile? equipment)
        => (equipment?.Id ?? "").StartsWith("remote:", StringComparison.OrdinalIgnoreCase)
            && long.TryParse(equipment!.Id[7..], out var id) ? id : null;

    /// <summary>
    /// Maps the three Portuguese equipment kind labels to server codes; any other or null kind
    /// sends null.
    /// </summary>
    private static string? EquipmentTypeCode(string? kind)
        => kind switch
        {
            "Plotter de corte" => "plotter",
            "Impressão + corte" => "impressao_corte",
            "Impressão" => "impressao",
            _ => null
        };

    /// <summary>
    /// Returns null unless both "hash" and "downloadUrl" exist and are non-blank. A missing or null
    /// "mime" defaults to "image/svg+xml".
    /// </summary>
    private static CustomerSignatureInfo? ReadSignatureInfo(System.Text.Json.JsonElement sig)
    {
        if (!sig.TryGetProperty("hash", out var hash) || !sig.TryGetProperty("downloadUrl", out var url)) return null;
        var mime = sig.TryGetProperty("mime", out var m) ? m.GetString() ?? "image/svg+xml" : "image/svg+xml";
        var hashText = hash.GetString() ?? "";
        var urlText = url.GetString() ?? "";
        return !string.IsNullOrWhiteSpace(hashText) && !string.IsNullOrWhiteSpace(urlText)
            ? new CustomerSignatureInfo(hashText, mime, urlText)
            : null;
    }

    /// <summary>
    /// Missing text fields become empty strings and missing action fields null. A blank message
    /// drops the whole notice.
    /// </summary>
    private static CommercialNoticeInfo? ReadCommercialNotice(System.Text.Json.JsonElement notice)
    {
        var type = notice.TryGetProperty("type", out var typeValue) ? typeValue.GetString() ?? "" : "";
        var title = notice.TryGetProperty("title", out var titleValue) ? titleValue.GetString() ?? "" : "";
        var message = notice.TryGetProperty("message", out var messageValue) ? messageValue.GetString() ?? "" : "";
        var actionLabel = notice.TryGetProperty("actionLabel", out var actionLabelValue) ? actionLabelValue.GetString() : null;
        var actionUrl = notice.TryGetProperty("actionUrl", out var actionUrlValue) ? actionUrlValue.GetString() : null;
        return string.IsNullOrWhiteSpace(message) ? null : new CommercialNoticeInfo(type, title, message, actionLabel, actionUrl);
    }
}
