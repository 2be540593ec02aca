/*
 * Owns a committed archive content update (its transaction, retained snapshot, review and
 * published stages) and runs the journaled cleanup of the artifacts those stages own. Cleanup
 * deletes one artifact at a time. It records DeleteIntent before and Deleted after each deletion,
 * so a later run resumes from DeletedCount. Every step first checks that the journal still holds
 * these update and cleanup facts and that the published content still passes review. A single lock
 * serializes Cleanup and Dispose, and Dispose releases the transaction and the snapshot.
 */
namespace LanteZo.Core.Archives;

using LanteZo.Core.Jobs;
using System.Text.Json.Nodes;

/// <summary>Candidate content and its retained snapshot.</summary>
internal sealed class ArchiveContentUpdateResult<T> : IDisposable where T : class, IArchiveContentUpdateStage
{
    private IArchiveContentTransaction? transaction;
    private ArchiveContentUpdateReview? review;
    private IReadOnlyList<IArchiveContentUpdateStage>? publishedStages;
    /// <summary>
    /// Serializes Cleanup and Dispose so that a cleanup run and a dispose cannot interleave over
    /// the same transaction and facts.
    /// </summary>
    private readonly object gate = new();
    private bool disposed;
    internal ArchiveFileObservation Published { get; }
    internal ArchiveContentUpdateFacts Facts { get; }
    internal T Snapshot { get; }
    /// <summary>
    /// Set only in the constructor and in Journal, after the journal has accepted the new record,
    /// so within this class it reflects the last persisted cleanup state.
    /// </summary>
    internal ArchiveContentCleanupFacts? CleanupFacts { get; private set; }

    /// <summary>Takes ownership of the committed transaction, its snapshot and the published stages.</summary>
    internal ArchiveContentUpdateResult(IArchiveContentTransaction transaction, T snapshot, ArchiveFileObservation published,
        ArchiveContentUpdateFacts facts, ArchiveContentUpdateReview review, ArchiveContentCleanupFacts cleanup,
        IReadOnlyList<IArchiveContentUpdateStage> publishedStages)
    {
        this.transaction = transaction;
        Snapshot = snapshot;
        Published = published;
        Facts = facts;
        this.review = review;
        CleanupFacts = cleanup;
        this.publishedStages = publishedStages;
    }

    /// <summary>
    /// Returns the facts unchanged when cleanup is already resolved. Otherwise it deletes the
    /// remaining owned artifacts, where stage i owns artifact i. Any failure marks the journal for
    /// recovery and tries to record NeedsReview before rethrowing.
    /// </summary>
    internal ArchiveContentCleanupFacts Cleanup(JobJournal journal, CancellationToken ct)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            journal.RequireCurrentArchiveContentUpdate(Facts);
            journal.RequireCurrentArchiveContentCleanup(CleanupFacts!);
            if (CleanupFacts!.IsResolved)
            {
                return CleanupFacts;
            }
            try
            {
                // Only Prepared and Deleted are resumable, because a stop in another phase, such
                // as after DeleteIntent, leaves it unknown whether the delete happened. A stage
                // count that differs from the artifact count would also misalign the index
                // pairing.
                if (CleanupFacts.Phase is not ArchiveContentCleanupPhase.Prepared
                        and not ArchiveContentCleanupPhase.Deleted
                    || publishedStages!.Count != CleanupFacts.Artifacts.Count)
                {
                    throw new InvalidOperationException(
                        "This live cleanup cannot be resumed from an uncertain operation.");
                }
                Current(journal);
                transaction!.ReviewPublished(review!, ct);
                // Reviews every remaining artifact before deleting any, so a mismatch later in the
                // list stops the run before the first delete. For example, with three stages and
                // DeletedCount 1, indexes 1 and 2 are reviewed here.
                for (var i = CleanupFacts.DeletedCount; i < publishedStages.Count; i++)
                {
                    publishedStages[i].ReviewOwnedCleanup(
                        CleanupFacts.Artifacts[i], CleanupFacts.ParentIdentity, ct);
                }
                // The index is read from the journaled DeletedCount rather than a local counter,
                // so progress always comes from the facts that the last Advance produced.
                while (CleanupFacts.DeletedCount < publishedStages.Count)
                {
                    ct.ThrowIfCancellationRequested();
                    Current(journal);
                    transaction.ReviewPublished(review!, ct);
                    var cleanupIndex = CleanupFacts.DeletedCount;
                    var artifact = CleanupFacts.Artifacts[cleanupIndex];
                    var stage = publishedStages[cleanupIndex];
                    stage.ReviewOwnedCleanup(artifact, CleanupFacts.ParentIdentity, ct);
                    // The intent is persisted before the delete, so a crash between the two leaves
                    // a DeleteIntent record, which the phase check above refuses to resume.
                    Journal(CleanupFacts.Advance(ArchiveContentCleanupPhase.DeleteIntent), journal);
                    Current(journal);
                    ct.ThrowIfCancellationRequested();
                    transaction.ReviewPublished(review!, ct);
                    stage.DeleteOwnedCleanup(artifact, CleanupFacts.ParentIdentity, ct);
                    Journal(CleanupFacts.Advance(ArchiveContentCleanupPhase.Deleted), journal);
                    // Passes CancellationToken.None so that, once Deleted is journaled,
                    // cancellation cannot skip the post-delete review of the published content.
                    transaction.ReviewPublished(review!, CancellationToken.None);
                }
                Journal(CleanupFacts.Advance(ArchiveContentCleanupPhase.Completed), journal);
                return CleanupFacts;
            }
            catch
            {
                journal.RequireRecovery();
                // The NeedsReview write is best effort. Its own failure is swallowed so that the
                // original exception is the one rethrown.
                try { Journal(CleanupFacts.Advance(ArchiveContentCleanupPhase.NeedsReview), journal); }
                catch { }
                throw;
            }
        }
    }

    /// <summary>
    /// Safe to call more than once. The finally disposes Snapshot even if disposing the transaction
    /// throws, and later Cleanup calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            try { transaction!.Dispose(); }
            finally { Snapshot.Dispose(); }
        }
    }

    private void Current(JobJournal journal)
    {
        journal.RequireCurrentArchiveContentUpdate(Facts);
        journal.RequireCurrentArchiveContentCleanup(CleanupFacts!);
    }

    /// <summary>
    /// The journal is written first and memory second, so if the journal write throws, CleanupFacts
    /// keeps the last persisted record.
    /// </summary>
    private void Journal(ArchiveContentCleanupFacts next, JobJournal journal)
    {
        journal.ArchiveContentCleanup(next);
        CleanupFacts = next;
    }
}
