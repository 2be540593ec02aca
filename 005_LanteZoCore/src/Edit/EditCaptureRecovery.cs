using System.Diagnostics;

namespace LanteZo.Core.Edit;

/// <summary>Secret-free startup recall for an interrupted private capture.</summary>
/// <remarks>Use <see cref="Unfinished"/> to distinguish interrupted setup/copy from a verified-but-uncommitted generation.</remarks>
[DebuggerDisplay("{Directory,nq} {State}")]
public sealed record EditCaptureRecovery(string Directory,
    EditCaptureRecoveryState State, string Reason,
    long? Length = null, string? Sha256 = null)
{
    /// <summary>
    /// Optional, so it stays null unless startup attaches saved-copy details. Init-only, so the
    /// record is fixed once built.
    /// </summary>
    public EditSavedCopyRecovery? SavedCopy { get; init; }
    public bool Unfinished { get; init; }
}
