/*
 * Builds leases for discarding the files of an unpublished archive transaction from a private
 * stage folder on Unix. Live binds a journal already in use to a private folder the caller has
 * open, after the transaction's recorded folder path and parent identity match it. OpenRecovery
 * reopens the current recovery journal, picks the one transaction with the given nonce, and opens
 * the archive's folder and, when its name exists, the private stage folder. The Lease accepts only
 * artifact paths directly inside the recorded folder, and it treats any name holding an object
 * other than the recorded one as a change. Only leases from OpenRecovery close folders and the
 * journal on Dispose.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives.Unix;

internal static class UnixArchiveDiscard
{
    internal static IArchiveDiscardLease Live(
        JobJournal journal,
        ArchiveTransactionFacts preparation,
        UnixArchiveDirectory privateFolder)
    {
        // PrivateFolder yields null when the transaction records no private folder. A null or any
        // mismatch with the open directory stops the discard, so the files stay in place.
        string? folder = ArchiveDiscardFacts.PrivateFolder(preparation);
        if (
            folder is null
            || folder != privateFolder.DisplayPath
            || preparation.ParentIdentity != privateFolder.Identity.ToString()
            || !privateFolder.IsPrivateStageDirectory
        )
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.NeedsReview,
                "The transaction is not bound to this private stage folder; keep its files.");
        }

        // With no recovery journal, Dispose returns at once, so a live lease never disposes the
        // journal or the folder it was given. The caller keeps ownership of both.
        return new Lease(journal, recoveryJournal: null, preparation, archiveFolder: null, privateFolder, folder);
    }

    internal static IArchiveDiscardLease OpenRecovery(
        string journalPath,
        Guid nonce,
        CancellationToken ct
    )
    {
        UnixArchiveRecoveryJournal journalLease = UnixArchiveRecoveryJournal.OpenCurrent(
            journalPath,
            ct);
        // Until the Lease is built, every failure disposes the journal lease here. Once the Lease
        // exists, it owns the journal lease, the archive folder and the private folder.
        try
        {
            ArchiveTransactionFacts transaction;
            try
            {
                // Single throws InvalidOperationException when no transaction has this nonce or
                // when several do. Changed turns both cases into a NeedsReview error.
                transaction = journalLease.Journal.RetainedArchiveRecovery().Transactions.Single(
                    facts => facts.Nonce == nonce);
            }
            catch (InvalidOperationException cause)
            {
                throw Changed(cause);
            }

            if (
                !ArchiveDiscardFacts.IsDiscardable(transaction)
                || ArchiveDiscardFacts.PrivateFolder(transaction) is not { } folder
            )
            {
                throw new ArchiveWriteException(
                    ArchiveWriteReason.NeedsReview,
                    "These files are not an unpublished transaction in LanteZo's private stage folder; keep them for review.");
            }

            UnixArchiveDirectory targetFolder = UnixArchiveDirectory.Open(
                Path.GetDirectoryName(transaction.ArchivePath)!);
            try
            {
                string leaf = Path.GetFileName(folder);
                // If the private folder's name is gone, privateFolder stays null. HasArtifact then
                // reports false, RequireAbsent passes and FinishArtifacts does nothing.
                UnixArchiveDirectory? privateFolder = targetFolder.ObserveName(leaf) is null
                    ? null
                    : targetFolder.OpenPrivateStageDirectory(leaf, transaction.ParentIdentity);
                return new Lease(
                    journalLease.Journal,
                    journalLease,
                    transaction,
                    targetFolder,
                    privateFolder,
                    folder);
            }
            catch
            {
                // The rethrow also reaches the outer catch, which then disposes the journal lease.
                targetFolder.Dispose();
                throw;
            }
        }
        catch
        {
            journalLease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The form with a cause covers a failed journal lookup. The form without a cause covers a
    /// recorded object or folder that no longer matches.
    /// </summary>
    private static ArchiveWriteException Changed(Exception? cause = null) =>
        cause is null
            ? new(
                ArchiveWriteReason.NeedsReview,
                "A recorded transaction object or its private folder changed; keep it for review.")
            : new(
                ArchiveWriteReason.NeedsReview,
                "The journal lacks one complete unpublished transaction; keep its files for review.",
                cause);

    private sealed class Lease(
        JobJournal journal,
        UnixArchiveRecoveryJournal? recoveryJournal,
        ArchiveTransactionFacts preparation,
        UnixArchiveDirectory? archiveFolder,
        UnixArchiveDirectory? privateFolder,
        string privatePath
    ) : IArchiveDiscardLease
    {
        private JobJournal journal = journal;
        private UnixArchiveRecoveryJournal? recoveryJournal = recoveryJournal;
        private ArchiveTransactionFacts preparation = preparation;
        private UnixArchiveDirectory? archiveFolder = archiveFolder;
        private UnixArchiveDirectory? privateFolder = privateFolder;
        private string privatePath = privatePath;
        private bool disposed;
        /// <summary>
        /// Set once FinishArtifacts has removed the folder. After that, Folder returns null, so
        /// DestroyArtifact throws and HasArtifact returns false.
        /// </summary>
        private bool folderRemoved;

        public JobJournal Journal => journal;
        public ArchiveTransactionFacts Preparation => preparation;
        public string? FolderToRemove => privateFolder is not null && !folderRemoved ? privatePath : null;

        private UnixArchiveDirectory? Folder()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return folderRemoved ? null : privateFolder;
        }

        /// <summary>
        /// Only names directly inside the private folder pass. For example, with privatePath
        /// "/a/.s", the path "/a/.s/stage" gives "stage", while "/a/.s/x/stage" throws.
        /// </summary>
        private string Leaf(string path)
        {
            if (Path.GetDirectoryName(path) != privatePath)
            {
                throw Changed();
            }
            return Path.GetFileName(path);
        }

        public void DestroyArtifact(
            ArchiveDiscardArtifact artifact,
            bool resumingIntent,
            CancellationToken ct
        )
        {
            UnixArchiveDirectory folder = Folder() ?? throw Changed();
            string leaf = Leaf(artifact.Path);
            // The stage path uses the stage's recorded maximum length, and any other path uses its
            // sidecar's. If the path matches no sidecar, Single throws InvalidOperationException.
            long maximumLength = artifact.Path == preparation.StagePath
                ? preparation.StageMaximumLength
                : preparation.Sidecars.Single(sidecar => sidecar.Path == artifact.Path).MaximumLength;
            using UnixArchiveFile file = folder.OpenOwnedForCleanup(
                leaf,
                artifact.Identity,
                maximumLength);
            // An artifact with a recorded version is destroyed against that version. One without a
            // version is destroyed as scratch.
            if (artifact.Version is { } version)
            {
                file.DestroyOwned(version, expectedMetadataDigest: null, ct);
            }
            else
            {
                file.DestroyScratch(ct);
            }
            // The destroy can return without removing the file. That case is reported as a change,
            // not as success.
            if (!file.IsRemoved)
            {
                throw Changed();
            }
        }

        /// <summary>
        /// A recorded name counts as present while it holds the recorded object. Any other object
        /// under that name is a change.
        /// </summary>
        public bool HasArtifact(ArchiveDiscardArtifact artifact)
        {
            if (Folder()?.ObserveName(Leaf(artifact.Path)) is not { } observed) return false;
            // Returns true only when the identity matches. A different object under the name
            // throws, so it is never reported as present or absent.
            return observed.ToString() == artifact.Identity ? true : throw Changed();
        }

        public void RequireAbsent(string path)
        {
            if (Folder()?.ObserveName(Leaf(path)) is not null)
            {
                throw new ArchiveWriteException(
                    ArchiveWriteReason.NeedsReview,
                    "An unrecorded object occupies a LanteZo transaction name; keep it for review: " + path);
            }
        }

        /// <summary>
        /// Removes the private folder only through RemoveEmptyPrivateStageDirectory, and only after
        /// that returns is folderRemoved set. A throw leaves the lease still able to use the
        /// folder.
        /// </summary>
        public void FinishArtifacts(CancellationToken ct)
        {
            UnixArchiveDirectory? folder = Folder();
            if (folder is null)
            {
                return;
            }
            folder.RemoveEmptyPrivateStageDirectory(ct);
            folderRemoved = true;
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // Setting disposed first makes a second call do nothing. It also makes later Folder
            // calls throw ObjectDisposedException.
            disposed = true;
            if (recoveryJournal is null)
            {
                return;
            }
            // The finally closes the recovery journal even when disposing a folder throws.
            try
            {
                privateFolder?.Dispose();
                archiveFolder?.Dispose();
            }
            finally
            {
                recoveryJournal.Dispose();
            }
        }
    }
}
