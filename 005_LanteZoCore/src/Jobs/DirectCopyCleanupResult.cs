namespace LanteZo.Core.Jobs;

/// <summary>
/// Outcome of an explicit operator cleanup of an exactly reconciled
/// partial or stale owned direct-copy artifact.
/// </summary>
/// <param name="Removed">True only when the owned file was removed.</param>
/// <param name="Message">Operator-presentable outcome and instructions.</param>
/// <param name="RetainedPath">Retained owned artifact path, when any.</param>
public sealed record DirectCopyCleanupResult(
    bool Removed,
    string Message,
    string? RetainedPath = null);
