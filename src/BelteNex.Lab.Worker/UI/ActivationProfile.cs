/*
 * Activation lookup result: found flag, company name, region code, message.
 */
namespace BelteNex.UI;

internal sealed record ActivationProfile(bool Found, string? CompanyName, string? RegionCode, string Message);
