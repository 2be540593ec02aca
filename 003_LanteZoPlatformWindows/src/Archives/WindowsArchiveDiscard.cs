/*
 * Discards the files of an unpublished archive transaction that sit beside the archive. It works
 * through a lease that checks each recorded path and file identity before deleting anything. Live
 * builds a lease for a transaction the caller is already running, reusing the caller's journal and
 * directory. OpenRecovery reopens the recovery journal, picks the one transaction matching a
 * nonce, and opens that transaction's archive folder itself. Both refuse a transaction that
 * records a private folder or whose folder identity differs from the recorded parent identity,
 * throwing UnknownDurability so the files are kept.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Jobs;

namespace LanteZo.Platform.Windows.Archives;

internal static class WindowsArchiveDiscard
{
    internal static IArchiveDiscardLease Live(JobJournal journal, ArchiveTransactionFacts preparation,
        WindowsArchiveDirectory directory)
    {
        // Compares the open folder's identity text with the identity recorded at preparation. A
        // mismatch, or a recorded private folder, means this lease could delete files that belong
        // somewhere else.
        if (directory.Identity.ToString() != preparation.ParentIdentity ||
                ArchiveDiscardFacts.PrivateFolder(preparation) is not null)
            throw new ArchiveWriteException(ArchiveWriteReason.UnknownDurability,
                "The transaction is not bound to this archive folder; keep its files.");
        // A null recovery journal marks the directory as owned by the caller, so Dispose leaves it
        // open.
        return new Lease(journal, null, preparation, directory);
    }

    internal static IArchiveDiscardLease OpenRecovery(string journalPath, Guid nonce, CancellationToken ct)
    {
        var owned = WindowsArchiveRecoveryJournal.OpenCurrent(journalPath, ct);
        try
        {
            ArchiveTransactionFacts preparation;
            try
            {
                // Single throws when no transaction carries the nonce and also when more than one
                // does. Both cases are reported as unknown durability rather than guessed at.
                preparation = owned.Journal.RetainedArchiveRecovery().Transactions.Single(facts => facts.Nonce == nonce);
            }
            catch (InvalidOperationException problem)
            {
                throw new ArchiveWriteException(ArchiveWriteReason.UnknownDurability,
                    "The journal lacks one complete unpublished transaction; keep its files for review.", problem);
            }
            if (!ArchiveDiscardFacts.IsDiscardable(preparation) || ArchiveDiscardFacts.PrivateFolder(preparation) is not null)
                throw new ArchiveWriteException(ArchiveWriteReason.UnknownDurability,
                    "These files are not an unpublished transaction beside the archive; keep them for review.");
            // The folder is opened from the recorded archive path, so only the identity check
            // below ties it to this transaction.
            var directory = WindowsArchiveDirectory.Open(Path.GetDirectoryName(preparation.ArchivePath)!);
            try
            {
                if (directory.Identity.ToString() != preparation.ParentIdentity)
                    throw new ArchiveWriteException(ArchiveWriteReason.UnknownDurability,
                        "The archive folder was replaced; keep the recorded files for review.");
                // From here the lease owns both the journal and the directory; the catch blocks
                // release them only when a check or construction fails.
                return new Lease(owned.Journal, owned, preparation, directory);
            }
            catch
            {
                directory.Dispose();
                throw;
            }
        }
        catch
        {
            owned.Dispose();
            throw;
        }
    }

    private sealed class Lease(JobJournal journal, WindowsArchiveRecoveryJournal? recoveryJournal,
        ArchiveTransactionFacts preparation, WindowsArchiveDirectory directory) : IArchiveDiscardLease
    {
        /// <summary>
        /// Files already opened and checked by HasArtifact, keyed by exact recorded path so that
        /// DestroyArtifact deletes through the same handle.
        /// </summary>
        private readonly Dictionary<string, WindowsArchiveFile> opened = new(StringComparer.Ordinal);
        private bool disposed;
        public JobJournal Journal { get; } = journal;
        public ArchiveTransactionFacts Preparation { get; } = preparation;
        /// <summary>
        /// Always null, consistent with refusing any transaction that records a private folder.
        /// </summary>
        public string? FolderToRemove => null;

        private string Leaf(string path)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Only files directly inside the archive folder are accepted, compared
            // case-insensitively. A path in a subfolder has a different directory name and is
            // refused.
            if (!string.Equals(Path.GetDirectoryName(path), directory.DisplayPath, StringComparison.OrdinalIgnoreCase))
                throw new ArchiveWriteException(ArchiveWriteReason.UnknownDurability,
                    "A recorded transaction file is outside its archive folder; keep it for review.");
            return Path.GetFileName(path);
        }

        public bool HasArtifact(ArchiveDiscardArtifact artifact)
        {
            if (opened.ContainsKey(artifact.Path)) return true;
            var stage = artifact.Path == Preparation.StagePath;
            // A path that is neither the stage nor exactly one recorded sidecar makes Single
            // throw.
            var sidecar = stage ? null : Preparation.Sidecars.Single(item => item.Path == artifact.Path);
            var kind = stage ? WindowsArchiveArtifactKind.Stage :
                (sidecar!.Role == ArchiveSidecarRole.Properties ? WindowsArchiveArtifactKind.Properties :
                    WindowsArchiveArtifactKind.Sidecar);
            var maximum = stage ? Preparation.StageMaximumLength : sidecar!.MaximumLength;
            // Opens the leaf under the held folder, checking the recorded identity, artifact kind
            // and maximum length; a null result means the name is absent.
            var file = directory.OpenRecoveryArtifactOrAbsent(Leaf(artifact.Path), WindowsArchiveRecoveryIdentity.Parse(artifact.Identity), kind, maximum);
            if (file is null) return false;
            opened[artifact.Path] = file;
            return true;
        }

        public void DestroyArtifact(ArchiveDiscardArtifact artifact, bool resumingIntent, CancellationToken ct)
        {
            if (!HasArtifact(artifact))
                throw new ArchiveWriteException(ArchiveWriteReason.UnknownDurability,
                    "A recorded transaction file disappeared during discard.");
            var file = opened[artifact.Path];
            // The entry is removed from the cache only after a successful delete, so a failed
            // delete leaves the file for Dispose to close.
            file.DeleteDiscarded(artifact.Version, ct);
            opened.Remove(artifact.Path);
            file.Dispose();
        }

        public void RequireAbsent(string path) => directory.RequireRecoveryNameAbsent(Leaf(path));
        public void FinishArtifacts(CancellationToken ct) => ObjectDisposedException.ThrowIf(disposed, this);
        public void Dispose()
        {
            // Repeated calls do nothing. Open files are closed first. The directory and journal
            // are released only when OpenRecovery opened them, and the journal is still released
            // if closing the directory throws.
            if (disposed) return;
            disposed = true;
            try
            {
                foreach (var file in opened.Values) file.Dispose();
            }
            finally
            {
                if (recoveryJournal is not null)
                    try { directory.Dispose(); } finally { recoveryJournal.Dispose(); }
            }
        }
    }
}
