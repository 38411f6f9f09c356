/*
 * Holds the outcome of a license entitlement check: whether access is allowed, a message, a status
 * string, and optional features, company name and signatures.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelteNex.Licensing;

internal sealed record EntitlementResult(bool Allowed, string Message, string Status = "invalid", IReadOnlyList<string>? Features = null, string? CompanyName = null, CustomerSignatureInfo? CustomerSignature = null, CustomerSignatureInfo? BrandSignature = null)
{
    /// <summary>
    /// Always sets Allowed to true and Status to "active".
    /// </summary>
    public static EntitlementResult Success(string message = "Licença válida.", IReadOnlyList<string>? features = null, string? companyName = null, CustomerSignatureInfo? customerSignature = null, CustomerSignatureInfo? brandSignature = null) => new(true, message, "active", features, companyName, customerSignature, brandSignature);
    /// <summary>
    /// Leaves features, company name and both signatures null.
    /// </summary>
    public static EntitlementResult Denied(string message, string status = "invalid") => new(false, message, status);
}
