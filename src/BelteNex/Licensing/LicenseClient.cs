/*
 * Activates a desktop license through a dialog, checks it against an HTTP licensing API, and falls
 * back to a signed local receipt when the API cannot be reached. License state (receipt, last
 * validation time, operation counter, last-seen time) lives in the secure store and is loaded and
 * saved on each call, while the latest features, company name and signature info are kept in
 * memory for callers. ValidateOrActivateAsync runs at startup, RevalidateBeforeOperationAsync runs
 * before each operation, and ReportClosureAsync raises the operation counter that decides when the
 * next online check is due. Equipment lists, signature images, ads and ad metrics are fetched or
 * posted separately, and failures there are logged or ignored rather than thrown.
 */
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using BelteNex.Security;
using BelteNex.UI;

namespace BelteNex.Licensing;

/// <summary>
/// Owns one HttpClient for its lifetime; Dispose releases it, so an instance must not be used after
/// disposal.
/// </summary>
internal sealed class LicenseClient : IDisposable
{
    // online a cada 5 operacoes
    private const int OperationsBeforeOnlineValidation = 5;
    /// <summary>
    /// The clock may read up to 10 minutes earlier than the stored LastSeenAt before it counts as
    /// rolled back; with LastSeenAt at 12:00, a clock at 11:51 passes and 11:49 forces an online
    /// check.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Uses the informational version if present, else the assembly version, else the literal
    /// "local"; the value goes into the User-Agent header and every request body.
    /// </summary>
    private static readonly string AppVersion = typeof(LicenseClient).Assembly
        .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(LicenseClient).Assembly.GetName().Version?.ToString()
        ?? "local";
    private readonly AppSettings _settings;
    private readonly SecureLicenseStore _store;
    private readonly MachineFingerprint _fingerprint;
    private readonly HttpClient _http;
    /// <summary>
    /// Time of the latest allowed result, set by activation, online validation and cached fallback.
    /// </summary>
    private DateTimeOffset _lastSuccess = DateTimeOffset.MinValue;
    /// <summary>
    /// Empty until some validation or activation succeeds; replaced wholesale on each allowed
    /// result.
    /// </summary>
    private IReadOnlyList<string> _currentFeatures = Array.Empty<string>();
    private string? _currentCompanyName;
    /// <summary>
    /// Set only from online results; the cached receipt path leaves both signature fields
    /// unchanged.
    /// </summary>
    private CustomerSignatureInfo? _currentCustomerSignature;
    private CustomerSignatureInfo? _currentBrandSignature;

    public IReadOnlyList<string> CurrentFeatures => _currentFeatures;
    public string? CurrentCompanyName => _currentCompanyName;
    public CustomerSignatureInfo? CurrentCustomerSignature => _currentCustomerSignature;
    public CustomerSignatureInfo? CurrentBrandSignature => _currentBrandSignature;
    public string ApiBaseUrl => _settings.ApiBaseUrl;

    public LicenseClient(AppSettings settings, SecureLicenseStore store, MachineFingerprint fingerprint)
    {
        _settings = settings;
        _store = store;
        _fingerprint = fingerprint;
        // A request that exceeds the 10-second timeout surfaces as TaskCanceledException, which
        // IsNetworkFailure treats as being offline.
        _http = new HttpClient { BaseAddress = new Uri(settings.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"BelteNex/{AppVersion} Windows");
    }

    /// <summary>
    /// Startup path: with a stored license, forces an online check and returns it if allowed. The
    /// four statuses that mean the saved email, key or device is wrong wipe the store and reopen
    /// activation. Any other denial, such as revoked or offline, is returned unchanged. Without a
    /// stored license, the activation dialog opens at once. Cancelling the dialog yields a Denied
    /// result with status "invalid".
    /// </summary>
    public async Task<EntitlementResult> ValidateOrActivateAsync()
    {
        var stored = _store.Load();
        if (stored is not null)
        {
            // Even when forced, a network failure inside ValidateAsync can still return an allowed
            // result from the cached receipt.
            var current = await ValidateAsync(stored, true);
            if (current.Allowed) return current;
            if (current.Status is "invalid" or "not_found" or "company_required" or "device_mismatch")
            {
                // The store is cleared before the dialog opens, so a cancelled retry leaves no
                // stale license and the next start goes straight to activation.
                _store.Clear();
                MessageBox.Show(
                    current.Status == "device_mismatch"
                        ? "Este computador não está ativo nesta licença. Vamos abrir a ativação para entrar novamente ou liberar este computador."
                        : "A licença salva neste computador não foi localizada neste ambiente. Vamos abrir a ativação para informar o e-mail e a chave corretos.",
                    "BelteNex — Licença", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The dialog gets LookupActivationProfileAsync as a callback to look up the
                // company and region for an email and key before activating.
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
    /// Forces an online check when the clock looks rolled back or ShouldValidateOnline says one is
    /// due. Otherwise the cached receipt is used and the server is contacted only if the receipt no
    /// longer verifies.
    /// </summary>
    public async Task<EntitlementResult> RevalidateBeforeOperationAsync()
    {
        var stored = _store.Load();
        if (stored is null) return EntitlementResult.Denied("Licença não ativada.", "invalid");
        var now = DateTimeOffset.UtcNow;
        var clockRollback = IsClockRollback(stored, now);
        if (clockRollback || ShouldValidateOnline(stored, now))
        {
            // Under a rollback, cached fallback is disabled, so a network failure yields
            // "clock_rollback" instead of a cached pass.
            var online = await ValidateAsync(stored, true, allowCachedFallback: !clockRollback);
            if (online.Allowed) return online;
            // Statuses treated as temporary retry the cached receipt. These can still come from
            // the server itself, e.g. "temporary_unavailable" from ReadResult's default. During a
            // rollback LastSeenAt is not rewritten, so the earlier, later timestamp keeps flagging
            // the rollback.
            if (online.Status is "offline" or "service_unavailable" or "rate_limited" or "temporary_unavailable")
            {
                var cached = CachedEntitlement(stored, updateSeenAt: !clockRollback);
                if (cached.Allowed) return cached;
            }
            return online;
        }

        var local = CachedEntitlement(stored, updateSeenAt: true);
        // A receipt that fails verification falls through to a forced online check with the
        // default cached fallback.
        return local.Allowed ? local : await ValidateAsync(stored, true);
    }

    /// <summary>
    /// Asks the server to release this machine. A server denial keeps the local license, except
    /// "device_mismatch", which means the machine is not bound anyway and is treated as done. 429
    /// and 5xx replies are raised as exceptions by ReadResult and so also end up in the offline
    /// branch.
    /// </summary>
    public async Task<EntitlementResult> DeactivateThisComputerAsync()
    {
        var stored = _store.Load();
        // Returns success without any request when no license is stored.
        if (stored is null)
            return EntitlementResult.Success("Licença local já estava removida.", null, null, null, null);

        try
        {
            var response = await _http.PostAsJsonAsync("/api/v1/desktop/deactivate", new
            {
                email = stored.Email,
                key = stored.Key,
                hardwareHash = _fingerprint.GetHash(),
                appVersion = AppVersion
            });
            var result = await ReadResult(response);
            if (!result.Allowed && result.Status != "device_mismatch")
                return result.Result;
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // Local state is kept on network failure so the user can retry with a connection.
            return EntitlementResult.Denied(
                "Não foi possível conectar ao servidor para desativar este computador. Tente novamente com internet.",
                "offline");
        }

        _store.Clear();
        return EntitlementResult.Success("Computador desativado nesta licença.", null, null, null, null);
    }

    /// <summary>
    /// Removes only the local license; the server is not told, so the machine remains counted
    /// there.
    /// </summary>
    public void DeactivateLocal() => _store.Clear();

    /// <summary>
    /// Looks up the company and region the server holds for an email and key, with the email
    /// trimmed and lowercased. "allowed" counts only when the HTTP status is a success and the JSON
    /// field is true; a missing message gets a default text.
    /// </summary>
    private async Task<ActivationProfile> LookupActivationProfileAsync(string email, string key)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("/api/v1/desktop/license-profile", new
            {
                email = email.Trim().ToLowerInvariant(),
                key = key.Trim()
            });
            var payload = await response.Content.ReadFromJsonAsync<JsonElement>();
            var allowed = response.IsSuccessStatusCode && payload.TryGetProperty("allowed", out var allowedElement) && allowedElement.GetBoolean();
            var companyName = payload.TryGetProperty("companyName", out var companyElement) ? companyElement.GetString() : null;
            var regionCode = payload.TryGetProperty("regionCode", out var regionElement) ? regionElement.GetString() : null;
            var message = payload.TryGetProperty("message", out var messageElement)
                ? messageElement.GetString() ?? "Não foi possível localizar o cadastro."
                : "Não foi possível localizar o cadastro.";
            return new ActivationProfile(allowed, companyName, regionCode, message);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // The error message differs for a loopback API, pointing to the local license server
            // instead of the internet connection.
            return new ActivationProfile(false, null, null, IsLocalApi()
                ? "Nao foi possivel consultar o servidor local de licencas. Verifique se ele esta aberto em 127.0.0.1:8080."
                : "E necessario estar conectado a internet para consultar a licenca.");
        }
    }

    /// <summary>
    /// Sends the activation with this machine's hardware hash. When allowed, it updates the
    /// in-memory state and saves a new stored license with the email trimmed and lowercased, the
    /// returned receipt and region, and a zero counter. The activation time fills both timestamps,
    /// so later checks that day use the receipt until the counter is due.
    /// </summary>
    private async Task<EntitlementResult> ActivateAsync(string email, string key, string companyName, string regionCode)
    {
        ApiResult result;
        try
        {
            var response = await _http.PostAsJsonAsync("/api/v1/desktop/activate", new
            {
                email,
                key = key.Trim(),
                hardwareHash = _fingerprint.GetHash(),
                companyName,
                regionCode,
                deviceName = Environment.MachineName,
                osVersion = "windows-x64",
                appVersion = AppVersion
            });
            result = await ReadResult(response);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // Network failure leaves the store and in-memory state untouched.
            return EntitlementResult.Denied(
                IsLocalApi()
                    ? "Nao foi possivel conectar ao servidor local de licencas para ativar."
                    : "E necessario estar conectado a internet para ativar.", "offline");
        }

        if (result.Allowed)
        {
            _currentFeatures = result.Features;
            _currentCompanyName = result.CompanyName;
            _currentCustomerSignature = result.CustomerSignature;
            _currentBrandSignature = result.BrandSignature;
            var activationDate = DateTimeOffset.UtcNow;
            _store.Save(new StoredLicense(
                email.Trim().ToLowerInvariant(), key.Trim(), result.Receipt, activationDate, regionCode, 0, activationDate));
            _lastSuccess = DateTimeOffset.UtcNow;
        }
        return result.Result;
    }

    /// <summary>
    /// Posts a closure event with a fresh GUID per call, so a retried call is a distinct event.
    /// HTTP errors and exceptions are logged, never thrown, and the operation is counted locally in
    /// every case. Nothing is sent or counted when no license is stored.
    /// </summary>
    public async Task ReportClosureAsync(string finishType, int quantity, EquipmentProfile? equipment = null)
    {
        var stored = _store.Load();
        if (stored is null) return;
        // Only ids of the form "remote:<number>" map to a backend id; local equipment sends null.
        var backendEquipmentId = EquipmentRemoteId(equipment);
        try
        {
            // The equipment name is sent only when the profile has a non-blank Id; the type is
            // sent as a backend code from EquipmentTypeCode.
            using var response = await _http.PostAsJsonAsync("/api/v1/desktop/events/closure", new
            {
                eventUuid = Guid.NewGuid(),
                email = stored.Email,
                key = stored.Key,
                hardwareHash = _fingerprint.GetHash(),
                regionCode = stored.RegionCode,
                finishType,
                quantity,
                backendEquipmentId,
                equipmentName = string.IsNullOrWhiteSpace(equipment?.Id) ? null : equipment?.Name,
                equipmentType = EquipmentTypeCode(equipment?.Kind),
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
            // Counted in finally so a failed post still advances the counter; quantity 0 or
            // negative counts as one operation.
            RegisterLocalOperation(Math.Max(1, quantity));
        }
    }

    /// <summary>
    /// Any failure, non-success status or missing license yields an empty list, so callers cannot
    /// tell an error from no equipment.
    /// </summary>
    public async Task<IReadOnlyList<RemoteEquipmentProfile>> GetEquipmentAsync()
    {
        var stored = _store.Load();
        if (stored is null)
            return Array.Empty<RemoteEquipmentProfile>();

        try
        {
            var response = await _http.PostAsJsonAsync("/api/v1/desktop/equipment", new
            {
                email = stored.Email,
                key = stored.Key,
                hardwareHash = _fingerprint.GetHash(),
                appVersion = AppVersion
            });
            if (!response.IsSuccessStatusCode) return Array.Empty<RemoteEquipmentProfile>();
            var payload = await response.Content.ReadFromJsonAsync<EquipmentEnvelope>();
            return payload?.Equipment ?? Array.Empty<RemoteEquipmentProfile>();
        }
        catch
        {
            return Array.Empty<RemoteEquipmentProfile>();
        }
    }

    /// <summary>
    /// Uses the signature info from the latest online result; it does nothing before one has
    /// succeeded.
    /// </summary>
    public async Task SyncCustomerSignatureAsync()
    {
        await SyncSignatureAssetAsync(
            _currentCustomerSignature,
            "assinatura-cliente-remota",
            settings => settings.CustomerLogoHash,
            settings => settings.CustomerLogoPath,
            (settings, path, hash) => settings with { CustomerLogoPath = path, CustomerLogoHash = hash });
    }

    public async Task SyncBrandSignatureAsync()
    {
        await SyncSignatureAssetAsync(
            _currentBrandSignature,
            "assinatura-beltenex-remota",
            settings => settings.BrandLogoHash,
            settings => settings.BrandLogoPath,
            (settings, path, hash) => settings with { BrandLogoPath = path, BrandLogoHash = hash });
    }

    /// <summary>
    /// Downloads a signature image only when it changed. It skips when there is no info, when the
    /// saved hash matches ignoring case and the file exists, or when the download fails or exceeds
    /// 300 KiB. The file is written as the stem plus ".png" for image/png and ".svg" for any other
    /// type, and only then are the new path and hash saved to settings. All exceptions are logged.
    /// </summary>
    private async Task SyncSignatureAssetAsync(
        CustomerSignatureInfo? signature,
        string fileStem,
        Func<EquipmentSettings, string> currentHash,
        Func<EquipmentSettings, string> currentPath,
        Func<EquipmentSettings, string, string, EquipmentSettings> update)
    {
        if (signature is null || string.IsNullOrWhiteSpace(signature.Hash) || string.IsNullOrWhiteSpace(signature.DownloadUrl))
            return;

        try
        {
            var settings = EquipmentSettingsStore.Load();
            if (string.Equals(currentHash(settings), signature.Hash, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(currentPath(settings)))
                return;

            var uri = Uri.TryCreate(signature.DownloadUrl, UriKind.Absolute, out var absolute)
                ? absolute
                : new Uri(_http.BaseAddress!, signature.DownloadUrl);
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode) return;
            // A missing Content-Length does not match the pattern, so the size is checked again
            // after reading the body.
            if (response.Content.Headers.ContentLength is > 300L * 1024L) return;

            var bytes = await response.Content.ReadAsByteArrayAsync();
            // An empty body is rejected as well as an oversized one.
            if (bytes.Length == 0 || bytes.Length > 300 * 1024) return;

            Directory.CreateDirectory(EquipmentSettingsStore.FolderPath);
            var extension = signature.Mime.Equals("image/png", StringComparison.OrdinalIgnoreCase) ? ".png" : ".svg";
            var destination = Path.Combine(EquipmentSettingsStore.FolderPath, fileStem + extension);
            await File.WriteAllBytesAsync(destination, bytes);
            EquipmentSettingsStore.Save(update(settings, destination, signature.Hash));
        }
        catch (Exception ex)
        {
            ErrorLog.Write(ex);
        }
    }

    /// <summary>
    /// GetFromJsonAsync throws on non-success statuses; those and any other error return an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<InAppAd>> GetActiveAdsAsync()
    {
        try
        {
            var payload = await _http.GetFromJsonAsync<AdsEnvelope>("/api/v1/desktop/ads");
            return payload?.Ads ?? Array.Empty<InAppAd>();
        }
        catch { return Array.Empty<InAppAd>(); }
    }

    public async Task ReportAdImpressionsAsync(IEnumerable<long> ids)
    {
        // Duplicate ids are removed before posting; the response is disposed unread.
        try { using var r = await _http.PostAsJsonAsync("/api/v1/desktop/ads/impressions", new { ids = ids.Distinct().ToArray() }); }
        catch { /* metrica silenciosa */ }
    }

    public async Task ReportAdClickAsync(long id)
    {
        try { using var r = await _http.PostAsJsonAsync($"/api/v1/desktop/ads/{id}/click", new { }); }
        catch { /* metrica silenciosa */ }
    }

    private sealed record AdsEnvelope(IReadOnlyList<InAppAd> Ads);

    private sealed record EquipmentEnvelope(IReadOnlyList<RemoteEquipmentProfile> Equipment);

    /// <summary>
    /// Online validation. An allowed result refreshes memory and saves the new receipt, resets the
    /// counter and stamps both timestamps. "revoked" or "expired" wipes the store; other denials
    /// leave it. Network failures, including 429 and 5xx raised by ReadResult, go to the cached
    /// receipt unless fallback is disabled.
    /// </summary>
    private async Task<EntitlementResult> ValidateAsync(StoredLicense stored, bool force, bool allowCachedFallback = true)
    {
        try
        {
            if (!force && !ShouldValidateOnline(stored, DateTimeOffset.UtcNow))
                return CachedEntitlement(stored, updateSeenAt: true);

            var response = await _http.PostAsJsonAsync("/api/v1/desktop/validate", new
            {
                email = stored.Email,
                key = stored.Key,
                hardwareHash = _fingerprint.GetHash(),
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
                // Removing the license here stops the cached receipt from granting access after
                // the server has refused it.
                _store.Clear();
            }
            return result.Result;
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // With fallback disabled for a rollback, the receipt is not consulted and only a
            // reachable server can allow access.
            if (!allowCachedFallback)
                return EntitlementResult.Denied(
                    "A data/hora deste computador parece ter sido alterada. Conecte-se à internet para validar a licença.",
                    "clock_rollback");

            // A valid receipt lets work continue through an outage and moves LastSeenAt forward.
            var cached = CachedEntitlement(stored, updateSeenAt: true);
            if (cached.Allowed) return cached;

            // sem comprovante valido: confirma se e mesmo falta de internet (nao o servico fora do ar)
            if (!await HasInternetAsync())
                return EntitlementResult.Denied("Sem conexão com a internet e sem comprovante local válido para liberar a licença.", "offline");
            // The internet is up, so the licensing service is the problem; the cached denial with
            // status "service_unavailable" is returned.
            return cached;
        }
    }

    /// <summary>
    /// Verifies the stored receipt against the configured public key, this machine's hardware hash
    /// and OutageCacheHours. On success it takes features and company name from the receipt,
    /// without signature info. It does not reset the operation counter, so a due online check stays
    /// due.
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
        if (updateSeenAt)
            _store.Save(stored with { LastSeenAt = now });
        return EntitlementResult.Success("Validação em contingência liberada.", features, companyName, null, null);
    }

    /// <summary>
    /// An online check is due when there is no receipt or past validation, when the local date
    /// changed, or when the counter reaches 4. After validation the counter is 0; four single
    /// closures raise it to 4, so the fifth operation is checked online. One closure with quantity
    /// 10 makes the next check due at once.
    /// </summary>
    private static bool ShouldValidateOnline(StoredLicense stored, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(stored.Receipt) || stored.LastValidatedAt is null)
            return true;
        // Dates are compared in local time, so the first operation after local midnight goes
        // online.
        if (stored.LastValidatedAt.Value.LocalDateTime.Date != now.LocalDateTime.Date)
            return true;

        return stored.OperationsSinceValidation >= OperationsBeforeOnlineValidation - 1;
    }

    /// <summary>
    /// Without a LastSeenAt the clock can never be flagged as rolled back.
    /// </summary>
    private static bool IsClockRollback(StoredLicense stored, DateTimeOffset now) =>
        stored.LastSeenAt is not null && now + ClockRollbackTolerance < stored.LastSeenAt.Value;

    /// <summary>
    /// A negative stored counter is treated as 0, at least one operation is added, and LastSeenAt
    /// is stamped for rollback detection.
    /// </summary>
    private void RegisterLocalOperation(int count)
    {
        var stored = _store.Load();
        if (stored is null) return;
        var now = DateTimeOffset.UtcNow;
        var operations = Math.Max(0, stored.OperationsSinceValidation) + Math.Max(1, count);
        _store.Save(stored with { OperationsSinceValidation = operations, LastSeenAt = now });
    }

    // endpoint leve so de conectividade (generate_204 do Google) + Microsoft como reserva;
    // HEAD/204/200 valem como "tem internet". Usado apenas para dar a mensagem certa ao cliente.
    private async Task<bool> HasInternetAsync()
    {
        // A loopback API counts as connected, so an outage there yields "service_unavailable" and
        // not "offline".
        if (IsLocalApi())
            return true;

        // The configured URL is tried first; blank entries and duplicates are dropped, and the
        // first 2xx reply wins.
        string[] probes =
        [
            _settings.ConnectivityUrl,
            "https://www.google.com/generate_204",
            "http://www.msftconnecttest.com/connecttest.txt"
        ];
        // A separate client with a 4-second timeout, so three unreachable probes take about 12
        // seconds at most.
        using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        foreach (var url in probes.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct())
        {
            try
            {
                using var response = await probe.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.NoContent) return true;
            }
            catch { /* tenta o proximo */ }
        }
        return false;
    }

    /// <summary>
    /// True for a loopback address or the host "localhost"; an unparsable base URL gives false.
    /// </summary>
    private bool IsLocalApi() =>
        Uri.TryCreate(_settings.ApiBaseUrl, UriKind.Absolute, out var uri) &&
        (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// TaskCanceledException covers HttpClient timeouts; other exceptions, such as malformed JSON,
    /// are not caught as network failures.
    /// </summary>
    private static bool IsNetworkFailure(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or TimeoutException;

    /// <summary>
    /// Turns 429 and any 5xx into HttpRequestException so callers handle them like being offline
    /// and may use the cached receipt. Other replies are parsed as JSON, and "allowed" needs both a
    /// 2xx status and a true field.
    /// </summary>
    private static async Task<ApiResult> ReadResult(HttpResponseMessage response)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
            throw new HttpRequestException("Licensing rate limited", null, response.StatusCode);
        if ((int)response.StatusCode >= 500)
            throw new HttpRequestException("Licensing service unavailable", null, response.StatusCode);

        var payload = await response.Content.ReadFromJsonAsync<JsonElement>();
        var allowed = response.IsSuccessStatusCode && payload.TryGetProperty("allowed", out var allowedElement) && allowedElement.GetBoolean();
        var message = payload.TryGetProperty("message", out var messageElement) ? messageElement.GetString() ?? "Licença inválida." : "Licença inválida.";
        // Without a "status" field, a 2xx reply becomes "invalid" and any other reply
        // "temporary_unavailable"; a 404 with no status is therefore retried from cache by
        // RevalidateBeforeOperationAsync.
        var status = payload.TryGetProperty("status", out var statusElement) ? statusElement.GetString() ?? "invalid" : response.IsSuccessStatusCode ? "invalid" : "temporary_unavailable";
        var receipt = payload.TryGetProperty("receipt", out var receiptElement) ? receiptElement.GetString() : null;
        // Blank or null feature entries are dropped; with no array, the features come from the
        // receipt.
        var features = payload.TryGetProperty("features", out var featuresElement) && featuresElement.ValueKind == JsonValueKind.Array
            ? featuresElement.EnumerateArray().Select(item => item.GetString()).Where(item => !string.IsNullOrWhiteSpace(item)).Cast<string>().ToArray()
            : ReceiptVerifier.ReadFeatures(receipt).ToArray();
        var companyName = payload.TryGetProperty("companyName", out var companyElement)
            ? companyElement.GetString()
            : ReceiptVerifier.ReadCompanyName(receipt);
        CustomerSignatureInfo? customerSignature = null;
        CustomerSignatureInfo? brandSignature = null;
        if (payload.TryGetProperty("customerSignature", out var signatureElement) &&
            signatureElement.ValueKind == JsonValueKind.Object)
            customerSignature = ReadSignatureInfo(signatureElement);
        if (payload.TryGetProperty("brandSignature", out var brandElement) &&
            brandElement.ValueKind == JsonValueKind.Object)
            brandSignature = ReadSignatureInfo(brandElement);

        // The ready EntitlementResult carries the message and, on denial, the resolved status.
        return new ApiResult(
            allowed, status, receipt, features, companyName, customerSignature, brandSignature,
            allowed ? EntitlementResult.Success(message, features, companyName, customerSignature, brandSignature) : EntitlementResult.Denied(message, status));
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// "remote:42" gives 42, and the prefix match ignores case; "remote:abc", "local:1" or a null
    /// profile give null.
    /// </summary>
    private static long? EquipmentRemoteId(EquipmentProfile? equipment)
    {
        const string prefix = "remote:";
        var value = equipment?.Id ?? "";
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               long.TryParse(value[prefix.Length..], out var id)
            ? id
            : null;
    }

    /// <summary>
    /// Matches the exact display labels; any other or null kind sends null.
    /// </summary>
    private static string? EquipmentTypeCode(string? kind) => kind switch
    {
        "Plotter de corte" => "plotter",
        "Impressão + corte" => "impressao_corte",
        "Impressão" => "impressao",
        _ => null
    };

    /// <summary>
    /// Both hash and downloadUrl must be present and non-blank, otherwise null; a missing mime
    /// defaults to image/svg+xml.
    /// </summary>
    private static CustomerSignatureInfo? ReadSignatureInfo(JsonElement sig)
    {
        if (!sig.TryGetProperty("hash", out var hashElement) ||
            !sig.TryGetProperty("downloadUrl", out var urlElement)) return null;
        var hash = hashElement.GetString() ?? "";
        var mime = sig.TryGetProperty("mime", out var mimeElement) ? (mimeElement.GetString() ?? "image/svg+xml") : "image/svg+xml";
        var url = urlElement.GetString() ?? "";
        return string.IsNullOrWhiteSpace(hash) || string.IsNullOrWhiteSpace(url) ? null : new CustomerSignatureInfo(hash, mime, url);
    }

    /// <summary>
    /// Parsed reply fields plus a ready EntitlementResult, so callers can update state and return
    /// the result without reparsing.
    /// </summary>
    private sealed record ApiResult(
        bool Allowed, string Status, string? Receipt, IReadOnlyList<string> Features, string? CompanyName,
        CustomerSignatureInfo? CustomerSignature, CustomerSignatureInfo? BrandSignature, EntitlementResult Result);
}
