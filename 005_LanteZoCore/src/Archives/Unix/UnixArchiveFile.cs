using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Unix;

/// <summary>
/// One stream bound to an already-opened parent directory and file. Every
/// operation revalidates both identities instead of resolving retained names or
/// management paths. <see cref="Length"/>, <see cref="SetLength"/> and reads use
/// the held descriptor.
/// </summary>
internal sealed partial class UnixArchiveFile : HeldArchiveStream, IArchiveCreatePublicationStage,
    IArchiveRetainedStage, IArchiveRetainedArtifact, IArchiveRetainedFile, IUnixArchiveExchangeStage,
    LanteZo.Core.Edit.IEditSaveCopyPublicationStage, LanteZo.Core.Edit.IEditSaveCopyStage,
    LanteZo.Core.Edit.IEditSaveCopyReceiptStage, LanteZo.Core.Edit.IEditSaveCopyInspection,
    IArchiveOwnedCleanupFile, IArchivePrivateCreationStage
{
    /// <summary>
    /// Set by MarkCleanupOwned; DestroyScratch requires it, it is one of the two ways to qualify
    /// for DestroyOwned, and RemoveCapturedSource refuses an object that carries it.
    /// </summary>
    private bool cleanupOwned;
    /// <summary>
    /// Set as soon as this object's name has been unlinked; from then on Live rejects every
    /// operation and CanRead reports false.
    /// </summary>
    private bool removed;
    private readonly UnixArchiveDirectory parent;
    /// <summary>
    /// True for a private object this transaction created, false for a captured original; renaming
    /// needs it, while RemoveCapturedSource and the original's side of an update or exchange
    /// require it to be false.
    /// </summary>
    private readonly bool artifact;
    /// <summary>
    /// Keeps the writable flag given at construction, so the object stays recognisable as freshly
    /// created after Seal or StopWrites has cleared the live writable flag.
    /// </summary>
    private readonly bool createdWritable;
    /// <summary>
    /// Artifact kind given at construction, null when none was given; rebuild, creation, exchange
    /// and save-copy paths require Stage, while evidence and sidecar cleanup paths require another
    /// kind.
    /// </summary>
    private readonly UnixArchiveArtifactKind? createdKind;
    /// <summary>
    /// Set by BeginRebuild; it blocks a second rebuild claim and a later ReviewCreation, and is
    /// required by SealForVerification, creation origin, creation review, saved-copy steps and
    /// exchange.
    /// </summary>
    private bool rebuildClaimed;
    /// <summary>
    /// Set by BeginEvidence; SealEvidence and FlushReceipt require it, and every Stage publication
    /// path refuses an object that has it.
    /// </summary>
    private bool evidenceClaimed;
    /// <summary>
    /// Set by SealForVerification only after the fresh observation agreed with the sealed version;
    /// ApplyUpdateMetadata and ExchangeRetained require it.
    /// </summary>
    private bool verificationSealed;
    private bool disposed;
    /// <summary>
    /// Set whenever this object's name moves by rename or exchange; pre-publication steps refuse
    /// once it is set, while the after-publication reviews require it.
    /// </summary>
    private bool namespaceChanged;
    /// <summary>
    /// When set, Live throws NeedsReview and both CanRead and CanWrite report false.
    /// </summary>
    private bool crossParentTerminal;
    /// <summary>
    /// The review issued by ReviewSaveCopy; ClaimSaveCopy and ReviewSavedCopy accept only this
    /// exact instance.
    /// </summary>
    private SaveCopyReview? saveCopyReview;
    /// <summary>
    /// Set before the saved-copy rename is attempted, so one review can drive at most one claim
    /// even when the rename fails.
    /// </summary>
    private bool saveCopyClaimAttempted;
    /// <summary>
    /// The destination directory's binding adopted after ClaimIntoDestination moved the stage;
    /// observations, metadata reviews and read views are forwarded to it, and Dispose disposes it.
    /// </summary>
    private UnixArchiveFile? createdPublic;
    /// <summary>
    /// True once ClaimIntoDestination has returned the private folder's child slot, so Dispose does
    /// not return it a second time; RemovePrivateStageFolder requires it.
    /// </summary>
    private bool privateSlotReleased;
    /// <summary>
    /// Makes ApplyUpdateMetadata single-use for this stage; a second call is refused even if the
    /// first one failed during verification.
    /// </summary>
    private bool updateMetadataApplied;

    /// <summary>
    /// Frees ACL handles from acl_get_fd_np and acl_copy_int; both users call it in a finally block
    /// so every exit path releases the handle.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "acl_free")]
    private static partial int MacAclFree(nint acl);

    /// <summary>
    /// Each of the three explicit IUnixArchiveExchangeStage members forwards its arguments
    /// unchanged to the internal method of the same name, so callers holding only the interface
    /// pass through the same checks.
    /// </summary>
    ArchiveFileObservation IUnixArchiveExchangeStage.ApplyUpdateMetadata(
        ArchiveFileObservation verifiedStage, UnixArchiveFile original,
        ArchiveFileObservation reviewedOriginal, ArchiveOriginSnapshot requiredOrigin,
        CancellationToken ct)
        => ApplyUpdateMetadata(verifiedStage, original, reviewedOriginal, requiredOrigin, ct);

    UnixArchiveCrossDirectoryReceipt IUnixArchiveExchangeStage.ExchangeRetainedAcrossParents(
        UnixArchiveFile original, ArchiveFileObservation expectedStage,
        ArchiveFileObservation expectedOriginal, CancellationToken ct)
        => ExchangeRetainedAcrossParents(original, expectedStage, expectedOriginal, ct);

    void IUnixArchiveExchangeStage.DestroyOwned(ArchiveObjectVersion expected,
        string? expectedMetadataDigest, CancellationToken ct)
        => DestroyOwned(expected, expectedMetadataDigest, ct);

    /// <summary>
    /// Read under the parent's Gate so callers see the flag written by RemoveEmptiedName or
    /// RemoveCapturedSource, which set it while holding that lock.
    /// </summary>
    internal bool IsRemoved
    {
        get { lock (parent.Gate) return removed; }
    }

    /// <summary>
    /// Makes a live object eligible for DestroyOwned and DestroyScratch and excludes it from
    /// RemoveCapturedSource; Live runs first, so a disposed or removed object cannot be marked.
    /// </summary>
    internal void MarkCleanupOwned()
    {
        lock (parent.Gate)
        {
            Live();
            cleanupOwned = true;
        }
    }

    /// <summary>
    /// Removes a recorded same-transaction object from a private LanteZo folder,
    /// holding the real directory and file descriptors across revalidation.
    /// </summary>
    internal void DestroyOwned(ArchiveObjectVersion expected, string? expectedMetadataDigest,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        lock (parent.Gate)
        {
            Live();
            ct.ThrowIfCancellationRequested();
            // Eligible objects are either marked cleanup-owned or were created writable as
            // artifacts, and in both cases must now be sealed. Example: a sealed sidecar created
            // by this transaction passes without MarkCleanupOwned, a captured original passes only
            // after it, and any object still writable is refused.
            if ((!cleanupOwned && !(artifact && createdWritable)) || writable)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Only this transaction's recorded private objects can be cleaned.");
            // The namespace and the name-to-identity binding are checked before any content is
            // touched, so a name that now leads to another inode fails here instead of that other
            // object being truncated.
            parent.VerifyNamespace();
            parent.CheckCreationNamespace();
            parent.RequireName(KnownName, Identity);
            var metadata = CaptureOuterMetadata(ct);
            // A second link would leave the content reachable after this name is unlinked, and a
            // different owner means the object is not the effective user's own; either case keeps
            // the object for review.
            if (Identity.ToString() != expected.Identity || metadata.Native.LinkCount != 1 ||
                metadata.Native.Owner != UnixArchiveNative.GetEuid())
                throw Review("The recorded transaction object has another identity, owner or link; retain it.");
            int fd = UnixArchiveNative.Fd(held);
            // The content branch runs when the object still has bytes or the record itself
            // expected an empty object. Example: an empty object with a recorded length of 500
            // skips it and is treated as already emptied, while a recorded length of 0 enters it
            // and confirms the object is still empty.
            if (metadata.Native.Length != 0 || expected.Length == 0)
            {
                if (metadata.Native.Length != expected.Length)
                    throw Review("The recorded transaction object changed size; retain it.");
                // With a recorded metadata digest only that digest is compared and no rehash is
                // needed; without one, CaptureVersion rehashes the content and the identity,
                // length and SHA-256 must equal the record.
                if (expectedMetadataDigest is not null
                    ? metadata.Digest != expectedMetadataDigest
                    : CaptureVersion(ct) != expected)
                    throw Review("The recorded transaction object changed after it was reconciled; retain it.");
                ct.ThrowIfCancellationRequested();
                // Truncation comes before unlink so the content is gone even if the name cannot be
                // removed, and the file sync makes the empty state durable before the namespace
                // changes.
                if (Ftruncate(fd, 0) != 0)
                    throw Review("The transaction object's content could not be removed " +
                        $"(errno {Marshal.GetLastPInvokeError()}); retain it.");
                UnixArchiveNative.SyncFile(held);
            }
            RemoveEmptiedName();
        }
    }

    /// <summary>
    /// Discards an object without any recorded version to compare, so whatever content it has is
    /// dropped; that is why it is limited to sealed objects marked by MarkCleanupOwned inside the
    /// private stage folder.
    /// </summary>
    internal void DestroyScratch(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live();
            ct.ThrowIfCancellationRequested();
            if (!cleanupOwned || writable || !parent.IsPrivateStageDirectory)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Only a recorded object in LanteZo's private stage folder can be discarded as scratch.");
            parent.VerifyNamespace();
            parent.CheckCreationNamespace();
            parent.RequireName(KnownName, Identity);
            var metadata = CaptureOuterMetadata(ct);
            // No identity record is given here; the name binding checked just above is what ties
            // the name to the held identity.
            if (metadata.Native.LinkCount != 1 ||
                metadata.Native.Owner != UnixArchiveNative.GetEuid())
                throw Review("The recorded transaction object has another owner or link; retain it.");
            // Truncation and its sync run only for a non-empty object, so a call on an
            // already-emptied object goes straight to name removal.
            if (metadata.Native.Length != 0 &&
                Ftruncate(UnixArchiveNative.Fd(held), 0) != 0)
                throw Review("The transaction object's content could not be removed " +
                    $"(errno {Marshal.GetLastPInvokeError()}); retain it.");
            if (metadata.Native.Length != 0)
                UnixArchiveNative.SyncFile(held);
            RemoveEmptiedName();
        }
    }

    /// <summary>
    /// Called with parent.Gate held after the content was truncated. The size is read again through
    /// the descriptor so a write landing between truncation and unlink is caught, and the name
    /// binding is checked once more immediately before unlinkat.
    /// </summary>
    void RemoveEmptiedName()
    {
        if (Validate().Size != 0)
            throw Review("The transaction object was rewritten during cleanup; retain it.");
        parent.RequireName(KnownName, Identity);
        // unlinkat with flags 0 removes a non-directory entry by name relative to the held
        // directory descriptor, never by a full path.
        if (UnlinkAt(UnixArchiveNative.Fd(parent.Handle), KnownName, 0) != 0)
            throw Review("The emptied transaction object's name could not be removed " +
                $"(errno {Marshal.GetLastPInvokeError()}); retain it.");
        // Set as soon as the unlink succeeds, so even when the checks below throw, Live refuses
        // any later use of this binding.
        removed = true;
        // The link count read through the still-open descriptor tells which object lost its name:
        // 0 means this one, while a nonzero count means another object had taken the name and was
        // unlinked instead. The directory is synced before that case throws, so the removal is
        // durable either way.
        var remaining = ArchiveUnixOuterMetadata
            .Capture(held, default).Native.LinkCount;
        UnixArchiveNative.SyncDirectory(parent.Handle);
        if (remaining != 0)
            throw Review(
                "Another object replaced LanteZo's private transaction name during cleanup " +
                "and was removed; the emptied object remains linked elsewhere.");
        // Only a fully successful removal closes the descriptor and returns the directory slot;
        // marking disposed first keeps Dispose from returning the slot again.
        disposed = true;
        held.Dispose();
        parent.ReleaseChild();
    }

    /// <summary>
    /// Errors built here carry NeedsReview, which the messages pair with keeping the object instead
    /// of deleting it.
    /// </summary>
    static ArchiveWriteException Review(string message)
        => new(ArchiveWriteReason.NeedsReview, message);

    [LibraryImport("libc", EntryPoint = "ftruncate", SetLastError = true)]
    private static partial int Ftruncate(int fd, long length);

    [LibraryImport("libc", EntryPoint = "unlinkat", SetLastError = true)]
    private static partial int UnlinkAt(int dirfd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    /// <summary>
    /// renameat2 on Linux and renameatx_np on macOS both rename relative to directory descriptors;
    /// the flag word chosen at each call site decides whether an existing target is refused or the
    /// two names are swapped.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "renameat2", SetLastError = true)]
    private static partial int RenameLinux(int oldDirfd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string oldPath, int newDirfd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newPath, uint flags);

    [LibraryImport("libc", EntryPoint = "renameatx_np", SetLastError = true)]
    private static partial int RenameMac(int oldDirfd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string oldPath, int newDirfd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string newPath, uint flags);

    /// <summary>
    /// Both fsetxattr bindings target the same libc symbol with each platform's signature; the
    /// macOS form takes an extra position argument before its options.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fsetxattr", SetLastError = true)]
    private static partial int LinuxCreateOrigin(int fd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value,
        nint size, int flags);

    [LibraryImport("libc", EntryPoint = "fsetxattr", SetLastError = true)]
    private static partial int MacCreateOrigin(int fd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value,
        nint size, uint position, int options);

    [LibraryImport("libc", EntryPoint = "fchown", SetLastError = true)]
    private static partial int Fchown(int fd, uint owner, uint group);

    [LibraryImport("libc", EntryPoint = "fchmod", SetLastError = true)]
    private static partial int Fchmod(int fd, uint mode);

    [LibraryImport("libc", EntryPoint = "fchflags", SetLastError = true)]
    private static partial int Fchflags(int fd, uint flags);

    /// <summary>
    /// Linux sets inode flags through ioctl with a pointer to the flag word; the request number is
    /// supplied at the call site.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    private static unsafe partial int LinuxSetFlags(int fd, UIntPtr request, ulong* value);

    [LibraryImport("libc", EntryPoint = "fsetxattr", SetLastError = true)]
    private static partial int LinuxSetXattr(int fd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        byte[] value,
        nint size, int flags);

    [LibraryImport("libc", EntryPoint = "fremovexattr", SetLastError = true)]
    private static partial int LinuxRemoveXattr(int fd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Converts the external byte form of an ACL captured in metadata back into an in-memory ACL
    /// that acl_set_fd_np can apply; the handle must then be freed with acl_free.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "acl_copy_int", SetLastError = true)]
    private static partial nint MacAclFromExternal(byte[] external);

    [LibraryImport("libc", EntryPoint = "acl_set_fd_np", SetLastError = true)]
    private static partial int MacSetAcl(int fd, nint acl, int type);

    /// <summary>
    /// Reads the extended ACL through a descriptor; MacAclHasDeny frees the handle it returns.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "acl_get_fd_np", SetLastError = true)]
    private static partial nint MacGetAcl(int fd, int type);

    [LibraryImport("libc", EntryPoint = "acl_get_entry", SetLastError = true)]
    private static unsafe partial int MacAclEntry(nint acl, int entryId, nint* entry);

    [LibraryImport("libc", EntryPoint = "acl_get_tag_type", SetLastError = true)]
    private static unsafe partial int MacAclTag(nint entry, int* tag);

    /// <summary>
    /// Whether the macOS extended ACL holds an entry other than an allow entry,
    /// or cannot be walked completely.
    /// </summary>
    internal static unsafe bool MacAclHasDeny(int fd)
    {
        // A null result with ENOENT means the file has no extended ACL; any other failure throws
        // instead of answering false.
        nint acl = MacGetAcl(fd, 256); // ACL_TYPE_EXTENDED
        if (acl == 0)
        {
            if (Marshal.GetLastPInvokeError() == 2) // ENOENT
                return false; // no ACL at all
            throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                "The archive's macOS ACL could not be read; retain it for review.");
        }
        try
        {
            nint entry = 0;
            int id = 0; // ACL_FIRST_ENTRY
            int seen = 0;
            // acl_get_entry is called first with entry id 0 and then with -1 to continue, and the
            // loop ends when it returns nonzero. Example: an ACL with two allow entries reads
            // both, ends and returns false, while a deny entry at any position returns true at
            // once.
            while (MacAclEntry(acl, id, &entry) == 0)
            {
                // More than 4096 entries is answered as if a deny entry were present, which keeps
                // the walk bounded.
                if (++seen > 4096) return true; // cap reached
                int tag = 0;
                if (MacAclTag(entry, &tag) != 0 || tag != 1 /* ACL_EXTENDED_ALLOW */)
                    return true; // unreadable tag, or not an allow entry
                id = -1; // acl_get_entry continues with ACL_NEXT_ENTRY
            }
            return false;
        }
        finally
        {
            // The handle is freed on every exit, including the early true returns inside the loop.
            MacAclFree(acl);
        }
    }

    [LibraryImport("libc", EntryPoint = "fsetattrlist", SetLastError = true)]
    private static unsafe partial int MacSetAttributes(int fd, void* list, void* buffer,
        UIntPtr size, uint options);

    /// <summary>
    /// Shared by RequireUpdateAdmissible and ApplyUpdateMetadata, so a group the user cannot keep
    /// reads the same whichever check catches it.
    /// </summary>
    internal const string GroupNotKept =
        "This archive's group cannot be kept by the current user, so it is read-only here.";

    /// <summary>
    /// Raised with UnsupportedFeature when MacAclHasDeny reports true, both before an update is
    /// admitted and again while the original's metadata is copied.
    /// </summary>
    internal const string MacDenyAcl =
        "This archive has a macOS access-control entry that denies some access. "
        + "LanteZo cannot replace it safely, so it is read-only here.";

    /// <summary>
    /// Refused while writable, since writes could still change size and times after capture.
    /// Validate runs first so identity, regular-file type and the size bound are checked before the
    /// metadata is read from the descriptor.
    /// </summary>
    internal ArchiveUnixOuterMetadata CaptureOuterMetadata(
        CancellationToken ct = default)
    {
        lock (parent.Gate)
        {
            Live();
            if (writable)
                throw new InvalidOperationException(
                    "Seal the private artifact before reviewing metadata.");
            Validate();
            return ArchiveUnixOuterMetadata.Capture(held, ct);
        }
    }

    internal ArchiveObjectVersion CaptureVersion(
        CancellationToken ct = default)
    {
        lock (parent.Gate)
        {
            Live();
            if (writable)
                throw new InvalidOperationException(
                    "Seal the private artifact before reviewing its version.");
            // The metadata captured before hashing fixes how many bytes are read and is compared
            // again afterwards, so a change during the read fails instead of yielding a version
            // for bytes that no longer agree with the metadata.
            var before = CaptureOuterMetadata(ct);
            // Read through exactly the metadata-derived length, never past it.
            long length = before.Native.Length;
            long hashed = 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Reads use RandomAccess at explicit offsets, not the stream position, in chunks of at
            // most 1 MiB. Example: a 2.5 MiB file is read at offsets 0, 1048576 and 2097152, the
            // last read asking for 524288 bytes; a short read just advances by what it returned.
            var buffer = new byte[1024 * 1024];
            while (hashed < length)
            {
                ct.ThrowIfCancellationRequested();
                int n = RandomAccess.Read(held, buffer.AsSpan(0,
                    (int)Math.Min(buffer.Length, length - hashed)), hashed);
                if (n == 0) throw Changed(); // truncated under the held descriptor
                hash.AppendData(buffer.AsSpan(0, n));
                hashed += n;
            }
            ct.ThrowIfCancellationRequested();
            Validate();
            // Growth past the captured length is not hashed, but it changes the metadata digest,
            // so this comparison catches it along with any time or attribute change during the
            // read.
            if (CaptureOuterMetadata(ct).Digest != before.Digest) throw Changed();
            var id = Identity;
            // The version pairs the identity string, the hashed length and the SHA-256 as
            // uppercase hex from Convert.ToHexString.
            return new ArchiveObjectVersion(id.ToString(), length,
                Convert.ToHexString(hash.GetHashAndReset()));
        }
    }


    /// <summary>
    /// Renames a sealed artifact within its own directory only if no entry of the new name exists.
    /// The caller's version and metadata must describe the held object before the rename, and the
    /// object under the new name is checked against them again afterwards.
    /// </summary>
    internal void RenameNoReplace(string leaf, ArchiveObjectVersion version,
        ArchiveUnixOuterMetadata metadata, CancellationToken ct = default)
    {
        UnixArchiveNative.Leaf(leaf);
        ArgumentNullException.ThrowIfNull(version);
        ArgumentNullException.ThrowIfNull(metadata);
        lock (parent.Gate)
        {
            Live();
            if (!artifact || writable)
                throw new InvalidOperationException(
                    "Only a sealed private artifact has namespace authority.");
            if (leaf == KnownName)
                throw new ArgumentException("A distinct publication name is required.");
            parent.VerifyNamespace();
            parent.RequireName(KnownName, Identity);
            parent.CheckPrivate(held);
            Validate();
            // The metadata digest is compared on both sides of the rehash, so the version and
            // metadata describe one unchanging state rather than two moments.
            if (version.Identity != Identity.ToString() ||
                metadata.Identity != Identity ||
                CaptureOuterMetadata(ct).Digest != metadata.Digest ||
                CaptureVersion(ct) != version ||
                CaptureOuterMetadata(ct).Digest != metadata.Digest)
                throw Changed();
            // The content is flushed first so it is durable before the new name exists.
            UnixArchiveNative.SyncFile(held);
            ct.ThrowIfCancellationRequested();
            // Both platforms rename by name inside the held directory and fail
            // if the destination exists.
            int result = UnixArchiveNative.Mac
                ? RenameMac(UnixArchiveNative.Fd(parent.Handle), KnownName,
                    UnixArchiveNative.Fd(parent.Handle), leaf, 0x4u /*RENAME_EXCL*/)
                : RenameLinux(UnixArchiveNative.Fd(parent.Handle), KnownName,
                    UnixArchiveNative.Fd(parent.Handle), leaf, 0x1u /*RENAME_NOREPLACE*/);
            // EEXIST becomes the NameTaken error because the non-replacing flag refused an
            // existing entry; any other errno is reported as an IOException carrying the number.
            if (result != 0)
            {
                int e = Marshal.GetLastPInvokeError();
                if (e == 17) // EEXIST
                    throw ArchiveWriteMessages.NameTaken(leaf);
                throw new IOException(
                    $"The exclusive archive name could not be claimed (errno {e}).");
            }
            // The rename has happened from here on: KnownName follows the new leaf and
            // namespaceChanged blocks every pre-publication step, so later failures report the new
            // DisplayPath.
            KnownName = leaf;
            namespaceChanged = true;
            // I/O and access failures after the rename are turned into NeedsReview with the
            // display path, because both names must be reconciled rather than the rename undone.
            try
            {
                parent.VerifyNamespace();
                parent.RequireName(leaf, Identity);
                parent.CheckPrivate(held);
                var published = CaptureOuterMetadata();
                var expected = metadata.Native;
                var actual = published.Native;
                // The change time is excluded since the rename itself may update it; every other
                // native field, the ACL, the extended attributes, the origin and the content
                // version must match what was reviewed.
                actual = actual with { Changed = expected.Changed };
                if (actual != expected ||
                    published.Origin.Digest != metadata.Origin.Digest ||
                    published.AclPresent != metadata.AclPresent ||
                    !published.AclBytes.SequenceEqual(metadata.AclBytes) ||
                    published.ExtendedAttributes?.Digest != metadata.ExtendedAttributes?.Digest ||
                    CaptureVersion() != version)
                    throw Changed();
                UnixArchiveNative.SyncDirectory(parent.Handle);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The archive rename occurred but requires reconciliation; " +
                    $"retain the held object and both names: {DisplayPath}");
            }
        }
    }

    /// <summary>
    /// Checks liveness under the gate and then refuses every call with PublicationUnavailable, so
    /// the reviewed artifact is kept rather than unlinked.
    /// </summary>
    internal void DeleteReviewed(ArchiveObjectVersion version,
        ArchiveUnixOuterMetadata metadata)
    {
        ArgumentNullException.ThrowIfNull(version); ArgumentNullException.ThrowIfNull(metadata);
        lock (parent.Gate)
        {
            Live();
            throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                "No qualified exact-object Unix unlink primitive is available; retain this artifact for review.");
        }
    }
    /// <summary>
    /// Installs the required origin on the rebuilt stage after sealing and before any rename, in
    /// the origin format of the current platform. Afterwards every compared field except the
    /// metadata digest must equal the sealed observation, because the new attribute changes that
    /// digest.
    /// </summary>
    ArchiveFileObservation IArchiveCreatePublicationStage.ApplyCreationOrigin(
        ArchiveFileObservation sealedStage, ArchiveOriginSnapshot required,
        CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live();
            ct.ThrowIfCancellationRequested();
            ArchiveCreationOrigin.RequireSupported(required);
            if (required.Format != (UnixArchiveNative.Mac
                    ? ArchiveOriginFormat.UnixXdgOriginMacExtendedAttribute
                    : ArchiveOriginFormat.UnixXdgOriginExtendedAttribute))
                throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                    "The required Unix origin format differs from this platform.");
            // The same state test guards ReviewCreate: a Stage claimed for rebuild, sealed, never
            // used for evidence and never renamed.
            if (!artifact || !createdWritable ||
                createdKind != UnixArchiveArtifactKind.Stage || !rebuildClaimed ||
                evidenceClaimed || writable || namespaceChanged)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Creation origin requires the sealed rebuilt stage.");
            ((IArchiveRetainedFile)this).Review(sealedStage, ct);
            CopyOriginNoReplace(required, ct);
            var observed = ObserveRetained(ct);
            if (observed.Version != sealedStage.Version ||
                observed.ParentIdentity != sealedStage.ParentIdentity ||
                observed.LeafName != sealedStage.LeafName ||
                observed.MemberModified != sealedStage.MemberModified ||
                observed.MemberMode != sealedStage.MemberMode ||
                observed.Origin.Digest != required.Digest)
                throw Changed();
            return observed;
        }
    }

    /// <summary>
    /// Revalidates the sealed, origin-bearing stage and returns a CreationReview pinning its
    /// observation, captured metadata, target leaf and a byte witness of that metadata;
    /// ClaimNewName and ReviewPublished later compare against it.
    /// </summary>
    ArchiveCreatePublicationReview IArchiveCreatePublicationStage.ReviewCreate(
        ArchiveFileObservation verified, string targetLeaf, CancellationToken ct)
    {
        var destination = parent.PrivateStageParent;
        // Locks the destination folder and then the stage's own folder. Without a private stage
        // parent both expressions name the same gate, which C#'s reentrant lock simply enters
        // twice.
        lock (destination?.Gate ?? parent.Gate)
        lock (parent.Gate)
        {
            Live();
            UnixArchiveNative.Leaf(targetLeaf);
            ct.ThrowIfCancellationRequested();
            if (!artifact || !createdWritable ||
                createdKind != UnixArchiveArtifactKind.Stage || !rebuildClaimed ||
                evidenceClaimed || writable || namespaceChanged)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Only this transaction's sealed rebuilt private stage can create a new archive.");
            parent.VerifyNamespace(); parent.CheckCreationNamespace(); parent.RequireName(KnownName, Identity);
            parent.CheckPrivate(held);
            // When a destination exists, the stage's folder must be its private stage folder, and
            // the destination's creation namespace is checked now so a later claim starts from a
            // reviewed destination.
            if (destination != null)
            {
                parent.RequirePrivateStageOf(destination);
                destination.CheckCreationNamespace();
            }
            var observed = ObserveRetained(ct);
            var metadata = CaptureOuterMetadata(ct);
            ArchiveCreationOrigin.RequireSupported(verified.Origin);
            if (!observed.Matches(verified) ||
                metadata.Digest != verified.MetadataDigest ||
                metadata.Origin.Digest != verified.Origin.Digest) throw Changed();
            metadata.RequireSupportedExtendedAttributes();
            // The witness writes the metadata in a fixed order behind a leading 1, with each
            // variable-length field's length before its bytes. Example: a 28-byte ACL is written
            // as the presence flag, 28 and then the 28 bytes, and a missing creation time is a
            // single false with no timestamp after it.
            var witness = ArchiveCreationMetadata.EncodeWitness(w =>
            {
                var facts = metadata.Native;
                w.Write(1); w.Write((int)facts.Format); w.Write(facts.Device);
                w.Write(facts.Inode); w.Write(facts.Length); w.Write(facts.Owner);
                w.Write(facts.Group); w.Write(facts.Mode); w.Write(facts.LinkCount);
                Time(facts.Modified); Time(facts.Changed); w.Write(facts.Created.HasValue);
                if (facts.Created is { } created) Time(created);
                w.Write(facts.Flags); w.Write(facts.Attributes); w.Write(facts.AttributeMask);
                w.Write(metadata.AclPresent); w.Write(metadata.AclBytes.Length);
                w.Write(metadata.AclBytes); w.Write((int)metadata.Origin.Format);
                w.Write((int)metadata.Origin.State);
                w.Write(metadata.ExtendedAttributes.Attributes.Count);
                foreach (var attribute in metadata.ExtendedAttributes.Attributes)
                {
                    var key = ArchiveWritePolicy.Utf8.GetBytes(attribute.Name);
                    w.Write(key.Length); w.Write(key); w.Write(attribute.Value.Length);
                    w.Write(attribute.Value);
                }

                // Each timestamp is written as seconds followed by nanoseconds.
                void Time(ArchiveUnixOuterMetadata.Timestamp t)
                {
                    w.Write(t.Seconds); w.Write(t.Nanoseconds);
                }
            });
            // DestinationParentIdentity is null when the stage's folder has no private stage
            // parent; ClaimIntoDestination refuses a review whose value differs from the
            // destination it is about to use.
            return new CreationReview(this, observed, targetLeaf, metadata, witness)
                { DestinationParentIdentity = destination?.Identity.ToString() };
        }
    }

    /// <summary>
    /// A stage inside a private stage folder is moved into that folder's parent; otherwise it is
    /// renamed within its own directory.
    /// </summary>
    void IArchiveCreatePublicationStage.ClaimNewName(string leaf,
        ArchiveCreatePublicationReview review, CancellationToken ct)
    {
        var destination = parent.PrivateStageParent;
        if (destination is not null) { ClaimIntoDestination(destination, leaf, review, ct); return; }
        lock (parent.Gate)
        {
            review.RequireIssuer(this);
            // The review must have been issued by this object as a CreationReview for this exact
            // leaf, and a stage already renamed cannot be claimed again.
            if (review is not CreationReview valid || namespaceChanged || leaf != review.TargetLeaf)
                throw Changed();
            parent.CheckCreationNamespace();
            // RenameNoReplace rechecks the reviewed version and metadata right before the
            // non-replacing rename, so changes made since ReviewCreate still fail.
            RenameNoReplace(leaf, review.Stage.Version, valid.Metadata, ct);
        }
    }

    /// <summary>
    /// Confirms the claimed name: the stage must sit under the reviewed leaf with all native
    /// metadata except the change time equal to what ReviewCreate captured, and with the same
    /// content version.
    /// </summary>
    ArchiveFileObservation IArchiveCreatePublicationStage.ReviewPublished(string leaf,
        ArchiveCreatePublicationReview review, CancellationToken ct)
    {
        // After a cross-directory move the review has to run against the destination's adopted
        // binding.
        if (parent.PrivateStageParent is not null)
            return ReviewPublishedInDestination(leaf, review, ct);
        lock (parent.Gate)
        {
            Live();
            review.RequireIssuer(this);
            ct.ThrowIfCancellationRequested();
            if (review is not CreationReview valid || !namespaceChanged ||
                KnownName != leaf || leaf != review.TargetLeaf || writable)
                throw Changed();
            parent.VerifyNamespace(); parent.CheckCreationNamespace(); parent.RequireName(leaf, Identity);
            parent.CheckPrivate(held);
            var metadata = CaptureOuterMetadata(ct);
            var before = valid.Metadata;
            if (metadata.Native with { Changed = before.Native.Changed } != before.Native ||
                metadata.AclPresent != before.AclPresent ||
                !metadata.AclBytes.SequenceEqual(before.AclBytes) ||
                metadata.ExtendedAttributes?.Digest != before.ExtendedAttributes?.Digest ||
                metadata.Origin.Digest != before.Origin.Digest) throw Changed();
            var observed = ObserveRetained(ct);
            if (observed.Version != review.Stage.Version) throw Changed();
            return observed;
        }
    }

    /// <summary>
    /// The identity in the string form compared with ArchiveObjectVersion.Identity throughout this
    /// class.
    /// </summary>
    string IArchiveRetainedFile.ObjectIdentity => Identity.ToString();

    ArchiveFileObservation IArchiveRetainedFile.Observe(CancellationToken ct)
        => ObserveRetained(ct);

    /// <summary>
    /// Takes a full fresh observation, rehashing the content, and fails with SourceChanged unless
    /// it matches the expected one.
    /// </summary>
    void IArchiveRetainedFile.Review(ArchiveFileObservation expected,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        if (!ObserveRetained(ct).Matches(expected)) throw Changed();
    }

    /// <summary>
    /// Checks name, link count, length and metadata against the expected observation without
    /// rehashing; the content version comes from the expectation, so only metadata and size are
    /// confirmed.
    /// </summary>
    void IArchiveRetainedFile.ReviewMetadata(ArchiveFileObservation expected,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        UnixArchiveFile? moved;
        // The redirect target is read under the lock, which is released before delegating, so this
        // gate is not held while the moved binding takes its own.
        lock (parent.Gate)
        {
            Live();
            moved = createdPublic;
        }
        if (moved is not null)
            { ((IArchiveRetainedFile)moved).ReviewMetadata(expected, ct); return; }
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            var metadata = CaptureOuterMetadata(ct);
            // Before TOCTOU/digest discrimination: this is topology, not content
            // drift, and it is the primary Unix multi-link boundary.
            if (metadata.Native.LinkCount != 1)
                throw ArchiveWriteMessages.HardLinked(DisplayPath);
            // RetainedObservation combines the expected version with the live metadata, so the
            // comparison covers the current metadata digest, origin, modification time and mode
            // alongside the expected version.
            if (expected.Version.Identity != Identity.ToString() ||
                Length != expected.Version.Length ||
                !RetainedObservation(expected.Version, metadata).Matches(expected))
                throw Changed();
            // The name binding is checked again after the metadata read, so a rename during the
            // check is detected.
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
        }
    }

    /// <summary>
    /// Produces the exact current observation: metadata, a full content hash and metadata again,
    /// with the name binding checked before and after. Example: a write during hashing changes the
    /// second digest, and the call fails instead of pairing old metadata with new bytes.
    /// </summary>
    private ArchiveFileObservation ObserveRetained(CancellationToken ct)
    {
        UnixArchiveFile? moved;
        lock (parent.Gate) { Live(); moved = createdPublic; }
        if (moved is not null) return moved.ObserveRetained(ct);
        lock (parent.Gate)
        {
            Live(); parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            var metadata = CaptureOuterMetadata(ct);
            // A hard-linked object is refused before any hashing, since its content could be
            // changed through another name.
            if (metadata.Native.LinkCount != 1)
                throw ArchiveWriteMessages.HardLinked(DisplayPath);
            var version = CaptureVersion(ct);
            var revalidated = CaptureOuterMetadata(ct);
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            if (metadata.Digest != revalidated.Digest) throw Changed();
            return RetainedObservation(version, revalidated);
        }
    }

    /// <summary>
    /// Returns a stream of the expected length whose every read goes back through this binding's
    /// checks.
    /// </summary>
    System.IO.Stream IArchiveRetainedFile.OpenReadView(
        ArchiveFileObservation expected, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        UnixArchiveFile? moved;
        lock (parent.Gate) { Live(); moved = createdPublic; }
        if (moved is not null) return ((IArchiveRetainedFile)moved).OpenReadView(expected, ct);
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            // The parent identity and leaf must match too, so a view opens only on the object at
            // the expected place.
            if (writable || expected.Version.Identity != Identity.ToString() ||
                expected.ParentIdentity != parent.Identity.ToString() ||
                expected.LeafName != KnownName || Length != expected.Version.Length ||
                !RetainedObservation(expected.Version, CaptureOuterMetadata(ct)).Matches(expected))
                throw Changed();
            // Each read takes the gate again, checks liveness, that the object is sealed and that
            // its size still equals the expected length, then reads at the requested offset
            // through the held descriptor; a resize after opening makes the next read fail.
            return new ArchiveRetainedReadStream(expected.Version.Length, (offset, target) =>
            {
                lock (parent.Gate)
                {
                    Live(); ct.ThrowIfCancellationRequested();
                    if (writable || Validate().Size != expected.Version.Length) throw Changed();
                    return RandomAccess.Read(held, target, offset);
                }
            }, () => CanRead);
        }
    }

    /// <summary>
    /// Builds an observation from a version and captured metadata; a modification time that
    /// ArchiveTimestamp rejects as unsupported becomes null instead of failing the call.
    /// </summary>
    private ArchiveFileObservation RetainedObservation(ArchiveObjectVersion version,
        ArchiveUnixOuterMetadata metadata)
    {
        ArchiveTimestamp? modified = null;
        try { modified = new ArchiveTimestamp(metadata.Native.Modified.Seconds,
            checked((int)metadata.Native.Modified.Nanoseconds)); }
        catch (ArchiveWriteException e) when (e.Reason == ArchiveWriteReason.UnsupportedFeature) { }
        // The mode keeps only its low nine permission bits (mask 511), and DosAttributes is 32,
        // plus 1 when bit 128, owner write, is clear. Example: mode 420 (octal 644) gives 420 and
        // 32; mode 292 (octal 444) gives 292 and 33.
        return new ArchiveFileObservation(version, parent.Identity.ToString(), KnownName,
            metadata.Digest, metadata.Origin, modified,
            (int)(metadata.Native.Mode & 511u)) { DosAttributes =
                32 | ((metadata.Native.Mode & 128u) == 0 ? 1 : 0) };
    }
    /// <summary>
    /// Confirms a fresh artifact is exactly what its reservation described: kind, maximum length,
    /// leaf and parent identity, still empty at position 0, writable and never claimed or renamed.
    /// Returns its identity string.
    /// </summary>
    string IArchiveRetainedArtifact.ReviewCreation(ArchiveArtifactReservation reservation,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        lock (parent.Gate)
        {
            Writeable();
            ct.ThrowIfCancellationRequested();
            if (!artifact || !createdWritable ||
                createdKind != (UnixArchiveArtifactKind)reservation.Kind ||
                namespaceChanged || rebuildClaimed || evidenceClaimed ||
                maximum != reservation.MaximumLength ||
                KnownName != reservation.LeafName ||
                parent.Identity.ToString() != reservation.ParentIdentity ||
                Length != 0 || position != 0)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "The fresh stage differs from its reserved native creation scope.");
            parent.VerifyNamespace();
            parent.RequireName(KnownName, Identity);
            parent.CheckPrivate(held);
            return Identity.ToString();
        }
    }

    /// <summary>
    /// ReviewCreation runs inside the same gate, which the reentrant lock allows; only a non-Stage
    /// kind may be claimed for evidence, and the object itself is returned as the stream to write.
    /// </summary>
    Stream IArchiveRetainedArtifact.BeginEvidence(
        ArchiveArtifactReservation reservation, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            ((IArchiveRetainedArtifact)this).ReviewCreation(reservation, ct);
            if (createdKind == UnixArchiveArtifactKind.Stage)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "A manifest or provenance artifact is required.");
            evidenceClaimed = true;
            return this;
        }
    }

    /// <summary>
    /// Seal stops writes and captures a version; the fresh observation must report that same
    /// version before it is handed back.
    /// </summary>
    ArchiveFileObservation IArchiveRetainedArtifact.SealEvidence(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            if (!evidenceClaimed || createdKind == UnixArchiveArtifactKind.Stage || namespaceChanged)
                throw new InvalidOperationException(
                    "The native artifact was not claimed for evidence writing.");
            var version = Seal(ct);
            var observed = ObserveRetained(ct);
            if (version != observed.Version) throw Changed();
            return observed;
        }
    }

    /// <summary>
    /// Claims an empty fresh Stage for rebuilding; its maximum must equal the exact output bound,
    /// so the size limit Validate enforces is the reviewed one. The object itself is returned as
    /// the write stream.
    /// </summary>
    Stream IArchiveRetainedStage.BeginRebuild(long exactMaximumLength, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Writeable();
            ct.ThrowIfCancellationRequested();
            if (!artifact || !createdWritable ||
                createdKind != UnixArchiveArtifactKind.Stage ||
                namespaceChanged || rebuildClaimed ||
                maximum != exactMaximumLength || Length != 0 || position != 0)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "A fresh empty stage with the exact reviewed output bound is required.");
            parent.VerifyNamespace();
            parent.RequireName(KnownName, Identity);
            parent.CheckPrivate(held);
            rebuildClaimed = true;
            return this;
        }
    }

    /// <summary>
    /// Only a stage claimed for rebuild can be sealed here, and verificationSealed is set only
    /// after the observation agrees with the sealed version.
    /// </summary>
    ArchiveFileObservation IArchiveRetainedStage.SealForVerification(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            if (!rebuildClaimed)
                throw new InvalidOperationException("The native stage was not claimed for rebuilding.");
            var version = Seal(ct);
            var observed = ObserveRetained(ct);
            if (observed.Version != version) throw Changed();
            verificationSealed = true;
            return observed;
        }
    }

    /// <summary>
    /// Clears the writable flag without validation, sync or hashing, unlike Seal.
    /// </summary>
    void IArchiveRetainedArtifact.StopWrites()
    {
        lock (parent.Gate) writable = false;
    }

    /// <summary>
    /// Removes the reviewed captured source's name: it is first set aside under a
    /// temporary name, checked to still be the held object, then unlinked, while
    /// the held descriptor is kept.
    /// </summary>
    internal void RemoveCapturedSource(ArchiveFileObservation expected,
        CancellationToken ct, string? asideLeaf = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        if (asideLeaf is not null) UnixArchiveNative.Leaf(asideLeaf);
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            if (artifact || writable || cleanupOwned || namespaceChanged)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Source removal requires a reviewed captured source.");
            // Set-aside unlink by name cannot tell two names over one inode
            // apart and would remove the other link's name.
            var linkCount = CaptureOuterMetadata(ct).Native.LinkCount;
            if (linkCount != 1)
                throw Kept("The original has other hard links, so removing this " +
                    "name would not move its content; it was kept.");
            // Revalidate the reviewed object and its name right before the
            // namespace change.
            ((IArchiveRetainedFile)this).Review(expected, ct);
            parent.VerifyNamespace();
            parent.RequireName(KnownName, Identity);
            int folder = UnixArchiveNative.Fd(parent.Handle);
            string from = KnownName;
            // Unless a name is supplied, the temporary name is random for each call, and the
            // non-replacing rename makes the call fail without touching an existing entry of that
            // name.
            string aside = asideLeaf ?? ".lantezo-move-" + Guid.NewGuid().ToString("N");
            ct.ThrowIfCancellationRequested();
            // The set-aside rename never replaces an existing destination.
            if (RenameAt(folder, from, aside) != 0)
                throw new IOException("The original could not be set aside for removal " +
                    $"(errno {Marshal.GetLastPInvokeError()}); it was kept.");
            // Both fields change together after the set-aside rename, so any later error reflects
            // that the original now lives under the temporary name.
            KnownName = aside; namespaceChanged = true;
            // The temporary name must lead to the held identity; otherwise the entry there is
            // renamed back to the original name and the outcome is reported as kept, or as
            // NeedsReview naming the temporary path when that restore fails.
            var observedAside = parent.ObserveName(aside);
            if (observedAside != Identity)
            {
                if (RenameAt(folder, aside, from) != 0)
                    throw Review("Another object replaced the original while it was being removed; " +
                        "that object is kept as " + System.IO.Path.Combine(parent.DisplayPath, aside) + ".");
                KnownName = from;
                throw Kept("The original was replaced while it was being removed; it was kept.");
            }
            // When unlink fails the entry is renamed back; KnownName follows only a successful
            // restore, and that choice picks between a plain IOException and a NeedsReview naming
            // the temporary path.
            if (UnlinkAt(folder, aside, 0) != 0)
            {
                int unlinkError = Marshal.GetLastPInvokeError();
                if (RenameAt(folder, aside, from) == 0) KnownName = from;
                throw KnownName == from
                    ? new IOException("The original could not be removed " +
                        $"(errno {unlinkError}); it was kept.")
                    : Review("The original could not be removed " +
                        $"(errno {unlinkError}) and is kept as " +
                        System.IO.Path.Combine(parent.DisplayPath, aside) + ".");
            }
            removed = true;
            // The held descriptor must have no remaining link; otherwise another
            // object took the temporary name before it was unlinked.
            var remaining = ArchiveUnixOuterMetadata
                .Capture(held, default).Native.LinkCount;
            UnixArchiveNative.SyncDirectory(parent.Handle);
            if (remaining != 0)
                throw Review("Another object took LanteZo's temporary removal name; " +
                    "the original remains linked elsewhere.");
        }
    }

    /// <summary>
    /// SourceChanged here reports that the original was kept in place.
    /// </summary>
    private static ArchiveWriteException Kept(string message)
        => new(ArchiveWriteReason.SourceChanged, message);

    /// <summary>
    /// Same-directory rename that refuses an existing destination on both platforms.
    /// </summary>
    private static int RenameAt(int folder, string from, string to)
        => UnixArchiveNative.Mac
            ? RenameMac(folder, from, folder, to, 0x4u /*RENAME_EXCL*/)
            : RenameLinux(folder, from, folder, to, 0x1u /*RENAME_NOREPLACE*/);

    /// <summary>Reviews current ownership live, caller-first, like creation's metadata review.</summary>
    internal void RequireUpdateAdmissible(CancellationToken ct)
    {
        // Checks run in order: ownership admissibility for the effective user, whether the
        // directory keeps the file's group, then on macOS any non-allow ACL entry; the first
        // failure is reported.
        lock (parent.Gate)
        {
            Live();
            ct.ThrowIfCancellationRequested();
            var metadata = CaptureOuterMetadata(ct);
            ArchiveUnixUpdateMetadata.RequireAdmissible(metadata, UnixArchiveNative.GetEuid());
            if (!parent.KeepsGroup(metadata.Native.Group))
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, GroupNotKept);
            if (UnixArchiveNative.Mac && MacAclHasDeny(UnixArchiveNative.Fd(held)))
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, MacDenyAcl);
        }
    }

    /// <summary>
    /// Copies the reviewed original's group, ACL, permission bits, preservable
    /// flags and (on macOS) creation time onto the sealed, verified private
    /// stage, then verifies the result before the replacement may be published
    /// over the original name. Returns the stage's new exact observation.
    /// </summary>
    internal unsafe ArchiveFileObservation ApplyUpdateMetadata(
        ArchiveFileObservation verifiedStage, UnixArchiveFile original,
        ArchiveFileObservation reviewedOriginal, ArchiveOriginSnapshot requiredOrigin,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(verifiedStage);
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(reviewedOriginal);
        ArgumentNullException.ThrowIfNull(requiredOrigin);
        // The stage must be a distinct object in a different directory, which must be the private
        // stage directory of the original's directory.
        if (ReferenceEquals(this, original) || ReferenceEquals(parent, original.parent))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "Update metadata requires a stage in the private stage directory.");
        // Locks the shared cross-directory gate, then the outer folder, then the private stage
        // folder, the same order ClaimIntoDestination uses, so these operations never take the
        // gates in opposite orders.
        lock (CrossDirectoryExchangeGate) lock (original.parent.Gate) lock (parent.Gate)
        {
            Live();
            original.Live();
            ct.ThrowIfCancellationRequested();
            if (!artifact || !createdWritable ||
                createdKind != UnixArchiveArtifactKind.Stage ||
                !rebuildClaimed || !verificationSealed || evidenceClaimed ||
                writable || namespaceChanged || updateMetadataApplied ||
                original.artifact || original.writable || original.namespaceChanged)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Update metadata requires the sealed verified stage and the unchanged held original.");
            parent.RequirePrivateStageOf(original.parent);
            parent.RequireName(KnownName, Identity);
            parent.CheckPrivate(held);
            ((IArchiveRetainedFile)this).Review(verifiedStage, ct);
            ((IArchiveRetainedFile)original).Review(reviewedOriginal, ct);
            // The original's metadata is captured again and must equal the reviewed digest, so the
            // values copied below are the reviewed ones.
            var source = original.CaptureOuterMetadata(ct);
            if (source.Digest != reviewedOriginal.MetadataDigest)
                throw Changed();
            ArchiveUnixUpdateMetadata.RequireAdmissible(source, UnixArchiveNative.GetEuid());
            if (UnixArchiveNative.Mac && MacAclHasDeny(UnixArchiveNative.Fd(original.held)))
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, MacDenyAcl);
            var stage = CaptureOuterMetadata(ct);
            var version = CaptureVersion(ct);
            // The owner is never copied, so it must already match, and the required origin must
            // already be installed on the stage.
            if (stage.Origin.Digest != requiredOrigin.Digest || stage.Native.Owner != source.Native.Owner)
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The stage's origin or owner differs from the reviewed update; retain it.");
            stage.RequireSupportedExtendedAttributes();
            int fd = UnixArchiveNative.Fd(held);
            var want = source.Native;
            // Inside this try, ArchiveWriteExceptions keep their own reason, while I/O, access and
            // missing native library or entry point failures become NeedsReview because the stage
            // may already be partly changed.
            try
            {
                ct.ThrowIfCancellationRequested();
                // Passing (uint)-1 as the owner leaves the owner unchanged, so only the group
                // moves; the call is skipped when the group already matches, and a refusal reports
                // GroupNotKept with the errno.
                if (stage.Native.Group != want.Group && Fchown(fd, unchecked((uint)-1), want.Group) != 0)
                    throw Unsupported(GroupNotKept, Marshal.GetLastPInvokeError());
                ApplyAcl(fd, source, stage);
                // Only the nine permission bits are copied, so setuid, setgid and sticky bits are
                // not carried over from the original.
                if (Fchmod(fd, want.Mode & 511u) != 0) throw Failed("permissions");
                // Only the preservable flag bits come from the original; the
                // other bits of the stage's flag word are kept as they are.
                uint preservable = ArchiveUnixUpdateMetadata.Preservable(want.Format);
                var current = CaptureOuterMetadata(CancellationToken.None).Native;
                // Example: with preservable bits 0x0F, a current word of 0x30 and an original word
                // of 0x05, the result is 0x35; when the result equals the current word no native
                // call is made.
                uint flags = (current.Flags & ~preservable) | (want.Flags & preservable);
                if (flags != current.Flags)
                {
                    if (UnixArchiveNative.Mac)
                    {
                        if (Fchflags(fd, flags) != 0) throw Failed("file flags");
                    }
                    else
                    {
                        // macOS sets the word with fchflags, while Linux passes it widened to 64
                        // bits through the FS_IOC_SETFLAGS ioctl.
                        ulong mask = flags;
                        if (LinuxSetFlags(fd, (nuint)0x40086602u /* FS_IOC_SETFLAGS */, &mask) != 0)
                            throw Failed("file flags");
                    }
                }
                // The creation time is written only on macOS, only when the original has one and
                // the stage's differs.
                if (UnixArchiveNative.Mac && want.Created is { } created &&
                    CaptureOuterMetadata(CancellationToken.None).Native.Created != created)
                    SetMacBirthTime(fd, created);
                // The stage is synced so the copied metadata is durable before verification.
                UnixArchiveNative.SyncFile(held);
            }
            catch (ArchiveWriteException) { throw; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or EntryPointNotFoundException or DllNotFoundException)
            {
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The stage's outer metadata could not be completed; retain it without publication.");
            }
            // Marked before verification, so a failed verification cannot be followed by a second
            // application on the same stage.
            updateMetadataApplied = true;
            parent.VerifyNamespace();
            parent.RequireName(KnownName, Identity);
            var published = CaptureOuterMetadata(CancellationToken.None);
            // RequirePromisedMatch compares the copied metadata with the original's and the
            // required origin; content, length and owner must be exactly as before the changes.
            ArchiveUnixUpdateMetadata.RequirePromisedMatch(source, published, requiredOrigin);
            if (CaptureVersion(CancellationToken.None) != version ||
                published.Native.Length != stage.Native.Length ||
                published.Native.Owner != stage.Native.Owner)
                throw Changed();
            // The final observation must keep the verified version, leaf, parent and required
            // origin; its metadata digest is the new one returned to the caller.
            var observed = ObserveRetained(CancellationToken.None);
            if (observed.Version != verifiedStage.Version ||
                observed.LeafName != verifiedStage.LeafName ||
                observed.ParentIdentity != verifiedStage.ParentIdentity ||
                observed.Origin.Digest != requiredOrigin.Digest)
                throw Changed();
            return observed;
        }

        // On macOS a source ACL replaces the stage's extended ACL, and without one the stage must
        // have none. On Linux the access ACL attribute is written from the source bytes, or
        // removed when only the stage has one, with ENODATA counted as already absent.
        void ApplyAcl(int fd, ArchiveUnixOuterMetadata source, ArchiveUnixOuterMetadata stage)
        {
            if (UnixArchiveNative.Mac)
            {
                if (!source.AclPresent)
                {
                    if (stage.AclPresent)
                        throw Unsupported("The private stage unexpectedly carries an extended ACL; retain it.", 0);
                    return;
                }
                // acl_copy_int returns 0 on failure; otherwise the handle is freed whether or not
                // acl_set_fd_np succeeds.
                nint acl = MacAclFromExternal(source.AclBytes.ToArray());
                if (acl == 0) throw Failed("ACL");
                try
                {
                    if (MacSetAcl(fd, acl, 256 /* ACL_TYPE_EXTENDED */) != 0) throw Failed("ACL");
                }
                finally
                {
                    MacAclFree(acl);
                }
                return;
            }
            if (source.AclPresent)
            {
                byte[] value = source.AclBytes.ToArray();
                if (LinuxSetXattr(fd, "system.posix_acl_access", value, value.Length, 0) != 0)
                    throw Failed("ACL");
            }
            else if (stage.AclPresent && LinuxRemoveXattr(fd, "system.posix_acl_access") != 0 &&
                Marshal.GetLastPInvokeError() != 61 /* ENODATA */)
                throw Failed("ACL");
        }
    }

    /// <summary>
    /// Calls fsetattrlist with a 24-byte attrlist requesting only the common creation-time
    /// attribute; the 16-byte value buffer holds seconds then nanoseconds, the two longs written
    /// below.
    /// </summary>
    static unsafe void SetMacBirthTime(int fd, ArchiveUnixOuterMetadata.Timestamp created)
    {
        // attrlist: bitmapcount = ATTR_BIT_MAP_COUNT (5), commonattr = ATTR_CMN_CRTIME.
        byte* request = stackalloc byte[24];
        // The request is zeroed first so every bitmap other than the count and common attributes
        // stays 0.
        new Span<byte>(request, 24).Clear();
        *(ushort*)request = 5;
        *(uint*)(request + 4) = 0x200u; // ATTR_CMN_CRTIME
        long* value = stackalloc long[2];
        *value = created.Seconds; value[1] = created.Nanoseconds;
        if (MacSetAttributes(fd, request, value, (UIntPtr)16, 0) != 0)
            throw Failed("creation time");
    }

    /// <summary>
    /// The errno is read when the exception is built, so it must be created immediately after the
    /// failing native call.
    /// </summary>
    static ArchiveWriteException Failed(string what)
        => new(ArchiveWriteReason.NeedsReview, "The stage's " + what +
            " could not be set to the reviewed original's value " +
            $"(errno {Marshal.GetLastPInvokeError()}); retain it without publication.");

    /// <summary>
    /// An errno of 0 leaves the message without a number.
    /// </summary>
    static ArchiveWriteException Unsupported(string message, int errno)
        => new(ArchiveWriteReason.UnsupportedFeature,
            errno == 0 ? message : $"{message} (errno {errno})");

    /// <summary>
    /// Moves the sealed stage from its private folder into the destination with a non-replacing
    /// cross-directory rename, hands the held descriptor to a binding adopted by the destination,
    /// then checks the published object there.
    /// </summary>
    private void ClaimIntoDestination(UnixArchiveDirectory destination, string leaf,
        ArchiveCreatePublicationReview review, CancellationToken ct)
    {
        UnixArchiveNative.Leaf(leaf);
        // The shared cross-directory gate is taken first, then the destination,
        // then the source, so cross-directory operations never lock in opposite
        // orders.
        lock (CrossDirectoryExchangeGate) lock (destination.Gate) lock (parent.Gate)
        {
            Live();
            review.RequireIssuer(this);
            ct.ThrowIfCancellationRequested();
            // The review must name this destination's identity, so a review made for one folder
            // cannot claim into another.
            if (review is not CreationReview valid ||
                namespaceChanged || leaf != review.TargetLeaf ||
                writable || !artifact || createdKind != UnixArchiveArtifactKind.Stage ||
                review.DestinationParentIdentity != destination.Identity.ToString())
                throw Changed();
            parent.RequirePrivateStageOf(destination);
            destination.CheckCreationNamespace();
            parent.RequireName(KnownName, Identity);
            parent.CheckPrivate(held);
            Validate();
            var version = review.Stage.Version;
            var before = valid.Metadata;
            // Same bracket as RenameNoReplace: metadata digest, full rehash and metadata digest
            // again, all against the review.
            if (before.Identity != Identity || CaptureOuterMetadata(ct).Digest != before.Digest ||
                CaptureVersion(ct) != version || CaptureOuterMetadata(ct).Digest != before.Digest)
                throw Changed();
            UnixArchiveNative.SyncFile(held);
            ct.ThrowIfCancellationRequested();
            string source = KnownName;
            // The non-replacing rename refuses a destination created anywhere after review.
            int result = UnixArchiveNative.Mac
                ? RenameMac(UnixArchiveNative.Fd(parent.Handle), source,
                    UnixArchiveNative.Fd(destination.Handle), leaf,
                    0x4u /*RENAME_EXCL*/)
                : RenameLinux(UnixArchiveNative.Fd(parent.Handle), source,
                    UnixArchiveNative.Fd(destination.Handle), leaf,
                    0x1u /*RENAME_NOREPLACE*/);
            if (result != 0)
            {
                int error = Marshal.GetLastPInvokeError();
                if (error == 17) // EEXIST
                    throw ArchiveWriteMessages.NameTaken(leaf);
                throw new IOException(
                    $"The exclusive archive name could not be claimed (errno {error}).");
            }
            // The object has left the private folder: the name is updated and the folder's child
            // slot is returned now, with privateSlotReleased keeping Dispose from returning it
            // again.
            KnownName = leaf; namespaceChanged = true;
            parent.ReleaseChild();
            privateSlotReleased = true;
            try
            {
                // The destination's adopted binding receives the same held handle and from here
                // takes later observations, read views and disposal.
                createdPublic = destination.AdoptMovedStage(
                    held, leaf, Identity, maximum);
                // The old name in the private folder must no longer resolve to anything.
                if (parent.ObserveName(source) is not null) throw Changed();
                destination.VerifyNamespace();
                destination.RequireName(leaf, Identity);
                // Native metadata except the change time, ACL, extended attributes, origin and
                // content version must all match the review.
                var published = CaptureOuterMetadata();
                if (published.Native with { Changed = before.Native.Changed } != before.Native ||
                    published.Origin.Digest != before.Origin.Digest ||
                    published.AclPresent != before.AclPresent ||
                    !published.AclBytes.SequenceEqual(before.AclBytes) ||
                    published.ExtendedAttributes?.Digest != before.ExtendedAttributes?.Digest ||
                    CaptureVersion() != version) throw Changed();
                // Both directories are synced, destination first, so the new entry and the removed
                // one are durable.
                UnixArchiveNative.SyncDirectory(destination.Handle);
                UnixArchiveNative.SyncDirectory(parent.Handle);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Reached only after the move, so the message names the destination path and asks
                // to keep both folders.
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The new archive left LanteZo's private folder but requires " +
                    $"reconciliation; retain both folders: {System.IO.Path.Combine(destination.DisplayPath, leaf)}", ex);
            }
        }
    }

    private ArchiveFileObservation ReviewPublishedInDestination(string leaf,
        ArchiveCreatePublicationReview review, CancellationToken ct)
    {
        // This local shadows the held field and receives the adopted destination binding; the lock
        // is released before calling it so only that binding's gate is held during its review.
        UnixArchiveFile held;
        ArchiveUnixOuterMetadata before;
        lock (parent.Gate)
        {
            Live(); review.RequireIssuer(this); ct.ThrowIfCancellationRequested();
            if (review is not CreationReview valid || !namespaceChanged ||
                KnownName != leaf || leaf != review.TargetLeaf || writable ||
                createdPublic is null)
                throw Changed();
            held = createdPublic; before = valid.Metadata;
        }
        return held.ReviewMovedPublication(review.Stage.Version, before, ct);
    }

    /// <summary>
    /// Runs on the destination's adopted binding under its own gate and repeats ReviewPublished's
    /// checks against the metadata captured by ReviewCreate.
    /// </summary>
    private ArchiveFileObservation ReviewMovedPublication(ArchiveObjectVersion version,
        ArchiveUnixOuterMetadata before, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            parent.VerifyNamespace(); parent.CheckCreationNamespace(); parent.RequireName(KnownName, Identity);
            parent.CheckPrivate(held);
            var metadata = CaptureOuterMetadata(ct);
            if (metadata.Native with { Changed = before.Native.Changed } != before.Native ||
                metadata.AclPresent != before.AclPresent ||
                !metadata.AclBytes.SequenceEqual(before.AclBytes) ||
                metadata.ExtendedAttributes?.Digest != before.ExtendedAttributes?.Digest ||
                metadata.Origin.Digest != before.Origin.Digest) throw Changed();
            var observed = ObserveRetained(ct);
            if (observed.Version != version) throw Changed();
            return observed;
        }
    }

    /// <summary>
    /// Qualifies only a sealed, never-renamed non-Stage artifact created by this transaction in the
    /// private stage folder whose recorded path, identity, version, metadata digest and origin
    /// digest all still match.
    /// </summary>
    void IArchiveOwnedCleanupFile.ReviewOwnedCleanup(ArchiveContentCleanupArtifact expected,
        string destinationParentIdentity, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(expected);
        var folder = parent.PrivateStageParent
            ?? throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "Exact Unix cleanup is limited to LanteZo's private stage folder.");
        lock (folder.Gate) lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // Only a sealed non-stage sidecar created by this transaction, still
            // under its recorded name and folder, qualifies.
            if (!(artifact && createdWritable && createdKind != UnixArchiveArtifactKind.Stage &&
                    !writable && !namespaceChanged &&
                    destinationParentIdentity == folder.Identity.ToString() &&
                    Identity.ToString() == expected.Version.Identity &&
                    KnownName == System.IO.Path.GetFileName(expected.Path) &&
                    parent.DisplayPath == System.IO.Path.GetDirectoryName(expected.Path)))
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The recorded sidecar is not this transaction's private object; retain it.");
            // The path test splits the recorded path: its file name must equal KnownName and its
            // directory part must equal the parent's display path exactly.
            parent.RequirePrivateStageOf(folder);
            var observed = ObserveRetained(ct);
            if (observed.Version != expected.Version ||
                observed.MetadataDigest != expected.MetadataSha256 ||
                observed.Origin.Digest != expected.OriginSha256)
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The recorded sidecar changed after it was sealed; retain it.");
        }
    }

    /// <summary>
    /// The sidecar review runs first for its path and digest checks; DestroyOwned then repeats the
    /// native checks under the gate and removes the object against the recorded metadata digest.
    /// </summary>
    void IArchiveOwnedCleanupFile.DestroyOwnedCleanup(ArchiveContentCleanupArtifact expected,
        string destinationParentIdentity, CancellationToken ct)
    {
        ((IArchiveOwnedCleanupFile)this).ReviewOwnedCleanup(expected, destinationParentIdentity, ct);
        DestroyOwned(expected.Version, expected.MetadataSha256, ct); // revalidates both again
    }

    /// <summary>
    /// Allowed only after the stage was moved out and its slot released; the gate is let go before
    /// the folder removal, which is left to the directory object.
    /// </summary>
    void IArchivePrivateCreationStage.RemovePrivateStageFolder(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (createdPublic is null || !privateSlotReleased ||
                parent.PrivateStageParent is null)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Only a stage moved out of its private folder can remove that folder.");
        }
        parent.RemoveEmptyPrivateStageDirectory(ct);
    }
    /// <summary>
    /// Static, so every cross-directory operation in every instance takes this one lock first and
    /// they run one at a time.
    /// </summary>
    private static readonly object CrossDirectoryExchangeGate = new();

    private sealed partial class CreationReview : ArchiveCreatePublicationReview
    {
        /// <summary>
        /// Metadata captured by ReviewCreate, the baseline for claiming and reviewing the published
        /// name.
        /// </summary>
        internal ArchiveUnixOuterMetadata Metadata { get; }
    }

    /// <summary>
    /// Carries the metadata captured by ReviewSaveCopy; only the instance stored in saveCopyReview
    /// is accepted later.
    /// </summary>
    private sealed class SaveCopyReview : LanteZo.Core.Edit.EditSaveCopyNameReview
    {
        public SaveCopyReview(UnixArchiveFile issuer, ArchiveFileObservation stage, string leaf, ArchiveUnixOuterMetadata metadata)
            : base(issuer, stage, leaf) { Metadata = metadata; }
        internal ArchiveUnixOuterMetadata Metadata { get; }
    }

    /// <summary>
    /// Observes the saved copy, requires its extended attributes to be supported and reviews it
    /// again, so the returned observation is confirmed by two full reads.
    /// </summary>
    ArchiveFileObservation LanteZo.Core.Edit.IEditSaveCopyInspection.InspectSavedCopy(CancellationToken ct)
    {
        lock (parent.Gate)
        {
            var observed = ObserveRetained(ct);
            CaptureOuterMetadata(ct).RequireSupportedExtendedAttributes();
            ((IArchiveRetainedFile)this).Review(observed, ct);
            return observed;
        }
    }

    /// <summary>
    /// Makes a sealed evidence manifest durable: reviewed, file synced, directory synced, then the
    /// name binding and observation checked again so the returned state is the one flushed.
    /// </summary>
    void LanteZo.Core.Edit.IEditSaveCopyReceiptStage.FlushReceipt(
        ArchiveFileObservation expected, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            // Only a sealed Manifest claimed for evidence and never renamed qualifies.
            if (!artifact || !createdWritable ||
                createdKind != UnixArchiveArtifactKind.Manifest ||
                !evidenceClaimed || rebuildClaimed || writable || namespaceChanged)
                throw SaveCopyChanged();
            ((IArchiveRetainedFile)this).Review(expected, ct);
            parent.CheckPrivate(held);
            UnixArchiveNative.SyncFile(held); ct.ThrowIfCancellationRequested();
            UnixArchiveNative.SyncDirectory(parent.Handle);
            parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            ((IArchiveRetainedFile)this).Review(expected, ct);
        }
    }

    /// <summary>
    /// Installs the source's origin and sets the stage's modification time to the source member's
    /// timestamp, which must fit DateTime ticks so the conversion is exact.
    /// </summary>
    ArchiveFileObservation LanteZo.Core.Edit.IEditSaveCopyStage.ApplyEditMetadata(
        ArchiveFileObservation copied, ArchiveFileObservation source, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            if (!artifact || !createdWritable ||
                createdKind != UnixArchiveArtifactKind.Stage || !rebuildClaimed ||
                evidenceClaimed || writable || namespaceChanged ||
                source.MemberModified is not { } timestamp || !timestamp.FitsTicks)
                throw new IOException("Saved-copy metadata requires this creator-owned sealed private stage and an exact timestamp.");
            ((IArchiveRetainedFile)this).Review(copied, ct);
            var before = CaptureOuterMetadata(ct);
            // The origin goes on first; CopyOriginNoReplace refuses a stage that already carries
            // one.
            CopyOriginNoReplace(source.Origin, ct);
            // Only the modification time is set on the descriptor; the review
            // below accepts changes to mtime, ctime and the origin attribute alone.
            File.SetLastWriteTimeUtc(held, timestamp.ToDateTimeOffset().UtcDateTime);
            UnixArchiveNative.SyncFile(held);
            var after = CaptureOuterMetadata(ct);
            var observed = ObserveRetained(ct);
            // The origin attribute name for this platform is the only extended attribute allowed
            // to differ between before and after.
            string origin = UnixArchiveNative.Mac
                ? "com.apple.quarantine" : "user.xdg.origin.url";
            if (after.Native with { Changed = before.Native.Changed,
                    Modified = before.Native.Modified } != before.Native ||
                after.AclPresent != before.AclPresent ||
                !after.AclBytes.SequenceEqual(before.AclBytes) ||
                after.ExtendedAttributes is null || before.ExtendedAttributes is null ||
                !after.ExtendedAttributes.MatchesExcept(before.ExtendedAttributes, origin) ||
                observed.Version != copied.Version ||
                observed.Origin.Digest != source.Origin.Digest ||
                observed.MemberModified != timestamp)
                throw new IOException("The private saved-copy metadata did not survive exact native review.");
            parent.CheckPrivate(held); parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
            return observed;
        }
    }

    /// <summary>
    /// Issues the only review ClaimSaveCopy accepts, after checking the target name, the stage's
    /// state, and that the prepared observation and its metadata digest still match.
    /// </summary>
    LanteZo.Core.Edit.EditSaveCopyNameReview LanteZo.Core.Edit.IEditSaveCopyPublicationStage.ReviewSaveCopy(
        ArchiveFileObservation prepared, string targetLeaf, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); ct.ThrowIfCancellationRequested();
            LanteZo.Core.Edit.EditSaveCopyNames.Validate(targetLeaf);
            if (!artifact || !createdWritable || createdKind != UnixArchiveArtifactKind.Stage ||
                !rebuildClaimed || evidenceClaimed || writable || namespaceChanged ||
                saveCopyClaimAttempted || targetLeaf == KnownName)
                throw SaveCopyChanged();
            parent.VerifyNamespace(); parent.CheckCreationNamespace(); parent.CheckPrivate(held);
            ((IArchiveRetainedFile)this).Review(prepared, ct);
            var metadata = CaptureOuterMetadata(ct);
            if (metadata.Digest != prepared.MetadataDigest ||
                prepared.MemberModified is not { } timestamp || !timestamp.FitsTicks)
                throw SaveCopyChanged();
            metadata.RequireSupportedExtendedAttributes();
            return saveCopyReview = new SaveCopyReview(this, prepared, targetLeaf, metadata);
        }
    }

    void LanteZo.Core.Edit.IEditSaveCopyPublicationStage.ClaimSaveCopy(
        LanteZo.Core.Edit.EditSaveCopyNameReview review, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); review.RequireIssuer(this);
            // Only the instance stored by ReviewSaveCopy passes, and only before any claim has
            // been attempted.
            if (review is not SaveCopyReview valid || !ReferenceEquals(saveCopyReview, review) ||
                saveCopyClaimAttempted || namespaceChanged) throw SaveCopyChanged();
            ct.ThrowIfCancellationRequested();
            parent.CheckCreationNamespace();
            // Set before the rename, so a failed rename still forbids another claim with the same
            // review.
            saveCopyClaimAttempted = true;
            RenameNoReplace(valid.TargetLeaf, valid.Stage.Version, valid.Metadata, ct);
        }
    }

    /// <summary>
    /// Same comparisons as ReviewPublished against the save-copy review's metadata, with failures
    /// reported by SaveCopyChanged.
    /// </summary>
    ArchiveFileObservation LanteZo.Core.Edit.IEditSaveCopyPublicationStage.ReviewSavedCopy(
        LanteZo.Core.Edit.EditSaveCopyNameReview review, CancellationToken ct)
    {
        lock (parent.Gate)
        {
            Live(); review.RequireIssuer(this); ct.ThrowIfCancellationRequested();
            if (review is not SaveCopyReview valid || !ReferenceEquals(saveCopyReview, review) ||
                !saveCopyClaimAttempted || !namespaceChanged || writable ||
                KnownName != review.TargetLeaf)
                throw SaveCopyChanged();
            parent.VerifyNamespace(); parent.CheckCreationNamespace();
            parent.RequireName(KnownName, Identity); parent.CheckPrivate(held);
            var metadata = CaptureOuterMetadata(ct);
            var before = valid.Metadata;
            if (metadata.Native with { Changed = before.Native.Changed } != before.Native ||
                metadata.AclPresent != before.AclPresent ||
                !metadata.AclBytes.SequenceEqual(before.AclBytes) ||
                metadata.ExtendedAttributes?.Digest != before.ExtendedAttributes?.Digest ||
                metadata.Origin.Digest != before.Origin.Digest) throw SaveCopyChanged();
            var observed = ObserveRetained(ct);
            if (observed.Version != review.Stage.Version) throw SaveCopyChanged();
            return observed;
        }
    }

    /// <summary>
    /// Every saved-copy check reports drift as an IOException with one fixed message.
    /// </summary>
    private static IOException SaveCopyChanged()
        => new("The saved copy's native name, bytes or metadata changed; retain its files and receipts for review.");

    /// <summary>
    /// Atomically exchanges this sealed private stage with the held original in
    /// the same native directory, then reviews both objects under their swapped
    /// names.
    /// </summary>
    internal (ArchiveFileObservation Stage, ArchiveFileObservation Original) ExchangeRetained(
        UnixArchiveFile original, ArchiveFileObservation expectedStage,
        ArchiveFileObservation expectedOriginal, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(expectedStage);
        ArgumentNullException.ThrowIfNull(expectedOriginal);
        // Both objects must be distinct and share this directory instance; their two names must
        // also differ.
        if (ReferenceEquals(this, original) || !ReferenceEquals(parent, original.parent))
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "Archive exchange requires two distinct held objects in one native directory.");
        lock (parent.Gate)
        {
            Live(); original.Live(); ct.ThrowIfCancellationRequested();
            if (!artifact || !createdWritable ||
                createdKind != UnixArchiveArtifactKind.Stage || !rebuildClaimed ||
                !verificationSealed || evidenceClaimed || writable || namespaceChanged ||
                original.artifact || original.writable || original.namespaceChanged ||
                KnownName == original.KnownName)
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                    "Archive exchange requires one sealed private stage and one unchanged held original.");
            // Both names must still lead to their held identities right before the swap.
            parent.VerifyNamespace(); parent.CheckCreationNamespace();
            parent.RequireName(KnownName, Identity);
            parent.RequireName(original.KnownName, original.Identity);
            parent.CheckPrivate(held);
            ((IArchiveRetainedFile)this).Review(expectedStage, ct);
            ((IArchiveRetainedFile)original).Review(expectedOriginal, ct);
            var stageMetadata = CaptureOuterMetadata(ct);
            var originalMetadata = original.CaptureOuterMetadata(ct);
            stageMetadata.RequireSupportedExtendedAttributes();
            originalMetadata.RequireSupportedExtendedAttributes();
            // Each side must have exactly one link, so after the swap neither content stays
            // reachable under a third name.
            if (stageMetadata.Native.LinkCount != 1 || originalMetadata.Native.LinkCount != 1)
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                    "Archive exchange requires single-link regular objects.");
            UnixArchiveNative.SyncFile(held); ct.ThrowIfCancellationRequested();
            string nameA = KnownName, nameB = original.KnownName;
            int folder = UnixArchiveNative.Fd(parent.Handle);
            // The swap flag exchanges both names atomically; on failure nothing is assumed about
            // which name points where.
            int exchanged = UnixArchiveNative.Mac
                ? RenameMac(folder, nameA, folder, nameB, 0x2u /*RENAME_SWAP*/)
                : RenameLinux(folder, nameA, folder, nameB, 0x2u /*RENAME_EXCHANGE*/);
            if (exchanged != 0)
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    $"The native archive exchange failed or its outcome is uncertain (errno {Marshal.GetLastPInvokeError()}); retain both held objects and names.");
            // Once the exchange returns both names have moved; any later failure
            // leaves the held pair for review instead of deleting guessed paths.
            KnownName = nameB; original.KnownName = nameA;
            namespaceChanged = true; original.namespaceChanged = true;
            try
            {
                parent.VerifyNamespace(); parent.RequireName(nameB, Identity);
                parent.RequireName(nameA, original.Identity); parent.CheckPrivate(held);
                var afterStage = CaptureOuterMetadata();
                var afterOriginal = original.CaptureOuterMetadata();
                if (!SameExceptChanged(afterStage, stageMetadata) ||
                    !SameExceptChanged(afterOriginal, originalMetadata))
                    throw Changed();
                // Both contents are rehashed after the swap, and each must keep its pre-exchange
                // version.
                var observedStage = ObserveRetained(CancellationToken.None);
                var observedOriginal = original.ObserveRetained(CancellationToken.None);
                if (observedStage.Version != expectedStage.Version ||
                    observedOriginal.Version != expectedOriginal.Version) throw Changed();
                // Both namespace changes are total once the kernel reports the
                // exchange; this barrier changes only durability of those facts.
                UnixArchiveNative.SyncDirectory(parent.Handle);
                return (observedStage, observedOriginal);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access failures are rewrapped; the names have already moved, so the
                // message asks for reconciliation rather than an undo.
                throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                    "The archive exchange may have changed both names; retain the held stage, original and journal for reconciliation.");
            }
        }
    }

    /// <summary>
    /// True when every native field except the change time, the ACL presence and bytes, the
    /// extended-attribute digest and the origin digest are equal.
    /// </summary>
    private static bool SameExceptChanged(ArchiveUnixOuterMetadata actual,
        ArchiveUnixOuterMetadata expected)
        => actual.Native with { Changed = expected.Native.Changed } == expected.Native &&
            actual.AclPresent == expected.AclPresent &&
            actual.AclBytes.SequenceEqual(expected.AclBytes) &&
            actual.ExtendedAttributes?.Digest == expected.ExtendedAttributes?.Digest &&
            actual.Origin.Digest == expected.Origin.Digest;

    /// <summary>
    /// Reads the held file's origin extended attribute.
    /// </summary>
    internal ArchiveOriginSnapshot ReadOrigin(CancellationToken ct = default)
    {
        lock (parent.Gate)
        {
            Live();
            ct.ThrowIfCancellationRequested();
            // Validate runs first so the origin is read only from the regular file with the held
            // identity.
            Validate();
            return ArchiveUnixOrigin.Read(held, ct);
        }
    }

    /// <summary>
    /// Installs exactly the captured origin value onto this held private
    /// artifact before exclusive publication. The captured value is never
    /// regenerated at publication.
    /// </summary>
    internal void CopyOriginNoReplace(ArchiveOriginSnapshot origin,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(origin);
        lock (parent.Gate)
        {
            Live();
            ct.ThrowIfCancellationRequested();
            // Requires a sealed artifact created by this transaction and still under its private
            // name.
            if (!artifact || !createdWritable || writable || namespaceChanged)
                throw new InvalidOperationException(
                    "Origin copying requires this transaction's sealed new private artifact before publication.");
            var required = UnixArchiveNative.Mac
                ? ArchiveOriginFormat.UnixXdgOriginMacExtendedAttribute
                : ArchiveOriginFormat.UnixXdgOriginExtendedAttribute;
            if (origin.Format != required || origin.State == ArchiveOriginState.Unavailable)
                throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                    "The required Unix archive origin cannot be represented or read.");
            try
            {
                // An origin already present on the artifact is never replaced
                // or retried over.
                parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
                Validate(); parent.CheckPrivate(held);
                // Any origin state other than Missing on the artifact fails with OriginReview, so
                // an existing mark is never overwritten.
                if (ReadOrigin(ct).State != ArchiveOriginState.Missing) throw OriginReview();
                // A Missing origin writes nothing; the artifact's origin is read once more to
                // confirm it is still absent.
                if (origin.State == ArchiveOriginState.Missing)
                {
                    if (ReadOrigin(ct).State != ArchiveOriginState.Missing) throw OriginReview();
                    return;
                }
                // Metadata, content version and metadata again pin the artifact before the
                // attribute is created, for comparison afterwards.
                var before = CaptureOuterMetadata(ct);
                var version = CaptureVersion(ct);
                if (CaptureOuterMetadata(ct).Digest != before.Digest) throw OriginReview();
                parent.RequireName(KnownName, Identity);
                ct.ThrowIfCancellationRequested();
                byte[] value = origin.Bytes.ToArray();
                // Create only (XATTR_CREATE): an existing attribute fails with
                // EEXIST instead of being replaced.
                int result = UnixArchiveNative.Mac
                    ? MacCreateOrigin(UnixArchiveNative.Fd(held),
                        "com.apple.quarantine", value, value.Length, 0, 2)
                    : LinuxCreateOrigin(UnixArchiveNative.Fd(held),
                        "user.xdg.origin.url", value, value.Length, 1);
                if (result != 0)
                {
                    int code = Marshal.GetLastPInvokeError();
                    if (code == 17) throw OriginReview(); // EEXIST
                    throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                        "The Unix archive origin could not be created; retain the artifact without publication.");
                }
                UnixArchiveNative.SyncFile(held); parent.CheckPrivate(held);
                parent.VerifyNamespace(); parent.RequireName(KnownName, Identity);
                // After the write, the origin digest must equal the requested one while the ACL,
                // every native field except the change time, the other extended attributes and the
                // content version stay unchanged.
                var replacing = CaptureOuterMetadata(CancellationToken.None);
                // Only the change time and the origin attribute itself may differ.
                if (replacing.Origin.Digest != origin.Digest ||
                    replacing.AclPresent != before.AclPresent ||
                    !replacing.AclBytes.SequenceEqual(before.AclBytes) ||
                    replacing.Native with { Changed = before.Native.Changed } != before.Native ||
                    replacing.ExtendedAttributes is null || before.ExtendedAttributes is null ||
                    !replacing.ExtendedAttributes.MatchesExcept(
                        before.ExtendedAttributes, UnixArchiveNative.Mac
                            ? "com.apple.quarantine" : "user.xdg.origin.url") ||
                    CaptureVersion(CancellationToken.None) != version) throw OriginReview();
            }
            catch (ArchiveWriteException) { throw; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or EntryPointNotFoundException or DllNotFoundException)
            {
                // I/O, access and missing library or entry point failures become OriginReview;
                // ArchiveWriteExceptions were already rethrown unchanged.
                throw OriginReview();
            }
            ct.ThrowIfCancellationRequested();
        }
    }

    private static ArchiveWriteException OriginReview() => new(ArchiveWriteReason.NeedsReview,
        "The Unix archive artifact's name, origin or other evidence changed; retain it without replacing or erasing any mark.");

    /// <summary>
    /// The base stream shares the parent's Gate, so stream operations and this class's checks
    /// serialize on one lock; createdWritable keeps the initial writable flag after sealing clears
    /// it.
    /// </summary>
    internal UnixArchiveFile(UnixArchiveDirectory parent, SafeFileHandle held, string leaf,
        FileIdentity identity, long maximum, bool artifact,
        bool writable, UnixArchiveArtifactKind? createdKind = null)
        : base(parent.Gate, held, maximum, writable, "Unix")
    {
        this.parent = parent;
        KnownName = leaf;
        Identity = identity;
        this.artifact = artifact;
        createdWritable = writable;
        this.createdKind = createdKind;
    }

    internal FileIdentity Identity { get; }
    /// <summary>
    /// Changes only after a successful rename or exchange, or during a restore in
    /// RemoveCapturedSource.
    /// </summary>
    internal string KnownName { get; private set; }
    /// <summary>
    /// Built from the parent's display path for messages; native operations use the directory
    /// descriptor and KnownName instead.
    /// </summary>
    internal string DisplayPath => System.IO.Path.Combine(parent.DisplayPath, KnownName);

    /// <summary>
    /// CanRead is false once disposed, removed or cross-directory terminal; CanWrite checks
    /// disposed and terminal and then the writable flag.
    /// </summary>
    public override bool CanRead { get { lock (parent.Gate) return !disposed && !crossParentTerminal && !removed; } }
    public override bool CanWrite { get { lock (parent.Gate) return !disposed && !crossParentTerminal && writable; } }

    /// <summary>
    /// Captures only after the caller has sealed the transaction-private object.
    /// Two descriptor-bound observations must be stable and byte-identical.
    /// </summary>
    internal ArchiveObjectVersion Seal(CancellationToken ct = default)
    {
        lock (parent.Gate)
        {
            Writeable();
            // Writes stop before any check, so a failing validation or sync still leaves the
            // object read-only.
            writable = false;
            ct.ThrowIfCancellationRequested();
            Validate();
            parent.CheckPrivate(held);
            UnixArchiveNative.SyncFile(held);
            return CaptureVersion(ct);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The handle and directory slot are released once under the gate; the moved binding is
        // disposed after the lock is released, since it takes its own gate.
        UnixArchiveFile? moved = null;
        lock (parent.Gate)
        {
            if (!disposed)
            {
                disposed = true;
                held.Dispose();
                if (!privateSlotReleased) parent.ReleaseChild();
                moved = createdPublic;
            }
        }
        moved?.Dispose();
        base.Dispose(disposing);
    }

    private LanteZo.Core.FileSystem.UnixStat Validate()
    {
        // Stats through the descriptor: no result throws Unavailable, a non-regular file or
        // another identity throws Changed, and a size below 0 or above maximum throws Budget.
        // Example: with a maximum of 1000, a 1001-byte file fails with Budget.
        var stat = LanteZo.Core.FileSystem.UnixFiles.Stat(held) ?? throw UnixArchiveNative.Unavailable();
        if (!stat.IsRegular || stat.Identity != Identity) throw Changed();
        if (stat.Size < 0 || stat.Size > maximum) throw Budget();
        return stat;
    }

    /// <summary>
    /// The base stream's length, privacy check and sync all run on the held descriptor through
    /// Validate, the parent's CheckPrivate and SyncFile.
    /// </summary>
    protected override long ValidatedLength() => Validate().Size;

    protected override void CheckPrivate() => parent.CheckPrivate(held);

    protected override void SyncHeld() => UnixArchiveNative.SyncFile(held);

    /// <summary>
    /// Checks run in order: disposed first, then cross-directory terminal, then removed.
    /// </summary>
    protected override void Live()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (crossParentTerminal) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
            "This held archive participated in a cross-directory exchange; reconcile both names before reopening either binding.");
        if (removed) throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
            "This transaction object's name was removed; it cannot be used again.");
    }

    /// <summary>
    /// Runs the Live checks first, then refuses writes with NotSupportedException on a read-only
    /// object.
    /// </summary>
    protected override void Writeable()
    {
        Live();
        if (!writable) throw new NotSupportedException("The held Unix archive is read-only.");
    }

    /// <summary>
    /// SourceChanged is the reason for any drift in name binding, content or metadata caught by
    /// these checks.
    /// </summary>
    private static ArchiveWriteException Changed()
        => new(ArchiveWriteReason.SourceChanged, "The held Unix archive content or metadata changed; retain it for review.");
}
