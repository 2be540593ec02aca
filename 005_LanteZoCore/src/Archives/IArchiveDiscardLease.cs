using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Holds the private folder and journal of one unpublished transaction while its recorded
/// artifacts are discarded, live from the job or reopened from a retained recovery journal.
/// </summary>
internal interface IArchiveDiscardLease : IDisposable
{
    JobJournal Journal { get; }
    ArchiveTransactionFacts Preparation { get; }
    /// <summary>The private folder still to remove after the artifacts; null once removed or never opened.</summary>
    string? FolderToRemove { get; }
    /// <summary>Whether the recorded artifact is still present under its recorded name.</summary>
    bool HasArtifact(ArchiveDiscardArtifact artifact);
    /// <summary>Destroys the recorded artifact after proving it is the recorded object.</summary>
    void DestroyArtifact(ArchiveDiscardArtifact artifact, bool resumingIntent, CancellationToken ct);
    /// <summary>Refuses an unrecorded object under a transaction name.</summary>
    void RequireAbsent(string path);
    /// <summary>Removes the emptied private folder.</summary>
    void FinishArtifacts(CancellationToken ct);
}
