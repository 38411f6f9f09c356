/*
 * Immutable records describing the outcome of a license check: whether use is allowed, a message,
 * a status, and optional features, company, signature and notice data. Two factories build the
 * allowed and denied cases.
 */
namespace BelteNex.Licensing;

internal sealed record EntitlementResult(
    bool Allowed,
    string Message,
    string Status = "invalid",
    IReadOnlyList<string>? Features = null,
    string? CompanyName = null,
    CustomerSignatureInfo? CustomerSignature = null,
    CustomerSignatureInfo? BrandSignature = null,
    DateTimeOffset? TrialEndsAt = null,
    CommercialNoticeInfo? CommercialNotice = null)
{
    /// <summary>
    /// Sets Allowed to true and Status to "active"; any optional value left out stays null.
    /// </summary>
    public static EntitlementResult Success(
        string message = "Licença válida.",
        IReadOnlyList<string>? features = null,
        string? companyName = null,
        CustomerSignatureInfo? customerSignature = null,
        CustomerSignatureInfo? brandSignature = null,
        DateTimeOffset? trialEndsAt = null,
        CommercialNoticeInfo? commercialNotice = null) =>
        new(true, message, "active", features, companyName, customerSignature, brandSignature, trialEndsAt, commercialNotice);

    /// <summary>
    /// Leaves every optional field null; status defaults to "invalid".
    /// </summary>
    public static EntitlementResult Denied(string message, string status = "invalid") => new(false, message, status);
}

internal sealed record CustomerSignatureInfo(string Hash, string Mime, string DownloadUrl);

/// <summary>
/// Only the Success factory accepts this notice, so a denied result never carries one.
/// </summary>
internal sealed record CommercialNoticeInfo(
    string Type,
    string Title,
    string Message,
    string ActionLabel,
    string ActionUrl);
