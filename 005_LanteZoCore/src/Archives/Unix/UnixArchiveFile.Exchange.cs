using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives.Unix;

internal sealed partial class UnixArchiveFile
{
    /// <summary>
    /// Atomically exchanges this sealed, metadata-applied stage in the private stage folder with
    /// the held original in the public folder, so the stage takes the archive's name and the
    /// original takes the stage's private name. Both bindings are terminal afterwards; the receipt
    /// names both objects under their new names. A refused exchange moved nothing.
    /// </summary>
    internal UnixArchiveCrossDirectoryReceipt ExchangeRetainedAcrossParents(UnixArchiveFile original,
        ArchiveFileObservation expectedStage, ArchiveFileObservation expectedOriginal, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(expectedStage);
        ArgumentNullException.ThrowIfNull(expectedOriginal);
        if (ReferenceEquals(this, original) || ReferenceEquals(parent, original.parent))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "A cross-directory exchange requires a stage in the private stage directory.");
        // The same order as ApplyUpdateMetadata: the shared gate, the original's folder, then the
        // private stage folder.
        lock (CrossDirectoryExchangeGate) lock (original.parent.Gate) lock (parent.Gate)
        {
            Live(); original.Live(); ct.ThrowIfCancellationRequested();
            if (!artifact || !createdWritable || createdKind != UnixArchiveArtifactKind.Stage ||
                !rebuildClaimed || !verificationSealed || !updateMetadataApplied || evidenceClaimed ||
                writable || namespaceChanged ||
                original.artifact || original.writable || original.namespaceChanged)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "The exchange requires the metadata-applied verified stage and the unchanged held original.");
            parent.RequirePrivateStageOf(original.parent);
            original.parent.VerifyNamespace(); parent.VerifyNamespace();
            parent.RequireName(KnownName, Identity);
            original.parent.RequireName(original.KnownName, original.Identity);
            // The stage already carries the original's permission bits (ApplyUpdateMetadata).
            parent.CheckPrivateWorking(held);
            ((IArchiveRetainedFile)this).Review(expectedStage, ct);
            ((IArchiveRetainedFile)original).Review(expectedOriginal, ct);
            var stageMetadata = CaptureOuterMetadata(ct);
            var originalMetadata = original.CaptureOuterMetadata(ct);
            // Both names must be the only names of their objects.
            if (stageMetadata.Native.LinkCount != 1 || originalMetadata.Native.LinkCount != 1)
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                    "Archive exchange requires single-link regular objects.");
            UnixArchiveNative.SyncFile(held); ct.ThrowIfCancellationRequested();
            string stageName = KnownName, archiveName = original.KnownName;
            int privateFolder = UnixArchiveNative.Fd(parent.Handle);
            int publicFolder = UnixArchiveNative.Fd(original.parent.Handle);
            // RENAME_SWAP on macOS and RENAME_EXCHANGE on Linux swap both names in one step.
            int result = UnixArchiveNative.Mac
                ? RenameMac(privateFolder, stageName, publicFolder, archiveName, 0x2u /*RENAME_SWAP*/)
                : RenameLinux(privateFolder, stageName, publicFolder, archiveName, 0x2u /*RENAME_EXCHANGE*/);
            if (result != 0) throw new UnixArchiveExchangeNotPerformedException(Marshal.GetLastPInvokeError());
            // Both names moved: neither binding may be used by name again, and any failure from
            // here leaves both objects for reconciliation.
            namespaceChanged = true; original.namespaceChanged = true;
            try
            {
                original.parent.VerifyNamespace(); parent.VerifyNamespace();
                original.parent.RequireName(archiveName, Identity);
                parent.RequireName(stageName, original.Identity);
                var afterStage = CaptureOuterMetadata(CancellationToken.None);
                var afterOriginal = original.CaptureOuterMetadata(CancellationToken.None);
                if (!SameExceptChanged(afterStage, stageMetadata) || !SameExceptChanged(afterOriginal, originalMetadata))
                    throw Changed();
                var published = CaptureVersion(CancellationToken.None);
                var retired = original.CaptureVersion(CancellationToken.None);
                if (published != expectedStage.Version || retired != expectedOriginal.Version) throw Changed();
                UnixArchiveNative.SyncDirectory(original.parent.Handle);
                UnixArchiveNative.SyncDirectory(parent.Handle);
                return new UnixArchiveCrossDirectoryReceipt(original.parent.Identity.ToString(), archiveName,
                    parent.Identity.ToString(), stageName, published, retired);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The archive exchange changed both names but could not be confirmed; retain the archive, the private folder and the journal for reconciliation.");
            }
            finally
            {
                crossParentTerminal = true; original.crossParentTerminal = true;
            }
        }
    }
}
