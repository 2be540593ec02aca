/*
 * Removes reviewed ZIP files, recycles checked items and publishes a rebuilt hard-linked ZIP on
 * Windows. Before any name is removed or replaced, each path holds a parent directory handle,
 * reopens the target by leaf name and proves it is the object an earlier review recorded. Cleanup
 * entry points choose a mode with RequireLegacyZipCleanupMode, then go through RemoveReviewedZip
 * or RemoveZip. Those run a review callback on the held handle, delete the file directly or inside
 * a kernel transaction, and confirm afterwards that the name is vacant. I/O, access and Win32
 * failures are caught and reported as messages, booleans or result objects.
 */
using System.ComponentModel;
using System.Security.AccessControl;
using LanteZo.Core.FileSystem;
using LanteZo.Core.HiddenData;
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Archives;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;

namespace LanteZo.Platform.Windows;

public partial class WindowsFileOperations : PortableFileOperations, IWindowsCopyArtifactRetirement,
    IEditCopyPublisher, IDecryptedCopyReviewProvider, ILegacyZipInPlacePublisher, IReviewedCopyDestinationProvider,
    ILegacyZipBackupRestorer
{
    /// <summary>
    /// Recycles one item only if the object at path still has the given identity, both before and
    /// after the move. The identity check is made under a held parent directory, which is released
    /// before the standard recycle runs. So the recycled object's identity is read again
    /// afterwards, and if another object took the name in between, the item is restored from the
    /// Recycle Bin.
    /// </summary>
    private LanteZo.Core.FileSystem.RecycleResult
        RecycleIdentifiedOne(string path, string identity, Action<string>? before)
    {
        // Path.GetDirectoryName returns null for a root such as "C:\", so a drive root is refused
        // before anything is opened.
        string? parent = Path.GetDirectoryName(path);
        if (parent == null)
        {
            return new LanteZo.Core.FileSystem.RecycleResult(path, RecycleOutcome.ReviewRequired, null,
                "A drive root cannot be moved to the Recycle Bin.");
        }

        // The parent is opened with links refused, so a folder that is now reached through a link
        // yields null and is reported for review rather than followed.
        using (LocalIconFileLease? directory =
            LocalIconFileLease.TryOpenDirectory(parent, LeaseLinks.Refuse, true, null))
        {
            if (directory == null)
            {
                return new LanteZo.Core.FileSystem.RecycleResult(path, RecycleOutcome.ReviewRequired, null,
                    "Its folder is now reached through a link or cannot be held; nothing was moved.");
            }

            try
            {
                // FILE_OPEN_REPARSE_POINT opens a link or placeholder itself rather than its
                // target, so the identity compared is that of the named object. Only attributes
                // are requested, so this check never takes data or delete access.
                using var item = NtFile.OpenOrThrow(directory.LastHandle!, Path.GetFileName(path),
                    NtFile.SYNCHRONIZE | NtFile.FILE_READ_ATTRIBUTES, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN,
                    NtFile.FILE_OPEN_REPARSE_POINT, "Check the reviewed item", 0, default);
                // The identity text is compared case-insensitively, so the same identifier written
                // in different hex case still matches.
                if (!string.Equals(ProtectedHexFile.Identity(item).ToString(), identity,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return new LanteZo.Core.FileSystem.RecycleResult(path, RecycleOutcome.ReviewRequired, null,
                        "Another object now has this name; nothing was moved.");
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                              or Win32Exception)
            {
                return new LanteZo.Core.FileSystem.RecycleResult(path, RecycleOutcome.ReviewRequired, null,
                    "The item could not be checked: " + error.Message);
            }
        }

        // The standard disposition resolves the revalidated path through ordinary
        // NTFS after this check. Do not narrow its access or sharing request: links
        // and cloud placeholders must retain their native recyclable behavior.
        before?.Invoke(path);
        // RecycleOne is reached only after the identity matched. A result other than Recycled, or
        // a Recycled result without a bin id, is passed back unchanged because there is nothing to
        // re-identify.
        var result = RecycleOne(path);
        if (result.Outcome != RecycleOutcome.Recycled || result.RecycledId == null)
        {
            return result;
        }

        string? placed;
        try
        {
            // A failure to read the recycled item's identity is treated as a mismatch. The move is
            // then undone rather than assumed correct.
            placed = GetFileIdentity(result.RecycledId);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or Win32Exception)
        {
            placed = null;
        }

        if (string.Equals(placed, identity, StringComparison.OrdinalIgnoreCase))
        {
            return result;
        }

        // Restoring puts the wrong object back under its original path and reports ReviewRequired.
        // If the restore also fails, the result is Failed and names the bin leaf so the user can
        // find the object.
        return TryRestoreRecycled(result.RecycledId, path, out _)
            ? new LanteZo.Core.FileSystem.RecycleResult(path, RecycleOutcome.ReviewRequired, null,
                "Another object took this name during the move; it was put back and nothing was recycled.")
            : new LanteZo.Core.FileSystem.RecycleResult(path, RecycleOutcome.Failed, null,
                "Another object took this name during the move and is now in the Recycle Bin as " +
                Path.GetFileName(result.RecycledId) + ".");
    }

    /// <summary>
    /// Delegates to CleanupLegacyZipBackupCore without a pre-commit callback. A null return means
    /// the backup was removed; otherwise the return holds the failure text.
    /// </summary>
    string? ILegacyZipBackupRestorer.CleanupLegacyZipBackup(
        string archive, string backup, LegacyZipRollbackFile published, LegacyZipRollbackFile original) =>
        CleanupLegacyZipBackupCore(archive, backup, published, original);

    /// <summary>
    /// Deletes a temporary rebuild ZIP and returns null on success or an error message. With a
    /// verified version, the file must match that version and origin in full. Without one, the held
    /// file must have the given identity and the recorded origin, and its current length is used
    /// for the removal checks.
    /// </summary>
    string? ILegacyZipBackupRestorer.CleanupLegacyZipStage(
        string stage, string identity, ArchiveObjectVersion? verified, string origin)
    {
        using LocalIconFileLease? directory =
            LocalIconFileLease.TryOpenPlainDirectory(Path.GetDirectoryName(stage));
        // Nothing is opened or removed when the folder cannot be held as a plain directory.
        if (directory == null) return "The temporary ZIP's folder could not be held.";
        try
        {
            string leaf = Path.GetFileName(stage);
            // This may throw when the volume lacks transactions but can carry hidden data; that
            // exception is caught below and returned as the message.
            bool transacted = RequireLegacyZipCleanupMode(directory.LastHandle!);
            if (verified != null)
            {
                var expected = new LegacyZipRollbackFile(verified, origin, false);
                RemoveReviewedZip(directory.LastHandle!, leaf, expected, null, transacted);
            }
            else
            {
                RemoveZip(directory.LastHandle!, leaf, transacted, (file, transaction) =>
                {
                    // Cleanup removes only this held, exact object. A different name
                    // may take the reviewed path after the review opens it.
                    CheckLegacyZipRollbackProtection(file, false);
                    // The comparison here is ordinal and case-sensitive, unlike the
                    // case-insensitive check in RecycleIdentifiedOne.
                    if (ProtectedHexFile.Identity(file).ToString() != identity)
                    {
                        throw new IOException("A different file now has the temporary ZIP's name.");
                    }

                    // The download mark is read through the same transaction that will remove the
                    // file, so the origin checked is the one seen at the removal boundary.
                    var readOrigin = ReadZipCleanupOrigin(file, transaction);
                    RequireZipOrigin(readOrigin, origin, false);
                    // The file's actual length is returned because no verified version supplies an
                    // expected length on this path.
                    return (RandomAccess.GetLength(file), readOrigin);
                });
            }
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                          or Win32Exception or NotSupportedException)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// Re-verifies the published archive against its recorded version, then removes the backup only
    /// if it still matches the original. It returns null on success or a message. Both names must
    /// share one parent and both records must be unencrypted with different identities. For
    /// example, records whose identities are equal are refused, since removing the backup would
    /// then remove the published object.
    /// </summary>
    internal static string? CleanupLegacyZipBackupCore(
        string archive, string backup, LegacyZipRollbackFile published, LegacyZipRollbackFile original,
        Action? beforeCommit = null)
    {
        string? parent = Path.GetDirectoryName(archive);
        // Comparing the two parents rejects an archive and backup in different folders, which
        // could not be checked through one held directory.
        if (parent != Path.GetDirectoryName(backup) || published.Encrypted || original.Encrypted ||
            published.Version.Identity == original.Version.Identity)
        {
            return "The ZIP cleanup requires a local folder and two distinct unprotected files.";
        }

        using LocalIconFileLease? directory = LocalIconFileLease.TryOpenPlainDirectory(parent);
        if (directory == null) return "The legacy ZIP folder could not be held.";
        try
        {
            var parentHandle = directory.LastHandle!;
            string archiveName = Path.GetFileName(archive);
            string backupName = Path.GetFileName(backup);
            bool transacted = RequireLegacyZipCleanupMode(parentHandle);
            // This transaction is used only to verify the published archive. RemoveZip opens its
            // own transaction for the removal.
            using var transaction = transacted ? new WindowsFileTransaction("LanteZo ZIP publication verification") : null;

            // Re-check the currently published archive, but do not refresh it as
            // evidence for the retained backup. Deletion then proves that same
            // backup object again at the remove boundary.
            using var current = OpenZipForCleanup(parentHandle, archiveName, transaction);
            // The current handle stays open until the method returns, so the published archive is
            // held while the backup is removed.
            VerifyZipForCleanup(current, transaction, published);
            RemoveReviewedZip(
                parentHandle, backupName, original, null, transacted, beforeCommit);
            // Without a transaction there is no commit to make the removal durable, so the parent
            // directory is flushed instead.
            if (!transacted) WriteThrough(parent);
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception or NotSupportedException)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// Removes a rebuilt ZIP that was not published and reports only whether that succeeded. Any
    /// caught failure leaves the file in place and returns false.
    /// </summary>
    private static bool TryDiscardLegacyZipRebuild(
        Microsoft.Win32.SafeHandles.SafeFileHandle directory, string leaf,
        LegacyZipRollbackFile rebuilt, ArchiveOriginSnapshot? expectedOrigin)
    {
        try
        {
            RemoveReviewedZip(directory, leaf, rebuilt, expectedOrigin, RequireLegacyZipCleanupMode(directory));
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception
                                          or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when removal must use a transaction and false when a direct delete is allowed,
    /// and throws when neither is acceptable. For example, an NTFS volume flagged for transactions
    /// returns true. A volume without transactions whose flags include named streams (0x00040000)
    /// throws. A volume with none of the three listed flags returns false.
    /// </summary>
    private static bool RequireLegacyZipCleanupMode(Microsoft.Win32.SafeHandles.SafeFileHandle directory)
    {
        // On local NTFS, bind the proof, the link removal and the directory flush
        // into one transaction. A volume without transactions that can still carry
        // encryption, named streams or extended attributes (0x00020000,
        // 0x00040000 and 0x00800000 in WinNT.h) fails closed.
        var volume = WindowsArchiveNative.Volume(directory, false);
        if (SupportsLocalNtfsTransactions(volume)) return true;
        // 0x0086_0000 is the three flags above combined: 0x00020000 + 0x00040000 + 0x00800000.
        if ((volume.Flags & 0x0086_0000) != 0)
        {
            throw new IOException(
                "Automatic ZIP cleanup requires a transaction on this volume to protect against concurrent changes.");
        }

        return false;
    }

    // FILE_SUPPORTS_TRANSACTIONS is 0x00200000 in WinNT.h.
    private static bool SupportsLocalNtfsTransactions(WindowsArchiveVolume volume) =>
        volume.FileSystem == "NTFS" && (volume.Flags & 0x0020_0000) != 0;

    /// <summary>
    /// Opens a ZIP leaf for review, and for removal when requested. Without a transaction it uses
    /// the ordinary rollback-file open; with one it opens the child inside the transaction so that
    /// later reads and the delete share it.
    /// </summary>
    private static Microsoft.Win32.SafeHandles.SafeFileHandle OpenZipForCleanup(
        Microsoft.Win32.SafeHandles.SafeFileHandle directory, string leaf,
        WindowsFileTransaction? transaction, bool removing = false)
    {
        if (transaction == null) return OpenLegacyZipRollbackFile(directory, leaf, removing);

        // GENERIC_READ | SYNCHRONIZE, plus GENERIC_WRITE | DELETE for removal.
        uint access = 0x8010_0000;
        if (removing) access |= 0x4001_0000;
        return transaction.OpenHeldChild(directory, leaf, access);
    }

    /// <summary>
    /// Verifies a held ZIP against its expected record and returns the download mark read through
    /// the given transaction. When exactOrigin is supplied, the mark's digest must also equal it,
    /// not just agree with the recorded origin.
    /// </summary>
    private static ArchiveOriginSnapshot VerifyZipForCleanup(Microsoft.Win32.SafeHandles.SafeFileHandle file,
        WindowsFileTransaction? transaction, LegacyZipRollbackFile expected, ArchiveOriginSnapshot? exactOrigin = null)
    {
        var origin = VerifyLegacyZipRollbackFile(
            file, expected, exactOrigin != null, () => ReadZipCleanupOrigin(file, transaction));
        if (exactOrigin != null && origin.Digest != exactOrigin.Digest)
        {
            throw new IOException("The retained ZIP's download mark changed during review.");
        }

        return origin;
    }

    // Without a transaction the volume carries no download mark; with one, the
    // mark is read through that transaction.
    private static ArchiveOriginSnapshot ReadZipCleanupOrigin(
        Microsoft.Win32.SafeHandles.SafeFileHandle file, WindowsFileTransaction? transaction)
    {
        // The non-transacted mode is chosen only when the volume does not report named-stream
        // support, so no Zone.Identifier stream is looked for.
        if (transaction == null) return ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.WindowsZoneIdentifier);
        CheckLegacyZipRollbackProtection(file, false);
        try
        {
            // The mark is opened as the Zone.Identifier stream of the held file's own path, inside
            // the transaction. Write and delete sharing are not granted, so the mark cannot be
            // rewritten while it is being read.
            using var stream = transaction.OpenExisting(
                WindowsFileTransaction.HeldPath(file) + ":Zone.Identifier",
                0x8010_0000,
                NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_DELETE,
                "Open the reviewed ZIP download mark in its transaction");
            return ReadHeldFileOrigin(file, stream, held =>
            {
                CheckLegacyZipRollbackProtection(held, false);
                return;
            });
        }
        catch (Win32Exception error) when (error.NativeErrorCode == 2)
        {
            // Native error 2 is ERROR_FILE_NOT_FOUND: a file without the stream has no download
            // mark, which is recorded as absent rather than treated as a failure.
            return ArchiveOriginSnapshot.Absent(ArchiveOriginFormat.WindowsZoneIdentifier);
        }
    }

    /// <summary>
    /// Removes a ZIP only if it matches the expected record, and the exact origin when one is
    /// given. The recorded length, not the file's current length, is passed on, so the removal
    /// checks compare against what was reviewed.
    /// </summary>
    private static void RemoveReviewedZip(
        Microsoft.Win32.SafeHandles.SafeFileHandle directory, string leaf,
        LegacyZipRollbackFile expected, ArchiveOriginSnapshot? exactOrigin, bool transacted,
        Action? beforeCommit = null)
    {
        RemoveZip(directory, leaf, transacted, (file, transaction) =>
        {
            var origin = VerifyZipForCleanup(file, transaction, expected, exactOrigin);
            return (expected.Version.Length, origin);
        }, beforeCommit);
    }

    /// <summary>
    /// Opens the leaf with removal access, runs the review on that held handle, checks the length
    /// and hidden data, and deletes the same handle. In transacted mode the delete takes effect
    /// when the handle closes and becomes final at commit. A fresh open afterwards must then report
    /// that the name is gone, or the method throws.
    /// </summary>
    private static void RemoveZip(
        Microsoft.Win32.SafeHandles.SafeFileHandle directory, string leaf, bool transacted,
        Func<Microsoft.Win32.SafeHandles.SafeFileHandle, WindowsFileTransaction?,
            (long Length, ArchiveOriginSnapshot Origin)> review, Action? beforeCommit = null)
    {
        using var transaction = transacted ? new WindowsFileTransaction("LanteZo ZIP cleanup") : null;
        int status;
        Microsoft.Win32.SafeHandles.SafeFileHandle? removed;
        using (var zip = OpenZipForCleanup(directory, leaf, transaction, true))
        {
            // The review may throw to stop the removal. Nothing has been changed at that point.
            var reviewed = review(zip, transaction);
            long length = reviewed.Length;
            ArchiveOriginSnapshot origin = reviewed.Origin;
            // The reviewed length is checked on the held handle right before deletion, so a file
            // that grew or shrank after review is not removed.
            WindowsArchiveNative.Regular(zip, length, true, true);
            if (transaction != null)
            {
                // The transaction binds only this metadata set; it has no write
                // lock and so cannot protect a data write that started before
                // this boundary. Fail before mutation rather than imply otherwise.
                if (!WindowsArchiveNative.HasNoExtendedAttributes(zip))
                {
                    throw new IOException(
                        "The retained ZIP has extended attributes or their absence could not be verified.");
                }

                // The file's named streams must match the reviewed origin. Any other stream, or a
                // changed download mark, stops the removal before deletion.
                WindowsArchiveNative.RequireSnapshotStreams(
                    zip, length, origin, false);
            }

            CheckLegacyZipRollbackProtection(zip, false);
            // Only the held object is deleted, never whatever the name resolves to later. In
            // transacted mode the deletion is only marked here and happens when the using block
            // closes the handle.
            if (transaction == null) WindowsArchiveNative.DeleteExact(zip);
            else WindowsFileTransaction.RemoveOnClose(zip);
        }

        // Commit must follow the close of the zip handle, because the delete-on-close request only
        // runs at that close.
        if (transaction != null)
        {
            // Tell the caller that a transaction is about to commit, so it can
            // install its guards synchronously before the removal is committed.
            beforeCommit?.Invoke();
            transaction.Commit("Windows could not confirm the ZIP cleanup commit.");
        }

        // Confirm through a fresh open that the reviewed name is now vacant.
        status = NtFile.TryOpen(directory, leaf, NtFile.SYNCHRONIZE | NtFile.FILE_READ_ATTRIBUTES,
            NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN, NtFile.FILE_OPEN_REPARSE_POINT, out removed);
        using (removed)
        {
            // 0xC0000034 is STATUS_OBJECT_NAME_NOT_FOUND. Any other status, including a successful
            // open of a new object under the same name, counts as failure even though the removal
            // has already happened.
            if (status != unchecked((int)0xC0000034))
            {
                throw new IOException("LanteZo could not confirm that the reviewed ZIP name is now vacant.");
            }
        }
    }

    /// <summary>
    /// Replaces a ZIP whose original object has other hard links. Inside one transaction it moves
    /// the original to the backup name and publishes the rebuild at the archive name, so other
    /// links keep the original content. The rebuild first receives the original's download mark,
    /// extra streams, extended attributes, creation time and attributes. Unsupported inputs return
    /// the default result before anything is written; checkpoint runs between steps. After commit,
    /// fresh opens re-verify both names.
    /// </summary>
    private static LegacyZipInPlaceResult PublishLegacyZipLinkReplacement(
        Microsoft.Win32.SafeHandles.SafeFileHandle directory, string archive, string stage, string backup,
        LegacyZipRollbackFile original, Microsoft.Win32.SafeHandles.SafeFileHandle originalPin,
        LegacyZipRollbackFile rebuilt, Microsoft.Win32.SafeHandles.SafeFileHandle stagePin,
        Action checkpoint, Action? beforeCommit, Action? afterCommit)
    {
        // These two flags choose the warning in the catch block: nothing yet written, prepared
        // rebuild changed, or publication possibly applied.
        bool mayKeepStage = false, publishedAtArchive = false;
        try
        {
            using var transaction = new WindowsFileTransaction("LanteZo hard-linked ZIP publication");
            // 0x8011_0000 adds DELETE to read access so that this held handle can later be renamed
            // to the backup name.
            using var oldZip = transaction.OpenHeldChild(directory, archive, 0x8011_0000);
            RequireZipLinkIdentity(oldZip, originalPin);
            // Regular returns the link count. A single-link original is not handled here, so fewer
            // than two links returns the default result.
            uint links = WindowsArchiveNative.Regular(oldZip, original.Version.Length, false, true);
            if (links < 2 || !OrdinaryZipLinkFile(oldZip) || !HasNoZipObjectId(oldZip) ||
                !WindowsArchiveNative.HasNoDistinctShortName(oldZip, archive)) return default;
            var origin = VerifyTransactedPublicationInput(oldZip, transaction, original, checkpoint);
            var basic = NtFile.GetBasic(oldZip);
            byte[] outerSecurity = WindowsArchiveNative.ReadOuterSecurity(oldZip);
            // Only descriptors without a system ACL or protected ACL flags are carried over. The
            // rebuild's security bytes are later required to equal these.
            if ((new RawSecurityDescriptor(outerSecurity, 0).ControlFlags &
                 (ControlFlags.SystemAclPresent | ControlFlags.DiscretionaryAclProtected |
                  ControlFlags.SystemAclProtected)) != 0) return default;

            // Read the extended attributes through a fresh open of the same held original.
            using var easSource = NtFile.OpenOrThrow(directory, archive,
                0x8010_0000, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN,
                ZipLinkFileOptions, "Read the original ZIP extended attributes");
            RequireZipLinkIdentity(easSource, oldZip);
            byte[]? easSnapshot = WindowsHiddenData.ReadArchiveCopyEas(easSource);
            if (easSnapshot == null) return default;
            var inventory = WindowsHiddenData.ReadStreamInventory(oldZip, CancellationToken.None);
            // The inventory must be complete and may hold only the download mark and encryption
            // metadata. Any other hidden item returns the default result.
            if (inventory.State != HiddenInventoryState.Complete ||
                inventory.Items.Any(item => item.Role is not HiddenMetadataRole.MarkOfTheWeb and not HiddenMetadataRole.EncryptionMetadata))
            {
                return default;
            }

            // Snapshot and verify every non-download stream through a child open
            // of the same held original. Do not keep those streams open across the
            // rebuild, and never synthesize a missing stream.
            string prefix = WindowsFileTransaction.HeldPath(oldZip);
            // When a download mark was observed, its stream must belong to the held original and
            // be an ordinary file before it is relied on.
            if (origin.State == ArchiveOriginState.Observed)
            {
                using var verifiedZone = transaction.OpenExisting(prefix + ":Zone.Identifier",
                    0x8010_0000,
                    NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_DELETE,
                    "Inspect the held ZIP download mark");
                RequireZipLinkIdentity(verifiedZone, oldZip);
                if (!OrdinaryZipLinkFile(verifiedZone)) return default;
            }

            var streams = new List<ZipLinkStream>();
            foreach (var item in inventory.Items.Where(item => item.Role != HiddenMetadataRole.MarkOfTheWeb))
            {
                checkpoint();
                string name = ":" + item.Name + ":$DATA";
                using var source = transaction.OpenExisting(prefix + name,
                    0x8010_0000, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_DELETE,
                    "Inspect a held ZIP stream");
                RequireZipLinkIdentity(source, oldZip);
                // A stream whose length differs from the inventory size refuses publication. The
                // digest taken here is what VerifyZipLinkMetadata later checks the copies against.
                if (!OrdinaryZipLinkFile(source) || RandomAccess.GetLength(source) != item.Size) return default;
                streams.Add(new ZipLinkStream(
                    name, item.Size, DigestZipLinkStream(source, item.Size, checkpoint)));
            }

            // This metadata handle stays open until publication so the rebuild's metadata can be
            // compared through a second open.
            using var stageMetadata = NtFile.OpenOrThrow(directory, stage,
                0x8010_0000, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN,
                ZipLinkFileOptions, "Hold the rebuild metadata through publication");
            RequireZipLinkIdentity(stageMetadata, stagePin);
            ArchiveOriginSnapshot publishedOrigin;
            // The outer open shares only read access, so no other writer can change the rebuild
            // while streams, attributes and times are copied onto it.
            using (var outer = NtFile.OpenOrThrow(directory, stage,
                       0xC010_0000,
                       NtFile.FILE_SHARE_READ, NtFile.FILE_OPEN, ZipLinkFileOptions,
                       "Prepare the verified ZIP rebuild for namespace replacement"))
            {
                RequireZipLinkIdentity(outer, stagePin);
                WindowsArchiveNative.Regular(outer, rebuilt.Version.Length, true, true);
                if (!OrdinaryZipLinkFile(outer) || !HasNoZipObjectId(outer) ||
                    !WindowsArchiveNative.HasNoExtendedAttributes(outer) ||
                    !WindowsArchiveNative.ReadOuterSecurity(outer).AsSpan().SequenceEqual(outerSecurity)) return default;
                var rebuiltOrigin = VerifyLegacyZipRollbackFile(outer, rebuilt, checkpoint: checkpoint);
                WindowsArchiveNative.RequireSnapshotStreams(outer, rebuilt.Version.Length, rebuiltOrigin, false);
                // When the recorded origins are equal, the original's exact mark is kept;
                // otherwise the rebuild's own mark is published.
                publishedOrigin = string.Equals(original.Origin, rebuilt.Origin, StringComparison.Ordinal)
                    ? origin : rebuiltOrigin;
                // From here on the rebuild may have been changed, so a failure warns that the
                // stage needs review instead of reporting nothing.
                mayKeepStage = true;

                // Carry the original download mark onto the rebuild when its origin
                // is unchanged and the rebuild's mark differs from it.
                if (publishedOrigin.Digest != rebuiltOrigin.Digest)
                {
                    // 0x4010_0080 requests write, synchronize and attribute read on the existing
                    // Zone.Identifier stream, which must already exist on the rebuild.
                    using var zone = NtFile.OpenOrThrow(outer, ":Zone.Identifier",
                        0x4010_0080,
                        NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN, ZipLinkFileOptions,
                        "Keep the exact original ZIP download mark");
                    WriteZipPublicationOrigin(outer, zone, publishedOrigin);
                }

                foreach (var item in streams)
                {
                    checkpoint();
                    using var source = transaction.OpenExisting(prefix + item.Name,
                        0x8010_0000, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_DELETE,
                        "Open the held ZIP stream");
                    RequireZipLinkIdentity(source, oldZip);

                    // FILE_CREATE fails if the stream already exists, so a copied stream never
                    // overwrites one already on the rebuild.
                    CheckLegacyZipRollbackProtection(outer, false);
                    // Disposition 2 is FILE_CREATE.
                    using var destination = NtFile.OpenOrThrow(outer, item.Name,
                        0xC010_0000, NtFile.FILE_SHARE_ALL,
                        2, ZipLinkFileOptions, "Preserve a stream on the held ZIP rebuild");
                    RequireZipLinkIdentity(destination, outer);
                    CopyLegacyZipPublicationBytes(source, destination, item.Length, checkpoint);
                    WindowsArchiveNative.Flush(destination);
                }

                // Copy the original extended attributes onto the rebuild.
                checkpoint();
                CheckLegacyZipRollbackProtection(outer, false);
                WindowsHiddenData.WriteArchiveCopyEas(outer, easSnapshot);

                // Restore the original creation time and attributes on the still-held
                // rebuild before publication.
                NtFile.SetBasic(outer, new NtFile.BasicInfo
                {
                    CreationTime = basic.CreationTime,
                    FileAttributes = basic.FileAttributes,
                });
                WindowsArchiveNative.Flush(outer);
            }

            // The stage is reopened inside the transaction with delete access so that its rename
            // joins the same commit as the original's rename.
            using (var stagePtr = transaction.OpenHeldChild(directory, stage, 0xC011_0000))
            {
                RequireZipLinkIdentity(stagePtr, stagePin);
                // The metadata is checked through the transaction one last time against the
                // snapshots. A mismatch throws before either rename.
                VerifyZipLinkMetadata(stagePtr, stageMetadata, transaction, rebuilt, publishedOrigin,
                    basic, outerSecurity, easSnapshot, streams, checkpoint);

                // Move the original to the backup name and publish the rebuild in
                // its place, both inside the transaction.
                NtFile.Rename(oldZip, directory, backup, false);
                NtFile.Rename(stagePtr, directory, archive, false);
                // Abort the transaction rather than commit a rebuild whose 8.3
                // short name differs from the published name.
                if (!WindowsArchiveNative.HasNoDistinctShortName(stagePtr, archive))
                {
                    throw new IOException("The rebuilt ZIP acquired a different short name during publication.");
                }
                // beforeCommit runs after both renames are staged in the transaction and before
                // commit.
                beforeCommit?.Invoke();
                checkpoint();
            }
            // The original's handle is closed before commit. publishedAtArchive is already set, so
            // a failed commit also produces the warning to check both names.
            oldZip.Dispose();
            publishedAtArchive = true;

            transaction.Commit("Windows could not confirm publication of the hard-linked ZIP update.");
            afterCommit?.Invoke();

            // Verify the published rebuild and the retained original through fresh opens.
            using (var publicZip = NtFile.OpenOrThrow(directory, archive,
                       0x8010_0000, NtFile.FILE_SHARE_READ, NtFile.FILE_OPEN,
                       ZipLinkFileOptions, "Verify the published ZIP rebuild"))
            {
                // After commit the published file is checked again outside any transaction, with a
                // no-op checkpoint so nothing can stop this step.
                VerifyZipLinkMetadata(publicZip, publicZip, null, rebuilt,
                    publishedOrigin, basic, outerSecurity, easSnapshot, streams, () => { });

                using (var retained = OpenLegacyZipRollbackFile(directory, backup, false))
                {
                    VerifyLegacyZipRollbackFile(retained, original);
                    // The retained original must still have the link count read before
                    // publication. A different count means its other links may have changed.
                    if (WindowsArchiveNative.Regular(retained, original.Version.Length, false, true) != links)
                    {
                        throw new IOException("LanteZo could not confirm the original ZIP's link count after publication.");
                    }

                    return new LegacyZipInPlaceResult(true,
                        "LanteZo retained the original ZIP at the backup path because other names still link to it.");
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception
                      or OperationCanceledException or NotSupportedException)
        {
            // For example, a failure while copying streams comes after mayKeepStage was set and
            // before publishedAtArchive, so it gives the "stopped before commit" warning. A
            // failure before that point gives no warning.
            string? warning = publishedAtArchive
                ? "LanteZo could not verify the hard-linked ZIP publication. Check the selected archive and its backup."
                : mayKeepStage
                    ? "The ZIP transaction stopped before commit. The prepared rebuild requires review."
                    : null;
            // A Win32Exception is returned wrapped in an IOException with the same message, while
            // other caught errors are returned as they are.
            return new LegacyZipInPlaceResult(false, warning,
                error is Win32Exception ? new IOException(error.Message, error) : error);
        }
    }
}
