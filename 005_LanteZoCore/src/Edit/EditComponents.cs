/*
 * Keeps edit artifacts inside a held directory and checks that they have not changed before they
 * are trusted or removed. EditDirectoryLease is a reference-counted directory handle: subclasses
 * supply the native operations, and the base class validates leaf names, hashes a held file in
 * bounded chunks and builds an observation tying content, native metadata and directory origin
 * together. EditPublishedRecord pairs one open file with its expected observation and re-observes
 * it through its lease before it is trusted or deleted. EditPrivateCleanup removes leftover files
 * and folders by path, preferring identity-bound deletion. For I/O failures it returns a kept-file
 * message instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Globalization;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using System.IO;
using System.Text;

namespace LanteZo.Core.Edit;

/// <summary>
/// The record borrows the lease, which it never disposes, and owns the open file. The expected
/// observation is the only reference for later checks.
/// </summary>
sealed class EditPublishedRecord(
    EditDirectoryLease directory,
    FileStream file,
    ArchiveFileObservation expected) : IDisposable
{
    internal string Name => expected.LeafName;
    internal void Review(CancellationToken ct)
    {
        // Passing the expected length as the byte budget makes a grown file fail in Inspect before
        // any hashing. Any other difference from expected, judged by Matches, throws and leaves
        // the files in place.
        if (!directory.ObserveSnapshot(
                file, Name, ct, maximumBytes: expected.Version.Length).Matches(expected))
            throw new IOException("The retained capture record changed; its files are kept.");
    }
    internal void Delete(CancellationToken ct)
        => directory.DeleteSnapshot(file, Name, expected, ct);
    public void Dispose() => file.Dispose();
}

/// <summary>
/// A save-copy target supplies its artifacts through Reserve, which yields a reservation. Create
/// then needs that reservation, and OpenReadOrAbsent reads an existing leaf under a size cap.
/// </summary>
abstract class EditSaveCopyDestination : IDisposable
{
    internal abstract string Path { get; }
    internal abstract string Identity { get; }
    internal abstract IArchiveDestinationSpace Space { get; }
    internal abstract ArchiveArtifactReservation Reserve(
        Guid nonce,
        ArchiveArtifactKind kind,
        long maximum,
        CancellationToken ct);
    internal abstract IArchiveRetainedStage Create(
        ArchiveArtifactReservation reservation,
        CancellationToken ct);
    internal abstract IArchiveRetainedArtifact OpenReadOrAbsent(
        string leaf,
        long maximum,
        CancellationToken ct);
    internal abstract void Review(CancellationToken ct);
    public abstract void Dispose();
}


abstract class EditDirectoryLease : IDisposable
{
    // Callers on other threads may reach any method directly, so the SafeHandle
    // race protection lives here rather than in one archive path: a caller that
    // observes Close has already removed this object's own reference, and a
    // native operation can outlive that only by holding a retained child.
    protected readonly object Gate = new();
    /// <summary>
    /// Starts at 1 for the lease's own reference. Dispose drops that one, and each ChildOwner adds
    /// and later drops one more. CloseCore runs when the count reaches 0.
    /// </summary>
    private int references = 1;
    /// <summary>
    /// Set once by Dispose. After that RequireOpen fails even while retained children keep the
    /// native handle open.
    /// </summary>
    private bool disposed;

    internal abstract string Path { get; }
    internal abstract string Identity { get; }
    internal abstract SafeFileHandle Handle { get; }
    internal abstract EditDirectoryLease CreateDirectory(
        string leaf, CancellationToken ct, bool removable = false);
    internal abstract EditDirectoryLease OpenDirectory(string leaf,
        string? expectedIdentity, CancellationToken ct);
    internal abstract FileStream CreateFile(string leaf, CancellationToken ct);
    internal abstract FileStream OpenFile(string leaf,
        string? expectedIdentity, CancellationToken ct);
    internal abstract FileStream OpenWorkingFile(string leaf, CancellationToken ct);
    internal abstract ContentRevision ReviewWorkingFile(
        FileStream file, string leaf, CancellationToken ct);
    internal abstract ArchiveOriginSnapshot ReadOrigin(
        FileStream file, string leaf, CancellationToken ct);
    internal abstract void CopyOrigin(FileStream file, string leaf,
        ArchiveOriginSnapshot origin, CancellationToken ct);
    internal abstract void DeleteSnapshot(FileStream file, string leaf,
        ArchiveFileObservation expected, CancellationToken ct,
        bool working = false);
    internal virtual EditDirectoryLease OpenStorageDirectory(
        string leaf, CancellationToken ct)
        => OpenDirectory(leaf, null, ct);
    internal virtual FileStream OpenSharedRecord(string leaf, CancellationToken ct)
        => OpenFile(leaf, null, ct);
    internal virtual FileStream OpenWorkingFileForReview(
        string leaf, CancellationToken ct)
        => OpenWorkingFile(leaf, ct);
    internal virtual ArchiveOriginSnapshot ReadOutputOrigin(
        FileStream file, string leaf, CancellationToken ct,
        string refusal)
    {
        // The protection check runs both before and after reading the origin, so a state change
        // during the read is refused with the caller's message.
        ArchiveOuterEfs.RequireClear(file.SafeFileHandle, refusal);
        var origin = ReadOrigin(file, leaf, ct);
        ArchiveOuterEfs.RequireClear(file.SafeFileHandle, refusal);
        return origin;
    }
    /// <summary>
    /// By default discard and removal are unsupported and throw, keeping the files. Only subclasses
    /// that override these members allow them.
    /// </summary>
    internal virtual bool CanDiscardReviewedSession => false;
    internal virtual EditDirectoryLease OpenDiscardDirectory(
        string leaf, string expectedIdentity, CancellationToken ct)
        => throw new NotSupportedException(
            "LanteZo cannot safely discard this edit on this system. "
            + "Its files are kept.");
    internal virtual FileStream OpenDiscardFile(
        string leaf, string expectedIdentity, CancellationToken ct)
        => throw new NotSupportedException(
            "LanteZo cannot safely discard this edit on this system. "
            + "Its files are kept.");
    internal virtual void ReviewRemoval(
        FileStream file, string leaf, ArchiveFileObservation expected,
        CancellationToken ct, bool working = false)
        => throw new NotSupportedException(
            "LanteZo cannot safely remove this file. Its files are kept.");
    internal virtual bool CanRemoveOwnedDirectories => false;
    internal virtual void RequireRemovable(FileStream file, string leaf) { }
    internal abstract void RemoveEmpty(CancellationToken ct);
    internal abstract IReadOnlyList<string> Names(CancellationToken ct);
    /// <summary>Returns the names, refusing a directory that holds more than
    /// <paramref name="maximum"/> of them.</summary>
    internal virtual IReadOnlyList<string> Names(CancellationToken ct, int maximum)
    {
        // The budget must lie between 0 and 100,000. The full name list is still read before its
        // count is compared.
        if (maximum is < 0 or > 100_000) throw new ArgumentOutOfRangeException(nameof(maximum));
        var names = Names(ct);
        if (names.Count > maximum) throw new IOException("The edit namespace exceeds its review budget.");
        return names;
    }
    internal virtual EditStoredFileSize MeasureStoredFile(string leaf, CancellationToken ct)
        => throw new NotSupportedException("Native storage accounting is unavailable.");
    internal virtual EditStoredDirectorySize MeasureStoredDirectory(CancellationToken ct)
        => throw new NotSupportedException("Native storage accounting is unavailable.");
    internal virtual FileStream OpenStorageGate(CancellationToken ct)
        => throw new NotSupportedException("Native storage admission is unavailable.");
    internal virtual bool TryLockStorageGate(FileStream file, CancellationToken ct)
        => throw new NotSupportedException("Native storage admission is unavailable.");
    internal virtual FileSystemCapacitySnapshot? StorageCapacity(CancellationToken ct)
        => null;
    internal abstract string Identify(SafeFileHandle file);
    internal virtual string IdentifyWorking(SafeFileHandle file) => Identify(file);
    internal abstract void PublishNewFile(FileStream file,
        string sourceLeaf, string targetLeaf, EditFileVersion expected,
        CancellationToken ct);
    protected abstract void ReviewCore(CancellationToken ct);
    protected void RequireOpen() => ObjectDisposedException.ThrowIf(disposed, this);
    protected void RequireNoChildren()
    {
        RequireOpen();
        // A count of 1 means only the lease's own reference remains. Any live child owner blocks
        // the operation.
        if (references != 1)
            throw new IOException("The private directory still has retained child owners.");
    }
    internal void Review(CancellationToken ct)
    {
        lock (Gate) { RequireOpen(); ReviewCore(ct); }
    }
    internal void ReviewRetained(CancellationToken ct)
    {
        lock (Gate)
        {
            // Unlike Review, this still works after Dispose while a child holds a reference. It
            // fails only once the count has reached 0 and the handle is closed.
            if (references == 0) throw new ObjectDisposedException(GetType().Name);
            ReviewCore(ct);
        }
    }
    internal IDisposable RetainForChild()
    {
        lock (Gate)
        {
            RequireOpen();
            references++;
            // The returned owner must be disposed to drop the extra reference.
            return new ChildOwner(this);
        }
    }
    private void Release()
    {
        lock (Gate)
        {
            // CloseCore runs under Gate on the last release, whether that comes from Dispose or
            // from the last child.
            if (--references == 0) CloseCore();
        }
    }
    private sealed class ChildOwner(EditDirectoryLease parent) : IDisposable
    {
        private EditDirectoryLease? owner = parent;
        /// <summary>
        /// The exchange makes repeated or concurrent Dispose calls release at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref owner, null)?.Release();
    }
    protected abstract void CloseCore();
    public void Dispose()
    {
        lock (Gate)
        {
            // A second Dispose returns early, so the lease's own reference is released only once.
            if (disposed) return;
            disposed = true;
            Release();
        }
    }

    protected static void Leaf(string value)
    {
        if (SafeNames.Validate(value) is { } failure)
            throw new ArgumentException(failure, nameof(value));
        try
        {
            // The limit is on UTF-8 bytes, not characters. For example, 100 characters that each
            // encode to three bytes make 300 bytes and are rejected. If the encoder throws on
            // malformed UTF-16, that becomes an ArgumentException.
            if (ArchiveWritePolicy.Utf8.GetByteCount(value) > 255)
                throw new ArgumentException("The edit filename is too long.", nameof(value));
        }
        catch (EncoderFallbackException ex)
        {
            throw new ArgumentException("The edit filename has invalid Unicode.", nameof(value), ex);
        }
    }
    internal static void ValidateLeaf(string value) => Leaf(value);

    internal EditFileVersion Inspect(
        FileStream file, CancellationToken ct, long maximumBytes = 1_073_741_824L,
        bool working = false, string? protectionRefusal = null)
    {
        void CheckProtection()
        {
            if (protectionRefusal != null)
                ArchiveOuterEfs.RequireClear(
                    file.SafeFileHandle, protectionRefusal);
        }
        CheckProtection();
        ct.ThrowIfCancellationRequested();
        // RandomAccess reads bypass the FileStream buffer, so pending writes are flushed first.
        // Without this, the length and hash could miss buffered bytes.
        file.Flush();
        var identity = working ? IdentifyWorking(file.SafeFileHandle) : Identify(file.SafeFileHandle);
        var length = RandomAccess.GetLength(file.SafeFileHandle);
        // The budget itself must be between 0 and 1 GiB. A file longer than the budget is rejected
        // before any buffer is allocated.
        if (maximumBytes is < 0 or > 1_073_741_824L
            || length < 0 || length > maximumBytes)
            throw new IOException("The edit artifact exceeds its byte budget.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // The buffer holds at most 1 MiB. A 300 KB file uses one 307,200-byte read, while a 3 MiB
        // file takes three 1 MiB reads. An empty file skips the loop and hashes no input.
        var buffer = length == 0 ? [] : new byte[(int)Math.Min(1 << 20, length)];
        long offset = 0;
        while (offset < length)
        {
            ct.ThrowIfCancellationRequested();
            // The protection check runs before and after each chunk, so a change mid-read is
            // refused.
            CheckProtection();
            var read = RandomAccess.Read(file.SafeFileHandle,
                buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - offset)),
                offset);
            CheckProtection();
            // A zero read before reaching the recorded length means the file shrank while being
            // read.
            if (read <= 0) throw new IOException("The edit artifact ended during complete inspection.");
            hash.AppendData(buffer, 0, read);
            offset += read;
        }
        ct.ThrowIfCancellationRequested();
        CheckProtection();
        // Rechecking length and identity after hashing catches a file that grew or was replaced
        // during the read. The returned hash is upper-case hex.
        if (RandomAccess.GetLength(file.SafeFileHandle) != length
            || (working
                ? IdentifyWorking(file.SafeFileHandle)
                : Identify(file.SafeFileHandle)) != identity)
            throw new IOException("The held edit artifact changed during inspection.");
        return new EditFileVersion(identity, length, Convert.ToHexString(hash.GetHashAndReset()));
    }

    /// <summary>Reviews the complete private parent and believed regular member
    /// before reading it, then revalidates after all contained bytes are
    /// consumed. Returns a digest that changes with the parent in addition to
    /// exposing the ordinary file version.</summary>
    internal ArchiveFileObservation ObserveSnapshot(
        FileStream file,
        string leaf,
        CancellationToken ct,
        long maximumBytes = 1_073_741_824L,
        bool working = false,
        string? protectionRefusal = null)
    {
        // Uses the protection-checked origin read only when a refusal message is given.
        ArchiveOriginSnapshot ReadMark()
            => protectionRefusal == null
                ? ReadOrigin(file, leaf, ct)
                : ReadOutputOrigin(file, leaf, ct, protectionRefusal);

        // The whole observation runs under Gate, so Dispose or a child release cannot close the
        // handle mid-review.
        lock (Gate)
        {
        RequireOpen();
        Leaf(leaf);
        // The hash is bracketed by two working-file reviews, two origin reads and an identity
        // recheck. Any mismatch between the before and after values throws.
        var before = ReviewWorkingFile(file, leaf, ct);
        var originBefore = ReadMark();
        var version = Inspect(file, ct, maximumBytes, working, protectionRefusal);
        var after = ReviewWorkingFile(file, leaf, ct);
        if (before != after
            || originBefore.Digest != ReadMark().Digest
            || version.Identity != (working
                ? IdentifyWorking(file.SafeFileHandle)
                : Identify(file.SafeFileHandle)))
            throw new IOException("The native commit snapshot changed during complete review.");
        // Joining native id, modified ticks and origin digest with NUL separators means a change
        // to the parent origin alters the digest even when the file bytes are identical.
        var digest = Convert.ToHexString(SHA256.HashData(
            ArchiveWritePolicy.Utf8.GetBytes(
                before.NativeId + '\0'
                + before.ModifiedTicks.ToString(
                    CultureInfo.InvariantCulture) + '\0' + originBefore.Digest)));
        return new(
            new(version.Identity, version.Length, version.Sha256),
            Identity,
            leaf,
            digest,
            originBefore,
            (ArchiveTimestamp)new DateTimeOffset(before.ModifiedTicks, TimeSpan.Zero),
            384);
        }
    }
}

/// <summary>
/// Sha256 holds the upper-case hex digest produced by Inspect.
/// </summary>
internal sealed record EditFileVersion(
    string Identity, long Length, string Sha256);

static class EditPrivateCleanup
{
    /// <summary>
    /// Returns null when the file is absent or deleted. Otherwise it returns the message text of a
    /// file that was kept.
    /// </summary>
    internal static string? DeleteOwnedFile(IFileSystemOperations files,
        string path, string? identity, bool inLanteZoData = true,
        bool requireClearEfs = false)
    {
        try
        {
            if (!Present(path)) return null;
            // Identity-bound deletion is tried first. A null result means it is unavailable here,
            // so the code falls through to the path rules below.
            if (identity != null)
            {
                var bound = requireClearEfs
                    ? files.DeleteClearOwnedFile(path, identity)
                    : files.DeleteOwnedFile(path, identity);
                if (bound != null) return bound.Deleted ? null : Kept(path, bound.Reason);
            }
            // When clear protection is required, path deletion is never used as a fallback.
            if (requireClearEfs)
                return Kept(path,
                    "its clear protection state or exact identity could not be "
                    + "held for cleanup");
            if (OperatingSystem.IsWindows())
            {
                // On Windows, only files in LanteZo's own data with no recorded identity are
                // deleted by path.
                if (identity is null && inLanteZoData) { File.Delete(path); return null; }
                return Kept(path, "no handle-bound deletion is available here");
            }
            // Outside Windows, path deletion needs a recorded identity, a private parent folder
            // and a current identity matching the recorded one.
            if (identity is null) return Kept(path, "its identity was never recorded");
            if (!IsPrivateFolder(Path.GetDirectoryName(path))) return Kept(path, "it is outside a folder only LanteZo can change");
            if (files.GetFileIdentity(path) != identity) return Kept(path, "another object now has its name");
            File.Delete(path);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Kept(path, ex.Message); }
    }
    internal static string? DeleteOwnedFolder(IFileSystemOperations files, string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return null;
            // A null result means bound tree deletion is unavailable. Otherwise any failed entry
            // keeps the folder, and its problems are joined into the message.
            var bound = files.DeleteTreeBound(folder, () => { });
            if (bound != null)
                return bound.Failed == 0 ? null
                    : Kept(folder, string.Join("; ", bound.Problems));
            // Falls back to recursive path deletion on Windows, or on a folder that passes
            // IsPrivateFolder.
            if (OperatingSystem.IsWindows() || IsPrivateFolder(folder))
            {
                Directory.Delete(folder, recursive: true);
                return null;
            }
            return Kept(folder, "it is not a folder only LanteZo can change");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Kept(folder, ex.Message); }
    }

    internal static void RemoveEmptyFolder(string folder)
    {
        try
        {
            // Deletes the folder only when it has no entries. A failure is logged, not thrown.
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { AppLog.Warn($"LanteZo kept its temporary folder {AppLog.P(folder)}: {ex.Message}"); }
    }
    internal static bool IsPrivateFolder(string? folder)
    {
        if (OperatingSystem.IsWindows()) return false;
        // The folder must be a real directory, not a link, owned by the effective user, with
        // others-write (mode 2) clear. Group-write (mode 16) must also be clear unless the folder
        // is a user private group folder. On Windows this always returns false.
        if (UnixFiles.Stat(folder, false) is
            { IsDirectory: true, IsLink: false } folderStat
            && folderStat.Owner == UnixArchiveNative.GetEuid()
            && (folderStat.Mode & 2u) == 0u)
            return (folderStat.Mode & 16u) == 0u
                // A save's owner-owned, individually owned group folder is not
                // weakened by group membership it could not change anyway. Edit
                // and entry working copies stay owner-only.
                || UnixArchiveNative.IsUserPrivateGroupFolder(folder!);
        return false;
    }
    /// <summary>
    /// A symbolic link counts as present through its LinkTarget, even when File.Exists reports
    /// false for it.
    /// </summary>
    private static bool Present(string path) => File.Exists(path) || new FileInfo(path).LinkTarget != null;
    private static string Kept(string path, string reason)
    {
        // The log line shows the path through AppLog.P, while the returned text carries the raw
        // path. The reason's final period is trimmed before a single one is appended.
        string Text(string shown)
            => "LanteZo kept its temporary edit file " + shown
               + (string.IsNullOrEmpty(reason) ? "." : ": " + ErrorText.WithoutFinalPeriod(reason) + '.');
        AppLog.Warn(Text(AppLog.P(path)));
        return Text(path);
    }
}
