namespace BelteNex.Licensing;

/// <summary>
/// Representa os dados da assinatura digital do cliente.
/// </summary>
internal sealed record CustomerSignatureInfo(string Hash, string Mime, string DownloadUrl);
