namespace BelteNex.Licensing;

/// <summary>
/// One message or ad from the server's ads list (camelCase JSON).
/// </summary>
internal sealed record InAppAd(long Id, string Title, string Message, string? TargetUrl, string? ImageUrl);
