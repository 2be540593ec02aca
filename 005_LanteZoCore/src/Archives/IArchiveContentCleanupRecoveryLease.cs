using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Holds a published content update's archive and the private artifacts its cleanup catalog
/// lists, reopened from a retained journal, while those artifacts are reviewed and deleted.
/// </summary>
internal interface IArchiveContentCleanupRecoveryLease : IDisposable
{
    JobJournal Journal { get; }
    /// <summary>The recovery facts this lease found the archive in, before any step is recorded.</summary>
    ArchiveContentRecoveryFacts Candidate { get; }
    ArchiveContentCleanupFacts Catalog { get; }
    /// <summary>Checks that the archive is still the verified object the candidate names.</summary>
    void ReviewTarget(CancellationToken ct);
    bool HasArtifact(int index);
    void ReviewArtifact(int index, CancellationToken ct);
    void DeleteArtifact(int index, CancellationToken ct);
    void RequireArtifactAbsent(int index);
}
