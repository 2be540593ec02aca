/*
 * Builds a reviewable cleanup plan, on Linux and macOS, from the journal of one interrupted
 * archive job. Open classifies the job and opens the matching recovery object for the journal's
 * single transaction. It then sorts that protocol's recorded private names into present and absent
 * as they are now. The review keeps the recovery object as its owner and forwards Execute and
 * Finish to it through stored delegates, so callers see one shape for creation cleanup, exchange
 * update and unpublished discard. Finish is meant to follow Execute. After Dispose releases the
 * owner, both throw ObjectDisposedException.
 */
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives.Unix;

/// <summary>
/// A native review of the private files an interrupted Unix archive job left: the retained files
/// of a published creation, of an exchange update, or of a transaction that was never published.
/// The files are listed as observed now; Execute removes exactly the recorded ones after checking
/// them again, and Finish closes the journal.
/// </summary>
internal sealed class UnixArchiveRetainedRecoveryReview : IDisposable
{
    /// <summary>
    /// The delegates and the owner come from the same protocol object, so Execute, Finish and
    /// Dispose all act on the lease that produced the Present and Absent lists.
    /// </summary>
    private readonly Action<CancellationToken> execute;
    private readonly Action<string> finish;
    private readonly IDisposable owner;
    private bool disposed;

    /// <summary>The recovery protocol the review follows.</summary>
    internal string Kind { get; }
    internal string ArchivePath { get; }
    internal string TargetDescription { get; }
    /// <summary>Recorded private names found present, which Execute removes.</summary>
    internal IReadOnlyList<string> Present { get; }
    /// <summary>Recorded private names already absent.</summary>
    internal IReadOnlyList<string> Absent { get; }
    /// <summary>Whether the retained previous version of the archive is among the files removed.</summary>
    internal bool RemovesBackup { get; }

    private UnixArchiveRetainedRecoveryReview(string kind, string archivePath, string description,
        IReadOnlyList<string> present, IReadOnlyList<string> absent, bool removesBackup,
        Action<CancellationToken> execute, Action<string> finish, IDisposable owner)
    {
        Kind = kind; ArchivePath = archivePath; TargetDescription = description;
        Present = present; Absent = absent; RemovesBackup = removesBackup;
        this.execute = execute; this.finish = finish; this.owner = owner;
    }

    /// <summary>
    /// Opens the review for a job whose journal qualifies for native cleanup. Nothing is opened
    /// while other work runs, because a running job may own the same names.
    /// </summary>
    internal static UnixArchiveRetainedRecoveryReview Open(JobManager jobs, InterruptedJob job, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(job);
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("Native archive cleanup runs on Linux and macOS.");
        // This check runs before any lease is opened, so no names are held while a running job
        // might still change them.
        if (jobs.HasActiveWork)
            throw new ArchiveWriteException(ArchiveWriteReason.Race, "Finish or cancel the running jobs before reviewing archive cleanup.");
        var kind = ArchiveRetainedRecoveryPolicy.Classify(job);
        // Zero or several transactions throw NeedsReview; the nonce of the single transaction is
        // what each recovery opener below receives.
        var transaction = job.ArchiveTransactions.Transactions.Count == 1 ? job.ArchiveTransactions.Transactions[0]
            : throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The journal does not hold one archive transaction.");
        var nonce = transaction.Nonce;
        switch (kind)
        {
            case ArchiveRetainedRecoveryKind.CreationCleanup:
            {
                var lease = UnixArchiveCreationCleanupRecovery.OpenCurrentLease(job.JournalPath, nonce, ct);
                ArchiveCreationCleanup cleanup;
                // If building the wrapper fails, the bare lease is disposed here. Once the wrapper
                // exists, the catch below disposes the wrapper instead, and on success the
                // returned review takes it as owner.
                try { cleanup = new ArchiveCreationCleanup(lease); }
                catch { lease.Dispose(); throw; }
                try
                {
                    var present = new List<string>();
                    var absent = new List<string>();
                    // Only artifacts from ReviewedCount onward are listed. For example, with
                    // ReviewedCount 2 and four artifacts, indexes 2 and 3 go to present or absent
                    // according to HasArtifact.
                    for (int i = cleanup.Facts.ReviewedCount; i < cleanup.Facts.Artifacts.Count; i++)
                        (lease.HasArtifact(i) ? present : absent).Add(cleanup.Facts.Artifacts[i].Path);
                    // The trailing separator marks the folder entry apart from file names in the
                    // same list.
                    if (lease.FolderToRemove is { } folder) present.Add(folder + Path.DirectorySeparatorChar);
                    return new("Creation cleanup", transaction.ArchivePath,
                        "The journal records a verified creation. The archive and its private files are checked again before cleanup.",
                        present, absent, false, token => cleanup.Execute(token), cleanup.Finish, cleanup);
                }
                catch { cleanup.Dispose(); throw; }
            }
            case ArchiveRetainedRecoveryKind.ExchangeCleanup:
            {
                var recovery = UnixArchiveExchangeRecovery.Open(job.JournalPath, nonce, ct);
                try
                {
                    var inspection = recovery.Inspect(ct);
                    // The previous version counts as removed only when the update was published
                    // and the stage path is still among the present names; the comparison is
                    // ordinal, so only the exact recorded path matches.
                    bool backup = inspection.Published
                        && inspection.Present.Contains(recovery.Facts.StagePath, StringComparer.Ordinal);
                    var present = inspection.PrivateDirectoryPresent
                        ? inspection.Present.Append(inspection.PrivateDirectory + Path.DirectorySeparatorChar).ToArray()
                        : inspection.Present.ToArray();
                    // Three wordings cover three cases: the update was never published; it was
                    // published and the previous version is still staged; or it was published and
                    // only other private files remain.
                    string description = !inspection.Published
                        ? "The original archive remains public. Its recorded versions are verified before the unpublished update is removed."
                        : backup
                            ? "The recorded update is public. Both versions are verified before the retained previous one is removed."
                            : "The recorded update is public. Only its remaining private files need cleanup.";
                    return new("Exchange update", recovery.Facts.ArchivePath, description, present, inspection.Absent,
                        backup, token => recovery.Resume(token), recovery.Finish, recovery);
                }
                catch { recovery.Dispose(); throw; }
            }
            case ArchiveRetainedRecoveryKind.DiscardUnpublished:
            {
                var lease = UnixArchiveDiscard.OpenRecovery(job.JournalPath, nonce, ct);
                bool creation;
                ArchiveTransactionDiscard discard;
                // A preparation with no original marks a brand-new archive. That choice only
                // changes the description's wording, and RemovesBackup stays false either way.
                try { creation = lease.Preparation.Original is null; discard = new ArchiveTransactionDiscard(lease); }
                catch { lease.Dispose(); throw; }
                try
                {
                    // These lists describe the names at review time. Execute checks each one again
                    // when it runs.
                    var (present, absent) = discard.Observe();
                    return new("Unpublished transaction", lease.Preparation.ArchivePath,
                        creation ? "This new archive was never saved. Only LanteZo's own unfinished files for it are removed."
                            : "This archive change was never saved, so the archive was not changed. Only LanteZo's own unfinished files for it are removed.",
                        present, absent, false, token => discard.Execute(token), discard.Finish, discard);
                }
                catch { discard.Dispose(); throw; }
            }
            // This path is reached before any lease is opened, so refusing here leaves nothing to
            // dispose.
            default:
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "This journal does not qualify for native archive cleanup; keep its records.");
        }
    }

    /// <summary>Removes the recorded private files after checking each again.</summary>
    internal void Execute(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        execute(ct);
    }

    /// <summary>Closes the journal once every outcome is recorded.</summary>
    internal void Finish()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // The fixed approval text is passed to the protocol's finish delegate.
        finish("User approved keeping the reviewed archive and removing its exact recorded private files.");
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The disposed flag is set first, so repeated Dispose calls reach the owner only once
        // through this review.
        owner.Dispose();
    }
}
