/*
 * Reopens the current recovery journal and rebuilds a cleanup lease over a created archive and its
 * retained sidecars in the private stage folder, so an interrupted cleanup can resume. The
 * constructor finds the transaction and creation-cleanup facts by nonce. It checks that the
 * sidecars sit in the stage folder beside the archive, opens the archive target and every
 * unreviewed sidecar still present, and reviews each against recorded versions and digests.
 * Callers then review, delete or confirm absence by artifact index, call FinishArtifacts to remove
 * the empty stage folder, and dispose. Any mismatch raises a NeedsReview ArchiveWriteException so
 * the files are kept.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives.Unix;

internal static class UnixArchiveCreationCleanupRecovery
{
    internal static IArchiveCreationCleanupLease OpenCurrentLease(string path, Guid nonce, CancellationToken ct)
    {
        // Single throws InvalidOperationException when the nonce matches zero or several facts, so
        // an incomplete or ambiguous journal becomes a NeedsReview failure.
        try { return new Lease(path, nonce, ct); } catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "The journal lacks a complete current creation cleanup scope; retain its files.", ex); }
    }

    private sealed class Lease : IArchiveCreationCleanupLease
    {
        private readonly UnixArchiveRecoveryJournal journal;
        private readonly UnixArchiveDirectory folder;
        private readonly UnixArchiveDirectory? privateFolder;
        private readonly UnixArchiveFile target;
        /// <summary>
        /// Slots run parallel to Catalog.Artifacts. A slot stays null when its index is below
        /// ReviewedCount, its sidecar was missing at open, or DeleteArtifact already removed it.
        /// </summary>
        private readonly UnixArchiveFile?[] files;
        private readonly string privatePath;
        private bool disposed;

        public JobJournal Journal => journal.Journal;
        public ArchiveCreationCleanupFacts Catalog { get; }
        /// <summary>
        /// Set only when the private stage folder still exists at open; otherwise it stays null.
        /// </summary>
        public string? FolderToRemove { get; }

        internal Lease(string path, Guid nonce, CancellationToken ct)
        {
            journal = UnixArchiveRecoveryJournal.OpenCurrent(path, ct);
            try
            {
                ArchiveTransactionRecovery recovery = Journal.RetainedArchiveRecovery();
                ArchiveTransactionFacts source = recovery.Transactions.Single(facts => facts.Nonce == nonce);
                Catalog = recovery.CreationCleanups.Single(facts => facts.Nonce == nonce);
                Catalog.ValidatePreparation(source);
                string? parentPath = Path.GetDirectoryName(source.ArchivePath);
                privatePath = Path.GetDirectoryName(source.StagePath)!;
                // The stage folder must be a direct sibling of the archive and carry the stage
                // prefix, and every artifact must lie directly inside it.
                if (Path.GetDirectoryName(privatePath) != parentPath || !Path.GetFileName(privatePath).StartsWith(".lantezo-archive-stage-", StringComparison.Ordinal) || Catalog.Artifacts.Any(artifact => Path.GetDirectoryName(artifact.Path) != privatePath)) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview, "These retained sidecars are not in LanteZo's private stage folder; keep them for review.");
                folder = UnixArchiveDirectory.Open(parentPath!);
                try
                {
                    target = folder.OpenSource(Path.GetFileName(source.ArchivePath), Catalog.Target.Length);
                    try
                    {
                        ReviewTarget(ct);
                        files = new UnixArchiveFile?[Catalog.Artifacts.Count];
                        // If the stage folder is gone, every artifact must already be reviewed.
                        // The constructor then returns with no private folder and all slots null.
                        if (!folder.ObserveName(Path.GetFileName(privatePath)).HasValue)
                        {
                            if (Catalog.ReviewedCount != Catalog.Artifacts.Count) throw Changed();
                            return;
                        }
                        privateFolder = folder.OpenPrivateStageDirectory(Path.GetFileName(privatePath), source.ParentIdentity);
                        FolderToRemove = privatePath;
                        try
                        {
                            // Artifacts below ReviewedCount were handled earlier, so only later
                            // ones are opened. With ReviewedCount 2 of 5, indexes 2, 3 and 4 are
                            // examined.
                            for (int index = Catalog.ReviewedCount; index < files.Length; index++)
                            {
                                ArchiveContentCleanupArtifact artifact = Catalog.Artifacts[index];
                                string leaf = Path.GetFileName(artifact.Path);
                                FileIdentity? observed = privateFolder.ObserveName(leaf);
                                // A missing sidecar leaves its slot null rather than failing;
                                // RequireArtifactAbsent can confirm it later.
                                if (!observed.HasValue) continue;
                                if (observed.Value.ToString() != artifact.Version.Identity) throw Changed();
                                files[index] = privateFolder.OpenOwnedForCleanup(leaf, artifact.Version.Identity, artifact.Version.Length);
                                Review(index, ct);
                            }
                        }
                        catch
                        {
                            // Each nested catch releases only what its level opened, then rethrows
                            // outward, so a failure at any step closes handles in reverse order of
                            // opening.
                            foreach (UnixArchiveFile? file in files) file?.Dispose();
                            privateFolder.Dispose();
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
                    folder.Dispose();
                    throw;
                }
            }
            catch
            {
                journal.Dispose();
                throw;
            }
        }

        public void ReviewTarget(CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ArchiveFileObservation observation = ((IArchiveRetainedFile)target).Observe(ct);
            // The target must match its recorded version, metadata digest and origin digest
            // exactly.
            if (observation.Version != Catalog.Target || observation.MetadataDigest != Catalog.TargetMetadataSha256 || observation.Origin.Digest != Catalog.TargetOriginSha256) throw Changed();
        }

        /// <summary>
        /// Every index-based member goes through this guard, so use after Dispose throws.
        /// </summary>
        private UnixArchiveFile? File(int index) { ObjectDisposedException.ThrowIf(disposed, this); return files[index]; }
        public bool HasArtifact(int index) => File(index) is not null;
        public void ReviewArtifact(int index, CancellationToken ct) { if (File(index) is null) throw Changed(); Review(index, ct); }
        private void Review(int index, CancellationToken ct)
        {
            UnixArchiveFile file = files[index]!;
            ArchiveContentCleanupArtifact artifact = Catalog.Artifacts[index];
            ArchiveUnixOuterMetadata metadata = file.CaptureOuterMetadata(ct);
            // Empty native metadata on a sidecar recorded as non-empty is tolerated only in the
            // DeleteIntent phase, and only for the artifact at ReviewedCount. With ReviewedCount
            // 2, index 2 passes and index 3 throws.
            if (metadata.Native.Length == 0L && artifact.Version.Length != 0L)
            {
                if (Catalog.Phase != ArchiveCreationCleanupPhase.DeleteIntent || Catalog.ReviewedCount != index) throw Changed();
                return;
            }
            if (metadata.Digest != artifact.MetadataSha256 || file.CaptureVersion(ct) != artifact.Version) throw Changed();
        }

        public void DeleteArtifact(int index, CancellationToken ct)
        {
            UnixArchiveFile? file = File(index);
            if (file is null) throw Changed();
            ArchiveContentCleanupArtifact artifact = Catalog.Artifacts[index];
            // Nulling the slot after destroying the file makes HasArtifact false and lets
            // RequireArtifactAbsent succeed for this index.
            file.DestroyOwned(artifact.Version, artifact.MetadataSha256, ct);
            file.Dispose();
            files[index] = null;
        }

        public void RequireArtifactAbsent(int index)
        {
            if (File(index) is not null) throw Changed();
            // When no stage folder was opened, observed stays null and the check passes.
            FileIdentity? observed = privateFolder?.ObserveName(Path.GetFileName(Catalog.Artifacts[index].Path));
            if (observed is not null) throw Changed();
        }

        public void FinishArtifacts(CancellationToken ct)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Runs only if the stage folder was opened and its name still exists in the parent.
            if (privateFolder is not null && folder.ObserveName(Path.GetFileName(privatePath)).HasValue) privateFolder.RemoveEmptyPrivateStageDirectory(ct);
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (disposed) return;
            disposed = true;
            try
            {
                // Files close before the folders that hold them. The journal closes in finally,
                // even if an earlier dispose throws.
                foreach (UnixArchiveFile? file in files) file?.Dispose();
                target.Dispose();
                privateFolder?.Dispose();
                folder.Dispose();
            }
            finally { journal.Dispose(); }
        }

        private static ArchiveWriteException Changed() => new(ArchiveWriteReason.NeedsReview, "The created archive or a recorded private sidecar changed; keep it for review.");
    }
}
