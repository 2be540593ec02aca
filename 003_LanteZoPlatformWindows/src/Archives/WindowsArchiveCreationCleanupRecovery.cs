/*
 * Opens a lease on one archive-creation cleanup that the current recovery journal records under a
 * nonce. Through the lease, callers can re-check the creation target and delete, or confirm the
 * absence of, each recorded artifact. The constructor opens the journal, finds the transaction and
 * cleanup facts for the nonce, and opens the parent directory and the target. It checks these
 * against the recorded facts, then opens the artifacts that are still present. If a step fails,
 * everything opened so far is disposed. The per-index methods share the files array, and
 * DeleteArtifact clears a slot once its file is gone.
 */
using LanteZo.Core.Archives;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace LanteZo.Platform.Windows.Archives;

internal static class WindowsArchiveCreationCleanupRecovery
{
    /// <summary>
    /// Only ArgumentException and InvalidOperationException from the constructor become a
    /// RecoveryObservationChanged error. For example, Single throws InvalidOperationException when
    /// the nonce matches no entry or more than one entry. Other exceptions pass through unchanged.
    /// </summary>
    internal static IArchiveCreationCleanupLease OpenCurrentLease(
        string path, Guid nonce, CancellationToken ct)
    {
        try
        {
            return new Lease(path, nonce, ct);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.RecoveryObservationChanged,
                "The journal lacks a complete current creation cleanup scope; retain its files.", ex);
        }
    }

    private sealed class Lease : IArchiveCreationCleanupLease
    {
        private readonly WindowsArchiveRecoveryJournal journal;
        private readonly WindowsArchiveDirectory directory;
        private readonly WindowsArchiveFile target;
        private readonly WindowsArchiveFile?[] files;
        private bool disposed;

        public Core.Jobs.JobJournal Journal => journal.Journal;
        public ArchiveCreationCleanupFacts Catalog { get; }

        internal Lease(string path, Guid nonce, CancellationToken ct)
        {
            journal = WindowsArchiveRecoveryJournal.OpenCurrent(path, ct);
            try
            {
                var recovery = Journal.RetainedArchiveRecovery();
                // The nonce must appear exactly once among the transactions and exactly once among
                // the creation cleanups.
                var preparation = recovery.Transactions.Single(facts => facts.Nonce == nonce);
                Catalog = recovery.CreationCleanups.Single(facts => facts.Nonce == nonce);
                Catalog.ValidatePreparation(preparation);
                directory = WindowsArchiveDirectory.Open(Path.GetDirectoryName(preparation.ArchivePath)!);
                try
                {
                    // The directory opened now must have the parent identity that was recorded
                    // during preparation.
                    if (directory.Identity.ToString() != preparation.ParentIdentity) throw Changed();
                    target = directory.OpenSource(Path.GetFileName(preparation.ArchivePath), 85899345920L);
                    try
                    {
                        ReviewTarget(ct);
                        files = new WindowsArchiveFile?[Catalog.Artifacts.Count];
                        try
                        {
                            // Slots below ReviewedCount stay null. With 5 artifacts and
                            // ReviewedCount 2, only slots 2 to 4 are opened, and HasArtifact
                            // reports false for 0 and 1.
                            for (var i = Catalog.ReviewedCount; i < files.Length; i++)
                            {
                                var artifact = Catalog.Artifacts[i];
                                // An artifact that is no longer on disk leaves a null slot and is
                                // not reviewed.
                                files[i] = directory.OpenRecoveryArtifactOrAbsent(
                                    Path.GetFileName(artifact.Path), Identity(artifact.Version.Identity),
                                    (WindowsArchiveArtifactKind)artifact.Kind, artifact.Version.Length);
                                files[i]?.ReviewRecoveredCleanup(
                                    artifact, preparation.ParentIdentity, ct);
                            }
                        }
                        catch
                        {
                            // Disposes the artifacts opened so far. The outer catches then release
                            // the target, the directory and the journal, in reverse order of
                            // opening.
                            foreach (var file in files) file?.Dispose();
                            throw;
                        }
                    }
                    catch
                    {
                        target.Dispose();
                        throw;
                    }
                }
                catch
                {
                    directory.Dispose();
                    throw;
                }
            }
            catch
            {
                journal.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The target's version, metadata digest and origin digest must all equal the recorded
        /// values. Any difference throws.
        /// </summary>
        public void ReviewTarget(CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var observation = ((IArchiveRetainedFile)target).Observe(ct);
            if (observation.Version != Catalog.Target ||
                observation.MetadataDigest != Catalog.TargetMetadataSha256 ||
                observation.Origin.Digest != Catalog.TargetOriginSha256) throw Changed();
        }

        /// <summary>
        /// Every per-index method passes through this check, so none of them works after Dispose.
        /// </summary>
        private WindowsArchiveFile? File(int index)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            return files[index];
        }

        public bool HasArtifact(int index) => File(index) != null;
        /// <summary>
        /// A null slot counts as a change, because the artifact was expected to be present.
        /// </summary>
        public void ReviewArtifact(int index, CancellationToken ct) =>
            (File(index) ?? throw Changed()).ReviewRecoveredCleanup(
                Catalog.Artifacts[index], directory.Identity.ToString(), ct);

        /// <summary>
        /// If the delete throws, the file stays in its slot, and Dispose releases it later.
        /// </summary>
        public void DeleteArtifact(int index, CancellationToken ct)
        {
            var file = File(index) ?? throw Changed();
            file.DeleteRecoveredCleanup(Catalog.Artifacts[index], directory.Identity.ToString(), ct);
            file.Dispose();
            // Clearing the slot keeps Dispose from releasing this file a second time and makes
            // HasArtifact report false.
            files[index] = null;
        }

        public void RequireArtifactAbsent(int index)
        {
            // Called only for the disposed check. The absence test itself runs against the
            // directory by name.
            _ = File(index);
            directory.RequireRecoveryNameAbsent(Path.GetFileName(Catalog.Artifacts[index].Path));
        }

        /// <summary>
        /// Repeated calls do nothing. The finally block releases the journal even if releasing a
        /// file, the target or the directory throws.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            try
            {
                foreach (var file in files) file?.Dispose();
                target.Dispose();
                directory.Dispose();
            }
            finally { journal.Dispose(); }
        }

        private static Core.FileSystem.FileIdentity Identity(string value) =>
            WindowsArchiveRecoveryIdentity.Parse(value);

        private static ArchiveWriteException Changed() => new(
            ArchiveWriteReason.RecoveryObservationChanged,
            "The creation target or retained sidecar changed; keep it for review.");
    }
}
