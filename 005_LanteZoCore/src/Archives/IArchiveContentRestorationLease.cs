using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Holds an interrupted content update's archive, its retained snapshot and its journal while the
/// archive is restored from the snapshot.
/// </summary>
internal interface IArchiveContentRestorationLease : IDisposable
{
    JobJournal Journal { get; }
    ArchiveTransactionFacts Preparation { get; }
    ArchiveContentUpdateFacts Content { get; }
    ArchiveContentCleanupFacts Catalog { get; }
    /// <summary>The archive to restore, bound to the observation it was reviewed at.</summary>
    ArchiveRetainedBinding Target { get; }
    /// <summary>The retained snapshot, bound to its reviewed observation.</summary>
    ArchiveRetainedBinding Snapshot { get; }
    IArchiveContentUpdateSource TargetSource { get; }
    /// <summary>Takes the restoration for this process; a second claim is refused.</summary>
    void Claim(CancellationToken ct);
    void ReviewSnapshot(CancellationToken ct);
    ArchiveArtifactReservation Reserve(Guid nonce, ArchiveArtifactKind kind, long maximum);
    IArchiveContentUpdateStage Create(ArchiveArtifactReservation reservation);
}
