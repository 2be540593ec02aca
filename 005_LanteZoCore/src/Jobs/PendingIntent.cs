namespace LanteZo.Core.Jobs;

/// <summary>
/// One step of an atomic transfer, recorded in the journal before it runs. <see cref="Staged"/> is
/// the staging object the step will replace once complete; it is absent for a discard, whose
/// single staged copy is the ledger record instead. <see cref="RecoveryPath"/> is the location a
/// recycle finds its fresh item at, and <see cref="Via"/> the filesystem that promised it — an
/// unrecyclable Via is refused before the step is written, so a surviving intent either has one
/// or is the pre-fix record, judged by its own operation.
/// </summary>
public sealed record PendingIntent(
    int Step,
    string Operation,
    string Path,
    string Target,
    string Staged)
{
    /// <summary>
    /// Init-only like RecoveryPath, so both are fixed when the intent is created and stay null
    /// unless that creator sets them.
    /// </summary>
    public string? Via { get; init; }

    public string? RecoveryPath { get; init; }
}
