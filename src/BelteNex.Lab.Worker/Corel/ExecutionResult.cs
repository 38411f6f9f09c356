
namespace BelteNex.Corel;

/// <summary>
/// Resultado da execucao do workflow. ExportedFile vem null
/// quando a execucao e cancelada.
/// </summary>
internal sealed record ExecutionResult(bool Approved, string? ExportedFile)
{
    /// <summary>
    /// Shared instance for a cancelled run: not approved, no exported file. Record equality
    /// compares values, so a new (false, null) also equals it.
    /// </summary>
    public static readonly ExecutionResult Canceled = new(false, null);
}
