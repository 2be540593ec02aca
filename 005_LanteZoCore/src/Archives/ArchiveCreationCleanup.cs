/*
 * Runs one journaled cleanup of the artifacts left by an archive creation, resuming from whatever
 * phase the journal last recorded. The constructor loads the current facts for the lease's catalog
 * and checks that the scope has not changed. Execute then handles the artifacts in order under a
 * lock. Each artifact is recorded as Absent, or as DeleteIntent then Deleted, with the target
 * re-reviewed around every step. The run ends with Completed. On any failure the journal is marked
 * for recovery and NeedsReview is appended if possible. Finish closes the job once the facts are
 * resolved.
 */
using System.Text.Json;
using System.Security.Cryptography;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// Durable journal owner for one finite Creating cleanup scope.
/// </summary>
internal interface IArchiveCreationCleanupLease : IDisposable
{
    JobJournal Journal { get; }
    ArchiveCreationCleanupFacts Catalog { get; }
    void ReviewTarget(CancellationToken ct);
    bool HasArtifact(int index);
    void ReviewArtifact(int index, CancellationToken ct);
    void DeleteArtifact(int index, CancellationToken ct);
    void RequireArtifactAbsent(int index);

    /// <summary>
    /// Defaults let a lease skip final artifact work and report no folder to remove.
    /// </summary>
    void FinishArtifacts(CancellationToken ct) { }
    string? FolderToRemove => null;
}

internal sealed class ArchiveCreationCleanup : IDisposable
{
    private readonly IArchiveCreationCleanupLease lease;
    private bool disposed;

    internal ArchiveCreationCleanupFacts Facts { get; private set; }
    private readonly object gate = new();

    internal ArchiveCreationCleanup(IArchiveCreationCleanupLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        this.lease = lease;
        try
        {
            Facts = lease.Journal.CurrentArchiveCreationCleanup(lease.Catalog.Nonce);
            // A journal record whose scope, target or target digests differ from the lease's
            // catalog is treated as needing review, and cleanup stops.
            if (Facts.ScopeSha256 != lease.Catalog.ScopeSha256
                || Facts.Target != lease.Catalog.Target
                || Facts.TargetMetadataSha256 != lease.Catalog.TargetMetadataSha256
                || Facts.TargetOriginSha256 != lease.Catalog.TargetOriginSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The creation cleanup scope changed.");
        }
        catch
        {
            // The cleanup owns the lease from construction onward, so a failed construction
            // releases it here.
            lease.Dispose();
            throw;
        }
    }

    internal ArchiveCreationCleanupFacts Execute(CancellationToken ct)
    {
        lock (gate) { return ExecuteOwned(ct); }
    }

    private ArchiveCreationCleanupFacts ExecuteOwned(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var journal = lease.Journal;
        void Current() => journal.RequireCurrentArchiveCreationCleanup(Facts);
        // The journal is written before Facts is updated, so the in-memory state never runs ahead
        // of what was durably recorded.
        void Append(ArchiveCreationCleanupPhase phase)
        {
            ArchiveCreationCleanupFacts next = Facts.Advance(phase);
            journal.ArchiveCreationCleanup(next);
            Facts = next;
        }
        try
        {
            Current();
            lease.ReviewTarget(ct);
            if (Facts.IsResolved) return Facts;
            // A run resumed after a review re-enters the catalogued state before it handles any
            // more artifacts.
            if (Facts.Phase == ArchiveCreationCleanupPhase.NeedsReview)
                Append(ArchiveCreationCleanupPhase.Cataloged);
            while (Facts.ReviewedCount < Facts.Artifacts.Count)
            {
                ct.ThrowIfCancellationRequested();
                Current(); lease.ReviewTarget(ct);
                // ReviewedCount is the index of the next artifact. The loop relies on each
                // appended Absent or Deleted record advancing it.
                int index = Facts.ReviewedCount;
                if (!lease.HasArtifact(index))
                {
                    lease.RequireArtifactAbsent(index);
                    Append(ArchiveCreationCleanupPhase.Absent);
                }
                else
                {
                    lease.ReviewArtifact(index, ct);
                    // After a crash between the intent and the delete, the recorded DeleteIntent
                    // is reused, not appended again.
                    if (Facts.Phase != ArchiveCreationCleanupPhase.DeleteIntent)
                        Append(ArchiveCreationCleanupPhase.DeleteIntent);
                    Current(); ct.ThrowIfCancellationRequested();
                    lease.ReviewTarget(ct); lease.DeleteArtifact(index, ct);
                    Append(ArchiveCreationCleanupPhase.Deleted);
                }
                // Uses no token, so the target is still checked after a step even if cancellation
                // was requested during it.
                lease.ReviewTarget(CancellationToken.None);
            }
            // A final sweep confirms every artifact, including the earlier ones, is still gone
            // before Completed is recorded.
            for (int index = 0; index < Facts.Artifacts.Count; index++)
                lease.RequireArtifactAbsent(index);
            lease.FinishArtifacts(CancellationToken.None);
            lease.ReviewTarget(CancellationToken.None);
            Append(ArchiveCreationCleanupPhase.Completed);
            return Facts;
        }
        catch
        {
            // Recovery is required before the best-effort NeedsReview append. A failure of that
            // append is swallowed, so the original exception is the one rethrown.
            journal.RequireRecovery();
            if (!Facts.IsResolved && Facts.Phase != ArchiveCreationCleanupPhase.NeedsReview)
            {
                try { Append(ArchiveCreationCleanupPhase.NeedsReview); }
                catch { }
            }
            throw;
        }
    }

    internal void Finish(string summary)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // A job can be completed only after Execute has reached a resolved state, and only
            // while the journal still holds those same facts.
            if (!Facts.IsResolved) throw new InvalidOperationException(
                "Creation cleanup is not complete.");
            lease.Journal.RequireCurrentArchiveCreationCleanup(Facts);
            lease.ReviewTarget(CancellationToken.None);
            lease.Journal.Finish(JobState.Completed, summary);
        }
    }

    /// <summary>
    /// Takes the same lock as Execute, so the lease is not released during a run. A second call
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            lease.Dispose();
        }
    }
}
