/*
 * Deletes and replaces files only after reopening them relative to a held parent-folder handle and
 * checking that the object under the name is still the one a caller reviewed. That object is
 * matched by volume serial and file id, and for replacement by length plus either a full SHA-256
 * or a last-write time. Deletion goes through the verified handle, or through a file transaction
 * when a clear file is required on a volume that can encrypt. Replacement renames the verified
 * target to a same-folder recovery name, publishes the incoming file under the original name, then
 * deletes the retained target, renaming it back if publication fails. Nested types remove a
 * private edit snapshot inside a transaction and run a one-shot decrypted copy whose handles are
 * checked mid-copy.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Archives;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;

namespace LanteZo.Platform.Windows;

public partial class WindowsFileOperations : PortableFileOperations, IWindowsCopyArtifactRetirement,
    IEditCopyPublisher, IDecryptedCopyReviewProvider, ILegacyZipInPlacePublisher,
    IReviewedCopyDestinationProvider, ILegacyZipBackupRestorer
{
    /// <summary>
    /// AsyncLocal keeps each callback within the async flow that set it and the flows it starts, so
    /// concurrent operations never see another flow's callback.
    /// </summary>
    internal static readonly AsyncLocal<Action?> BeforeReviewedCopyArtifactRetirement = new();
    internal static readonly AsyncLocal<Action<string>?> BeforeIdentifiedMove = new();
    internal static readonly AsyncLocal<Action<string>?> BeforeIdentifiedRecycle = new();

    /// <summary>
    /// Returns null off Windows. The first constructor argument marks a completed deletion, and the
    /// second marks a refusal made before anything was deleted. I/O failures after opening return
    /// both flags false.
    /// </summary>
    private static BoundDeletion? DeleteOwnedFileCore(string path, string expectedIdentity, bool requireClearEfs)
    {
        // Null means no Windows-bound result exists, which differs from a refusal.
        if (!OperatingSystem.IsWindows()) return null;
        // An empty identity can never match the formatted identity string, so it is refused up
        // front.
        if (string.IsNullOrEmpty(expectedIdentity) || !IsReplaceVolume(path))
            return new(false, true, "The owned file has no usable local identity on this volume.");
        string full = Path.GetFullPath(path);
        // The leaf is opened relative to this handle, so renaming or relinking the folder path
        // afterwards cannot redirect which file is reviewed and deleted. LeaseLinks.Refuse makes a
        // linked folder return null.
        using var parent = LocalIconFileLease.TryOpenDirectory(
            Path.GetDirectoryName(full), LeaseLinks.Refuse, true, null);
        if (parent == null) return new(false, true, "The owned file's folder is linked or cannot be held.");
        try
        {
            string leaf = Path.GetFileName(full);
            // When a clear file is required and the folder can carry encryption, review and
            // removal move into a transaction instead of a plain handle delete.
            if (requireClearEfs && WindowsFileTransaction.CanEncrypt(parent.LastHandle))
                return DeleteClearOwnedFileInTransaction(parent.LastHandle, leaf, expectedIdentity);
            // SYNCHRONIZE | DELETE | FILE_READ_ATTRIBUTES, FILE_SHARE_READ, FILE_OPEN
            using var file = NtFile.OpenOrThrow(parent.LastHandle, leaf,
                0x00110080u,
                1u, 1u, ZipLinkFileOptions,
                "Open owned file for deletion");
            try
            {
                // Review and deletion use the same handle, so the object whose identity was
                // checked is exactly the one removed.
                var refusal = ReviewOwnedRemoval(file, expectedIdentity, requireClearEfs);
                if (refusal != null) return refusal;
                NtFile.DeleteOpen(file);
                return new(true, false, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
            { return new(false, false, $"The owned file could not be deleted through its handle: {ex.Message}"); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        { return new(false, false, $"The owned file could not be deleted through its handle: {ex.Message}"); }
    }

    /// <summary>
    /// A cheap non-transacted open with all sharing and no DELETE access refuses early before a
    /// transaction exists. The transacted open with DELETE access is reviewed again because the
    /// name may have changed between the two opens.
    /// </summary>
    private static BoundDeletion DeleteClearOwnedFileInTransaction(SafeFileHandle directory,
        string leaf, string identity)
    {
        // SYNCHRONIZE | FILE_READ_ATTRIBUTES, all sharing, FILE_OPEN
        using var current = NtFile.OpenOrThrow(directory, leaf,
            0x00100080u, 7u,
            1u, ZipLinkFileOptions, "Review the owned file for deletion");
        var early = ReviewOwnedRemoval(current, identity, true);
        if (early != null) return early;
        using var transaction = new WindowsFileTransaction("LanteZo clear owned-file removal");
        using var file = transaction.OpenHeldChild(directory, leaf,
            0x00110080u);
        var refusal = ReviewOwnedRemoval(file, identity, true);
        if (refusal != null) return refusal;
        // Both handles are closed before Commit, so the removal marked on the transacted handle is
        // complete when the commit is requested. If Commit throws, the using declaration still
        // disposes the transaction.
        WindowsFileTransaction.RemoveOnClose(file, false);
        file.Dispose(); current.Dispose();
        transaction.Commit("Windows could not confirm removal of the owned file.");
        return new(true, false, null);
    }

    /// <summary>
    /// Returns null when removal may proceed, otherwise a refusal. Links are always refused, but
    /// reparse attributes and EFS are checked only when a clear file is required.
    /// </summary>
    private static BoundDeletion? ReviewOwnedRemoval(SafeFileHandle file,
        string expectedIdentity, bool requireClearEfs)
    {
        if (NtFile.IsLink(file) || (requireClearEfs &&
            NtFile.IsReparsePoint(NtFile.GetBasic(file).FileAttributes)))
            return new(false, true, "The owned file's name is now a reparse point.");
        FileIdentity nameIdentity = ProtectedHexFile.Identity(file);
        // The identity is formatted as the volume serial in 16 uppercase hex digits, a colon, then
        // the file id. For example, serial 0x1A2B gives "0000000000001A2B:" followed by the id,
        // and the comparison ignores case.
        if (!string.Equals($"{nameIdentity.VolumeSerial:X16}:{nameIdentity.FileId}",
            expectedIdentity, StringComparison.OrdinalIgnoreCase))
            return new(false, true, "Another object now has the owned file's name.");
        return requireClearEfs && IsEfsProtected(file) ?
            new(false, true, "The owned file became EFS-protected.") : null;
    }

    /// <summary>
    /// Requires a full 64-character SHA-256 and a non-negative length, so deletion happens only
    /// after every byte has been compared. beforeDelete runs after all checks and immediately
    /// before the handle delete.
    /// </summary>
    internal BoundDeletion? DeleteReviewedFileCore(string path,
        string expectedIdentity, string expectedSha256, long expectedLength,
        CancellationToken ct, Action beforeDelete)
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (expectedIdentity == null || expectedLength < 0 || expectedSha256.Length != 64
            || !IsReplaceVolume(path)) return new(false, true,
                "The compared file has no usable local identity and complete byte review.");
        string full = Path.GetFullPath(path);
        using var parent = LocalIconFileLease.TryOpenDirectory(Path.GetDirectoryName(full),
            LeaseLinks.Refuse, true, null);
        if (parent == null) return new(false, true, "The compared file's parent is linked or cannot be held.");
        try
        {
            // SYNCHRONIZE | DELETE | FILE_READ_ATTRIBUTES | FILE_READ_DATA, FILE_SHARE_READ, FILE_OPEN
            using var opened = NtFile.OpenOrThrow(parent.LastHandle, Path.GetFileName(full),
                0x00110081u,
                1u, 1u, ZipLinkFileOptions, "Open compared file for deletion");
            if (NtFile.IsLink(opened)) return new(false, true, "The compared file is now a link.");
            var identity = ProtectedHexFile.Identity(opened);
            // The || chain short-circuits, so the full digest is read only after the identity and
            // length already match.
            if (!string.Equals($"{identity.VolumeSerial:X16}:{identity.FileId}", expectedIdentity,
                StringComparison.OrdinalIgnoreCase)
                || RandomAccess.GetLength(opened) != expectedLength
                || !DigestMatches(opened, expectedSha256, expectedLength, ct))
                return new(false, true, "The compared file's identity or complete bytes changed.");
            // Cancellation is honored after the possibly long hash and before anything
            // irreversible happens.
            ct.ThrowIfCancellationRequested();
            beforeDelete?.Invoke();
            NtFile.DeleteOpen(opened);
            return new(true, false, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        { return new(false, false, $"The compared file could not be deleted through its handle: {ex.Message}"); }
    }

    /// <summary>Reviewed replace works where PrepareReviewedReplacement and ReplaceReviewedCore accept the volume.</summary>
    public override bool CanReplaceReviewed(string destination) => IsReplaceVolume(destination);

    /// <summary>Retained-target replacement is available only when both paths are on a replace-capable local volume.</summary>
    public override string? PrepareReviewedReplacement(string source, string destination)
    {
        if (!OperatingSystem.IsWindows() || !IsReplaceVolume(source) ||
            !IsReplaceVolume(destination)) return null;
        try
        {
            // The recovery file sits in the destination's own folder, so retiring the target is a
            // rename inside the held parent. The "N" format gives 32 hex digits without hyphens.
            string parent = Path.GetDirectoryName(Path.GetFullPath(destination))!;
            return Path.Combine(parent, $".lantezo-replaced-{Guid.NewGuid():N}.bak");
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }

    /// <summary>
    /// Replaces by renaming the unchanged target to a recovery name and moving
    /// the incoming file into its name. If publication fails, the target is
    /// renamed back.
    /// </summary>
    public override BoundReplacement ReplaceReviewed(string source, string destination,
        string expectedIdentity, string expectedSha256, long expectedLength,
        CancellationToken ct, string? recoveryPath = null,
        DateTime? expectedModifiedUtc = null)
        => ReplaceReviewedCore(source, destination, expectedIdentity, expectedSha256,
            expectedLength, ct, null, recoveryPath, expectedModifiedUtc);

    /// <summary>
    /// Same checks as ReplaceReviewed. Publication goes through MoveIdentifiedReviewed, bound to
    /// the recorded source and parent identities, and the destination parent handle is also
    /// compared against the recorded identity.
    /// </summary>
    public override BoundReplacement ReplaceReviewedMoveIdentified(string source,
        string destination, string expectedIdentity, string expectedSha256,
        long expectedLength, ReviewedMoveBinding move, CancellationToken ct,
        string? recoveryPath = null, DateTime? expectedModifiedUtc = null)
        => ReplaceReviewedCore(source, destination, expectedIdentity, expectedSha256,
            expectedLength, ct, null, recoveryPath, expectedModifiedUtc, move);

    /// <summary>
    /// Order: validate the inputs and recovery name, hold the parent, open and verify the target,
    /// and confirm the name still resolves to it. Then rename the target to the recovery name,
    /// publish the source, flush the folder, and delete the retained target. afterRetire runs
    /// between retiring the target and publishing the source.
    /// </summary>
    internal BoundReplacement ReplaceReviewedCore(string source, string destination,
        string expectedIdentity, string expectedSha256, long expectedLength,
        CancellationToken ct, Action? afterRetire, string? recoveryPath = null,
        DateTime? expectedModifiedUtc = null, ReviewedMoveBinding? reviewedMove = null)
    {
        if (!OperatingSystem.IsWindows()) return null!;
        // A 64-character digest selects byte comparison. Any other value falls back to comparing
        // the last-write time, which must then be supplied.
        bool bytewiseReview = expectedSha256.Length == 64;
        if (expectedIdentity == null || expectedLength < 0 ||
            (!bytewiseReview && expectedModifiedUtc == null) ||
            !IsReplaceVolume(source) || !IsReplaceVolume(destination))
            return new(false, true, null,
                "This destination cannot be replaced with an object-bound local operation.");
        string full = Path.GetFullPath(destination), parentPath = Path.GetDirectoryName(full)!;
        string leaf = Path.GetFileName(full);
        // The leaf is empty when the destination ends in a directory separator.
        if (leaf.Length == 0) return new(false, true, null, "The destination has no file name.");
        string? recovery = recoveryPath ?? PrepareReviewedReplacement(source, destination);
        if (recovery == null) return new(false, true, null, "No safe retained-target recovery name is available.");
        string recoveryLeaf = Path.GetFileName(recovery);
        // A caller-supplied recovery path must live in the same parent and fit the
        // ".lantezo-replaced-*.bak" pattern PrepareReviewedReplacement produces, so the retained
        // target stays under the held folder.
        if (!PathUtil.SafetyComparer.Equals(Path.GetDirectoryName(Path.GetFullPath(recovery)), parentPath) ||
            !recoveryLeaf.StartsWith(".lantezo-replaced-", StringComparison.Ordinal) ||
            !recoveryLeaf.EndsWith(".bak", StringComparison.Ordinal))
            return new(false, true, null, "The retained-target recovery name is invalid.");
        using var parent = LocalIconFileLease.TryOpenDirectory(
            parentPath, LeaseLinks.Refuse, true, null);
        if (parent == null) return new(false, true, null, "The destination's parent is linked or cannot be held.");
        if (reviewedMove != null)
        {
            // For a bound move, the held parent must be the folder recorded at review. A mismatch
            // refuses before any rename.
            string actualParent = ProtectedHexFile.Identity(parent.LastHandle).ToString();
            if (!string.Equals(actualParent, reviewedMove.DestinationParentIdentity,
                StringComparison.OrdinalIgnoreCase))
                return new(false, true, null,
                    "The reviewed destination folder changed; nothing was moved.");
        }
        SafeFileHandle target;
        try
        {
            // SYNCHRONIZE | DELETE | FILE_READ_ATTRIBUTES | FILE_READ_DATA,
            // FILE_SHARE_READ | FILE_SHARE_DELETE, FILE_OPEN
            target = NtFile.OpenOrThrow(parent.LastHandle, leaf,
                0x00110081u,
                5u, 1u, ZipLinkFileOptions, "Open reviewed destination");
        }
        catch (IOException ex) when (ErrorText.Classify(ex) == "sharing")
        { return new(false, false, null, "The destination is in use by another program.", ex); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return new(false, true, null,
                $"The reviewed destination cannot be opened exclusively for its final check: {ex.Message}");
        }
        try
        {
            ct.ThrowIfCancellationRequested();
            if (NtFile.IsLink(target))
                return new(false, true, null, "A linked destination is not eligible for bound replacement.");
            if (IsEfsProtected(target))
                return new(false, true, null, EfsReplacementUnavailable);
            // The last-write FILETIME converts to UTC and the expected value converts to universal
            // time, so a local-kind expectation still compares correctly.
            var identity = ProtectedHexFile.Identity(target);
            if (!string.Equals($"{identity.VolumeSerial:X16}:{identity.FileId}",
                expectedIdentity, StringComparison.OrdinalIgnoreCase) ||
                RandomAccess.GetLength(target) != expectedLength ||
                (bytewiseReview
                    ? !DigestMatches(target, expectedSha256, expectedLength, ct)
                    : DateTime.FromFileTimeUtc(NtFile.GetBasic(target).LastWriteTime) != expectedModifiedUtc!.Value.ToUniversalTime()))
                return new(false, true, null,
                    "The destination's identity or complete bytes changed after review.");
            // SYNCHRONIZE | FILE_READ_ATTRIBUTES, all sharing, FILE_OPEN, FILE_OPEN_REPARSE_POINT
            using (var pathProbe = NtFile.OpenOrThrow(parent.LastHandle, leaf,
                0x00100080u, 7u,
                1u, 0x00200000u, "Check reviewed destination name"))
            {
                // The name is reopened with only FILE_OPEN_REPARSE_POINT as options to confirm
                // that the name itself, not anything it points to, is the object held in target.
                if (ProtectedHexFile.Identity(pathProbe) != identity)
                    return new(false, true, null,
                        "Another file now has the reviewed destination name.");
                if (IsEfsProtected(pathProbe))
                    return new(false, true, null, EfsReplacementUnavailable);
            }
            // The rename goes through the verified handle, so the reviewed object is what moves to
            // the recovery name, whatever the path resolves to now.
            NtFile.Rename(target, parent.LastHandle, recoveryLeaf, false);
            try
            {
                ct.ThrowIfCancellationRequested();
                afterRetire?.Invoke();
                // EFS is rechecked after the rename. Encryption appearing here is routed to the
                // rollback below.
                if (IsEfsProtected(target))
                    throw new IOException(EfsReplacementUnavailable);
                if (reviewedMove != null)
                {
                    var b = reviewedMove;
                    var move = MoveIdentifiedReviewed(source, destination,
                        b.SourceIdentity, b.SourceParentIdentity, b.DestinationParentIdentity,
                        ct, null);
                    // A null or unmoved result is turned into an IOException so the catch renames
                    // the retained target back.
                    if (move == null || !move.Moved)
                        throw new IOException(move?.Reason ??
                            "The native reviewed move is unavailable.");
                }
                else
                {
                    // Without a bound move, the source is moved into the parent folder under the
                    // original leaf, with a callback that checks cancellation.
                    new SecureFileOps(
                        () => ct.ThrowIfCancellationRequested(), null).MoveItem(
                        ElevationPaths.ToVolumePathWithoutFollowing(source),
                        ElevationPaths.ToVolumePathWithoutFollowing(parentPath), leaf);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or Win32Exception or OperationCanceledException)
            {
                // The source remains fully staged. Renaming the retained target
                // back restores the destination; no partial payload can appear
                // at the final name if publication fails.
                try
                {
                    // Cancellation is rethrown only after the original name is restored. If the
                    // restore itself fails, the recovery path is returned so the caller can find
                    // the retained file.
                    NtFile.Rename(target, parent.LastHandle, leaf, false);
                    if (ex is OperationCanceledException) throw;   // no publication will occur
                    return new(false, false, null,
                        $"The incoming file could not be published; the original destination was restored: {ex.Message}");
                }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException or Win32Exception)
                {
                    return new(false, false, recovery,
                        $"{(ex is OperationCanceledException ? "Publication was canceled, and the original destination could not return to its name" : "The incoming file was not published and the original destination could not return to its name")}: {cleanup.Message}");
                }
            }

            // The folder is flushed after publication and before the retained target is deleted. A
            // flush failure is only logged.
            WriteThrough(parentPath);
            try
            {
                if (IsEfsProtected(target))
                {
                    // Publication already happened, so the first flag is true. The encrypted
                    // original stays at the recovery name, which is returned.
                    return new(true, false, recovery,
                        "The replaced file became EFS-protected and remains at the recovery name.");
                }
                NtFile.DeleteOpen(target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // Publication succeeded, so failure to delete the retained target is still a
                // success that carries the recovery path.
                return new(true, false, recovery,
                    $"The incoming file was published, but the replaced file remains at a recovery name: {ex.Message}");
            }
            return new(true, false, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
        { return new(false, true, null, $"Bound replacement refused: {ex.Message}"); }
        finally
        {
            // The target handle is closed on every path, including the early refusals and the
            // returns inside the rollback.
            target.Dispose();
        }
    }

    // FILE_ATTRIBUTE_ENCRYPTED
    private static bool IsEfsProtected(SafeFileHandle file)
        => (NtFile.GetBasic(file).FileAttributes & 0x4000u) != 0;

    /// <summary>
    /// Wraps a payload stream opened in a transaction. Retire reviews the payload against the
    /// expected observation, marks it for removal on close, closes it, then commits. Dispose
    /// releases the stream and transaction without calling Commit.
    /// </summary>
    private sealed class SealedWindowsEditSnapshot(EditDirectoryLease directory,
        string leaf, FileStream payload, WindowsFileTransaction transaction)
        : ISealedEditSnapshot
    {
        public FileStream Payload { get; } = payload;

        public void Retire(ArchiveFileObservation expected, CancellationToken ct)
        {
            // The review runs before any removal flag is set. Cancellation is checked again after
            // it.
            directory.ReviewRemoval(Payload, leaf, expected, ct, false);
            ct.ThrowIfCancellationRequested();
            try
            {
                // The payload is closed before Commit, so the removal marked on its handle is
                // complete when the commit is requested.
                WindowsFileTransaction.RemoveOnClose(Payload.SafeFileHandle, false);
                Payload.Dispose();
                transaction.Commit("Windows could not confirm removal of the private edit snapshot.");
            }
            catch (Win32Exception ex)
            { throw new IOException($"The private edit snapshot could not be removed: {directory.Path}", ex); }
        }

        /// <summary>
        /// The finally disposes the transaction even when disposing the payload throws.
        /// </summary>
        public void Dispose()
        { try { Payload.Dispose(); } finally { transaction.Dispose(); } }
    }

    /// <summary>
    /// Opens the folder itself, with backup semantics, and flushes it so the rename just made is
    /// written through. An invalid handle or failed flush only logs a warning, so a published
    /// replacement is not reported as failed.
    /// </summary>
    private static void WriteThrough(string folder)
    {
        // SYNCHRONIZE | FILE_WRITE_DATA, all sharing, OPEN_EXISTING,
        // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT
        using (var handle = CreateFileForRename(Verbatim(folder),
            0x00100002u, 7u,
            0, 3u, 0x02200000u, 0))
        {
            if (handle.IsInvalid || FlushFileBuffers(handle.DangerousGetHandle()) == 0)
                AppLog.Warn($"A replacement in a folder could not be written through (Win32 error {Marshal.GetLastPInvokeError()}).");
        }
    }

    /// <summary>
    /// Reads at explicit offsets in chunks of at most 1 MiB. For example, a 2.5 MiB length is read
    /// as 1 MiB, 1 MiB, then 0.5 MiB. A zero or negative read count means the file is shorter than
    /// expected and returns false.
    /// </summary>
    private static bool DigestMatches(SafeFileHandle handle, string expected,
        long length, CancellationToken ct, Action? verify = null)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1024 * 1024]; long offset = 0;
        while (offset < length)
        {
            // verify runs before and after every read, so a caller check can abort between chunks.
            ct.ThrowIfCancellationRequested(); verify?.Invoke();
            int count = RandomAccess.Read(handle,
                buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - offset)), offset);
            verify?.Invoke();
            if (count <= 0) return false;
            digest.AppendData(buffer.AsSpan(0, count)); offset += count;
        }
        // Rechecking the length catches a file that grew past the hashed range. The hex digest is
        // compared ignoring case, and a zero length hashes empty input.
        return RandomAccess.GetLength(handle) == length &&
            string.Equals(Convert.ToHexString(digest.GetHashAndReset()), expected,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Holds the source and folder handles captured at review, and allows a single Copy. Copy
    /// passes the review itself into CopyFileCore so CheckStream can test the handles the copy
    /// actually opened.
    /// </summary>
    private sealed class DecryptedCopyReview(WindowsFileOperations owner,
        string source, string destination, SafeFileHandle input,
        SafeFileHandle parent, FileIdentity inputIdentity, bool allowRemoteFileIndex)
        : IDecryptedCopyReview
    {
        private bool _used;

        public void Copy(FileCopyOptions options, CopyProgressCallback? progress,
            CancellationToken ct)
        {
            // Refuses a reused review, a closed held handle, or options that do not allow a
            // decrypted destination.
            if (_used || input.IsClosed || parent.IsClosed || !options.AllowDecryptedDestination)
                throw new InvalidOperationException(
                    "Review the bound decrypted copy again before making another attempt.");
            // The review is marked used before copying, so even a failed copy consumes it and a
            // new review is required.
            _used = true;
            owner.CopyFileCore(source, destination, options, progress, ct, this);
        }

        internal void CheckStream(nint sourceHandle, nint destinationHandle)
        {
            // ownsHandle is false, so disposing these wrappers leaves the copy's own handles open.
            using var sourceFile = new SafeFileHandle(sourceHandle, false);
            using var destinationFile = new SafeFileHandle(destinationHandle, false);
            try
            {
                RequireEfsCopySource(sourceFile);
                if (ProtectedHexFile.Identity(sourceFile) != inputIdentity)
                    throw new IOException("Windows opened a different source from the reviewed EFS file.");
                // The held parent must still be a plain directory, not a reparse point, before the
                // destination leaf is reopened through it.
                uint parentAttributes = NtFile.GetBasic(parent).FileAttributes;
                if (!NtFile.IsDirectory(parentAttributes) ||
                    NtFile.IsReparsePoint(parentAttributes))
                    throw new IOException("The reviewed output folder changed before the copy.");
                // SYNCHRONIZE | FILE_READ_ATTRIBUTES, all sharing, FILE_OPEN
                int error = NtFile.TryOpen(
                    parent, Path.GetFileName(destination),
                    0x00100080u,
                    7u, 1u, ZipLinkFileOptions,
                    out SafeFileHandle opened, 0u, default, false);
                // The using declaration is attached before the error check, so any handle TryOpen
                // produced is disposed on the failure path as well.
                using var output = opened;
                if (error < 0) throw new IOException(
                    "The output could not be opened under the reviewed folder.",
                    NtFile.Error(error, "Open the reviewed output"));
                // The destination is accepted only when the leaf opened under the reviewed folder
                // is not a reparse point and SameDestination matches it to the handle the copy is
                // writing.
                if (NtFile.IsReparsePoint(NtFile.GetBasic(output).FileAttributes) ||
                    !SameDestination(output, destinationFile))
                    throw new IOException("Windows opened a different destination from the reviewed copy.");
            }
            catch (Win32Exception ex) { throw new IOException(
                $"Windows could not verify the reviewed copy handles: {ex.Message}", ex); }
        }

        /// <summary>
        /// The finally disposes the parent handle even if disposing the input handle throws.
        /// </summary>
        public void Dispose()
        { try { input.Dispose(); } finally { parent.Dispose(); } }
    }

    /// <summary>
    /// The volume key ignores case, so differently cased paths share one entry. Each entry holds
    /// when it was checked, whether a recycle bin exists, and free and total bytes.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long checkedAt, bool hasBin, long freeBytes, long totalBytes)> _recycleVolumes =
        new(StringComparer.OrdinalIgnoreCase);

    public WindowsFileOperations()
    {
    }

    private sealed partial record ZipLinkStream(string Name, long Length, string Sha256);
}
