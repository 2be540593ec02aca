/*
 * Runs a journaled discard of an archive's artifacts, keeping each step in ArchiveDiscardFacts.
 * The constructor resumes facts the journal already holds for the preparation nonce, or begins new
 * ones. Execute writes the facts before acting, then walks the artifacts from ReviewedCount on. It
 * journals DeleteIntent before each deletion and Deleted after it, so a later run can resume a
 * deletion that was cut off. Finish closes the job as Canceled once resolved. All members share
 * the gate lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

internal sealed class ArchiveTransactionDiscard : IDisposable {
    private readonly IArchiveDiscardLease lease;
    private readonly object gate = new();
    private bool disposed;
    /// <summary>
    /// True once the journal holds Facts, either because they were loaded from it or because
    /// Execute first wrote them.
    /// </summary>
    private bool durable;

    internal ArchiveTransactionDiscard(IArchiveDiscardLease lease) {
        ArgumentNullException.ThrowIfNull(lease);
        this.lease = lease;
        try {
            var preparation = lease.Preparation;
            var existing = lease.Journal.CurrentArchiveDiscard(preparation.Nonce);
            durable = existing is not null;
            Facts = existing ?? ArchiveDiscardFacts.Begin(preparation);
            Facts.ValidatePreparation(preparation);
        } catch {
            // The lease belongs to this object, so it is released here when construction fails and
            // nothing else will dispose it.
            lease.Dispose();
            throw;
        }
    }

    internal ArchiveDiscardFacts Facts { get; private set; }

    internal (IReadOnlyList<string> Retained, IReadOnlyList<string> Removed) Observe() {
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            var retained = new List<string>();
            var removed = new List<string>();
            // Only artifacts not yet reviewed are examined: with five artifacts and ReviewedCount
            // 2, the last three.
            foreach (var artifact in Facts.Artifacts.Skip(Facts.ReviewedCount)) {
                (lease.HasArtifact(artifact) ? retained : removed).Add(artifact.Path);
            }

            var folder = lease.FolderToRemove;
            if (folder is not null) {
                retained.Add(folder + Path.DirectorySeparatorChar);
            }

            return (retained.AsReadOnly(), removed.AsReadOnly());
        }
    }

    internal ArchiveDiscardFacts Execute(CancellationToken ct) {
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            var journal = lease.Journal;
            try {
                // The facts reach the journal before any artifact is touched.
                if (!durable) {
                    journal.ArchiveDiscard(Facts);
                    durable = true;
                }
                // Throws when the journal no longer holds these facts, which stops work on stale
                // state.
                Current();
                if (Facts.IsResolved) {
                    return Facts;
                }
                if (Facts.Phase == ArchiveDiscardPhase.NeedsReview) {
                    Append(ArchiveDiscardPhase.Cataloged);
                }

                foreach (var path in Facts.Unrecorded) {
                    lease.RequireAbsent(path);
                }

                while (Facts.ReviewedCount < Facts.Artifacts.Count) {
                    ct.ThrowIfCancellationRequested();
                    Current();
                    var artifact = Facts.Artifacts[Facts.ReviewedCount];
                    // A missing artifact must be confirmed absent, then it is recorded as Absent
                    // with no deletion.
                    if (!lease.HasArtifact(artifact)) {
                        lease.RequireAbsent(artifact.Path);
                        Append(ArchiveDiscardPhase.Absent);
                        continue;
                    }

                    // DeleteIntent still current means an earlier run began deleting this artifact
                    // without recording Deleted.
                    var resume = Facts.Phase == ArchiveDiscardPhase.DeleteIntent;
                    if (!resume) {
                        Append(ArchiveDiscardPhase.DeleteIntent);
                    }
                    Current();
                    lease.DestroyArtifact(artifact, resume, ct);
                    Append(ArchiveDiscardPhase.Deleted);
                }

                // A final sweep checks every path again, including those reviewed by earlier runs.
                foreach (var artifact in Facts.Artifacts) {
                    lease.RequireAbsent(artifact.Path);
                }
                foreach (var path in Facts.Unrecorded) {
                    lease.RequireAbsent(path);
                }
                // CancellationToken.None means ct cannot interrupt this final step after deletions
                // are done.
                lease.FinishArtifacts(CancellationToken.None);
                Append(ArchiveDiscardPhase.Completed);
                return Facts;
            } catch {
                // Best effort: a failed NeedsReview write is swallowed so the original exception
                // is rethrown, and recovery is still required.
                if (durable && !Facts.IsResolved && Facts.Phase != ArchiveDiscardPhase.NeedsReview) {
                    try {
                        Append(ArchiveDiscardPhase.NeedsReview);
                    } catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException) {
                    }
                }
                journal.RequireRecovery();
                throw;
            }
        }
    }

    internal void Finish(string summary) {
        lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Only a Completed or otherwise resolved discard may close the job.
            if (!Facts.IsResolved) {
                throw new InvalidOperationException("The discard is not complete.");
            }
            lease.Journal.RequireCurrentArchiveDiscard(Facts);
            lease.Journal.Finish(JobState.Canceled, summary);
        }
    }

    public void Dispose() {
        lock (gate) {
            // Repeated calls release the lease only once.
            if (!disposed) {
                disposed = true;
                lease.Dispose();
            }
        }
    }

    private void Current() => lease.Journal.RequireCurrentArchiveDiscard(Facts);

    /// <summary>
    /// The journal write comes first, so when it throws Facts keeps the last recorded phase.
    /// </summary>
    private void Append(ArchiveDiscardPhase phase) {
        var next = Facts.Advance(phase);
        lease.Journal.ArchiveDiscard(next);
        Facts = next;
    }
}
