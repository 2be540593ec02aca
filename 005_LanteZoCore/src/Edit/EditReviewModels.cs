/*
 * Supports committing edits. EditCommitCopy pins a retained snapshot file read-only, optionally
 * re-hashes it under protection, and on disposal releases that protection and deletes the file.
 * EditSnapshotAdmission is a process-wide counter that caps how many snapshot copies and reserved
 * bytes can be outstanding at once. EditStorageAdmission serializes storage work per root
 * identity, first with an in-process semaphore and then with a lock on a gate file. Callers
 * acquire an admission, run Review or Require while holding it, and dispose it to let the next
 * waiter in.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Archives;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Edit;

public sealed record EditWorkingReview(EditState State, string Sha256);

/// <summary>
/// One uninterrupted commit read: the terminal check and the archive verified.
/// </summary>
public sealed record EditCommitReview(CommitCheck Check, ArchiveBaseline Baseline);

/// <summary>
/// Holds either a pinned file stream built from a path, or a native snapshot. The native form has
/// no stream, so HeldFile throws ObjectDisposedException for it.
/// </summary>
public sealed class EditCommitCopy : IDisposable
{
    /// <summary>
    /// Set only after every constructor check passes. Dispose clears it, which makes disposal run
    /// once and makes HeldFile throw afterwards.
    /// </summary>
    private FileStream? _pin;
    private readonly IFileSystemOperations? _files;
    private readonly string? _identity;
    private readonly IDisposable? _protection;
    private Action? _released;
    internal NativeEditSnapshot? Native { get; }

    public string Path { get; }
    public string Sha256 { get; }
    public uint Crc32 { get; }
    public long Length { get; }

    internal SafeFileHandle HeldFile => (_pin ?? throw new ObjectDisposedException(nameof(EditCommitCopy))).SafeFileHandle;

    internal EditCommitCopy(
        string path,
        string sha256,
        uint crc32,
        long length,
        IFileSystemOperations? files = null,
        string? expectedIdentity = null,
        Action? sealCheckpoint = null)
    {
        Path = path;
        Sha256 = sha256;
        Crc32 = crc32;
        Length = length;
        // FileShare.Read lets others read the snapshot but refuses writers while the pin stays
        // open.
        var pin = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            ArchiveOuterEfs.RequireClear(pin.SafeFileHandle, "The retained edit snapshot uses Windows EFS. LanteZo cannot copy its bytes without losing that protection.");
            _files = files;
            // A publisher reports identity from the opened handle, and any other owner reports it
            // from the path. With no owner the identity is null, so a non-null expectedIdentity
            // always fails the check below.
            _identity = files is IEditCopyPublisher
                ? files.GetOpenedFileIdentity(pin.SafeFileHandle)
                : files?.GetFileIdentity(path);
            if (expectedIdentity is not null && _identity != expectedIdentity)
                throw new IOException("The temporary edit copy was replaced before its protection was held.");
            // Re-hashing happens only when a checkpoint callback is supplied, the owner is a
            // publisher, and it actually returned a protection object.
            if (sealCheckpoint is not null && files is IEditCopyPublisher storageOwner)
            {
                _protection = storageOwner.HoldClearEditInput(
                    pin.SafeFileHandle,
                    "The retained edit snapshot uses Windows EFS. LanteZo cannot copy its bytes without losing that protection.");
                if (_protection is not null)
                    VerifySealedPayload(pin, sha256, length, sealCheckpoint);
            }
            _pin = pin;
        }
        catch
        {
            // Protection is released before the pin closes, mirroring Dispose, and the original
            // exception is rethrown.
            try { _protection?.Dispose(); }
            finally { pin.Dispose(); }
            throw;
        }
    }

    /// <summary>
    /// Streams the whole pinned file through SHA-256 and calls check before every chunk and once
    /// after the last one. A 2.5 MiB file uses a 1 MiB buffer, so three full reads give four
    /// checks. A zero-length file skips the loop and gets one check. Convert.ToHexString yields
    /// uppercase hex, so sha256 must be uppercase to match. The position is rewound so later
    /// readers start at byte zero.
    /// </summary>
    private static void VerifySealedPayload(FileStream pin, string sha256, long length, Action check)
    {
        if (pin.Length != length)
            throw new IOException("The temporary edit copy changed before its protection was held.");
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Capped at 1 MiB, so the int cast cannot overflow.
        var buffer = new byte[(int)Math.Min(1024 * 1024, length)];
        var remaining = length;
        while (remaining > 0)
        {
            check();
            var count = pin.Read(buffer.AsSpan(0, (int)Math.Min(buffer.Length, remaining)));
            if (count == 0)
                throw new IOException("The temporary edit copy ended during verification.");
            hash.AppendData(buffer.AsSpan(0, count));
            remaining -= count;
        }
        check();
        if (pin.Length != length || Convert.ToHexString(hash.GetHashAndReset()) != sha256)
            throw new IOException("The temporary edit copy changed before its protection was held.");
        pin.Position = 0;
    }

    internal EditCommitCopy(NativeEditSnapshot snapshot, uint crc32, Action? released = null)
    {
        Native = snapshot;
        Path = snapshot.SourcePath;
        Sha256 = snapshot.Expected.Version.Sha256;
        Length = snapshot.Expected.Version.Length;
        Crc32 = crc32;
        _released = released;
    }

    /// <summary>
    /// In the native case the released callback is taken with Interlocked.Exchange, so it runs at
    /// most once even if Dispose is repeated or races.
    /// </summary>
    public void Dispose()
    {
        if (Native is { } backup)
        {
            try { backup.Dispose(); }
            finally { Interlocked.Exchange(ref _released, null)?.Invoke(); }
            return;
        }
        // Only the caller that swaps out a non-null pin continues, so cleanup happens once.
        var pin = Interlocked.Exchange(ref _pin, null);
        if (pin is null) return;
        try { _protection?.Dispose(); }
        finally { pin.Dispose(); }
        if (_files is null)
        {
            AppLog.Warn($"LanteZo kept its edit snapshot {AppLog.P(Path)}: it has no file-operations owner.");
            return;
        }
        // The empty-folder removal is attempted only when the delete call returns null.
        if (EditPrivateCleanup.DeleteOwnedFile(_files, Path, _identity, true, _files is IEditCopyPublisher) is null)
            EditPrivateCleanup.RemoveEmptyFolder(System.IO.Path.GetDirectoryName(Path));
    }
}

/// <summary>The cleanup truth that an exact discard command must return.</summary>
public sealed record EditDiscardResult(
    bool Complete,
    bool MayHaveRemovedFiles,
    string? Issue = null);

internal sealed record EditLegacyAdoptionCatalogEntry(
    EditSessionRecord Native,
    EditSessionRecord? ActiveLegacy,
    EditLegacyAdoptionCatalogState State,
    string Reason);

public sealed record EditRetirementResult(
    bool Complete,
    EditSessionRecord Current,
    string? Issue = null);

/// <summary>
/// Process-wide admission allows at most 16 held copies and 2 GiB of reserved bytes across them.
/// Each admission may reserve once, up to 1 GiB. Transfer makes Dispose leave the counts in place,
/// so whoever received the admission must call Release.
/// </summary>
internal sealed class EditSnapshotAdmission : IDisposable
{
    internal const int MaximumCopies = 16;
    internal const long MaximumActiveBytes = 2L * 1024 * 1024 * 1024;
    private static readonly object Gate = new();
    private static int activeCopies;
    private static long activeBytes;
    private bool held;
    private bool transferred;
    private bool reserved;
    private long bytes;

    private EditSnapshotAdmission() { }

    internal static EditSnapshotAdmission Acquire(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var admission = new EditSnapshotAdmission();
        lock (Gate)
        {
            if (activeCopies >= MaximumCopies)
                throw Busy();
            activeCopies++;
            admission.held = true;
            return admission;
        }
    }

    internal void ReserveBytes(long length)
    {
        lock (Gate)
        {
            // The limits here are these. A reservation needs a held admission and can be made only
            // once. A negative or above-1 GiB length is rejected outright.
            if (!held || reserved || length is < 0 or > 1024L * 1024 * 1024)
                throw new IOException("The private edit copy has an invalid size reservation.");
            // Written as a subtraction so the sum cannot overflow. Two 1 GiB reservations leave 0
            // free, so a third positive length is Busy, while a zero length still passes.
            if (length > MaximumActiveBytes - activeBytes)
                throw Busy();
            activeBytes += length;
            bytes = length;
            reserved = true;
        }
    }

    internal void Transfer()
    {
        lock (Gate)
        {
            if (!held || !reserved || transferred)
                throw new InvalidOperationException("The edit-copy reservation cannot be transferred.");
            transferred = true;
        }
    }

    internal void Release()
    {
        lock (Gate)
        {
            // Release is idempotent. The held flag stops a second call from decrementing the
            // counts twice.
            if (!held) return;
            held = false;
            activeCopies--;
            activeBytes -= bytes;
        }
    }

    public void Dispose()
    {
        // Monitor locks are re-entrant, so Release can take Gate again inside this lock.
        lock (Gate) if (!transferred) Release();
    }

    private static IOException Busy() => new(
        "Too many edits are waiting to commit. Finish or cancel a pending edit, then retry. Your working file is kept.");
}

/// <summary>
/// Per-root storage gate. One in-process semaphore per root identity admits one holder at a time,
/// and a file lock on the gate file then excludes other processes. Acquire records the gate file's
/// version and metadata revision, and Review fails if either changes later.
/// </summary>
internal sealed class EditStorageAdmission : IDisposable
{
    internal const string GateName = ".edit-storage.lock";
    private static readonly object MapLock = new();
    /// <summary>
    /// Shared by all instances. It holds at most 128 roots, with at most 128 users waiting or
    /// holding per root.
    /// </summary>
    private static readonly Dictionary<string, ProcessGate> Gates = new(StringComparer.Ordinal);
    internal const long MetadataPerEntry = 2L * 1024 * 1024;
    internal const long CaptureContingency = 4L * 1024 * 1024;

    private sealed class ProcessGate
    {
        internal readonly SemaphoreSlim Semaphore = new(1, 1);
        /// <summary>
        /// Counts callers that have registered, whether waiting or holding. When it returns to
        /// zero, the entry is removed and the semaphore disposed.
        /// </summary>
        internal int Users;
    }

    private readonly EditDirectoryLease root;
    private readonly FileStream file;
    private readonly EditFileVersion version;
    private readonly ContentRevision metadataVersion;
    private readonly ProcessGate process;
    private bool disposed;

    private EditStorageAdmission(EditDirectoryLease root, FileStream file, EditFileVersion version, ContentRevision metadataVersion, ProcessGate process)
    { this.root = root; this.file = file; this.version = version; this.metadataVersion = metadataVersion; this.process = process; }

    internal static EditStorageAdmission Acquire(EditDirectoryLease root, CancellationToken ct, TimeSpan? wait = null)
    {
        ct.ThrowIfCancellationRequested();
        // The timer starts before the semaphore wait. The default 30 s therefore bounds the
        // semaphore wait plus the file-lock polling together, not each one separately.
        var waitLimit = wait ?? TimeSpan.FromSeconds(30);
        var timer = Stopwatch.StartNew();
        ProcessGate gate;
        lock (MapLock)
        {
            if (!Gates.TryGetValue(root.Identity, out gate!))
            {
                if (Gates.Count >= 128)
                    throw Busy();
                Gates.Add(root.Identity, gate = new ProcessGate());
            }
            if (gate.Users >= 128)
                throw Busy();
            gate.Users++;
        }
        FileStream? gateFile = null;
        var enteredProcess = false;
        try
        {
            if (!gate.Semaphore.Wait(waitLimit, ct))
                throw Busy();
            enteredProcess = true;
            root.Review(ct);
            gateFile = root.OpenStorageGate(ct);
            // Polls every 25 ms. If cancellation is signalled during the wait, it throws
            // OperationCanceledException.
            while (!root.TryLockStorageGate(gateFile, ct))
            {
                if (timer.Elapsed >= waitLimit) throw Busy();
                if (ct.WaitHandle.WaitOne(25)) ct.ThrowIfCancellationRequested();
            }
            var version = root.Inspect(gateFile, ct);
            var metadataVersion = root.ReviewWorkingFile(gateFile, GateName, ct);
            return new EditStorageAdmission(root, gateFile, version, metadataVersion, gate);
        }
        catch
        {
            try { gateFile?.Dispose(); }
            finally { Release(root.Identity, gate, enteredProcess); }
            throw;
        }
    }

    internal void Review(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        root.Review(ct);
        if (root.Inspect(file, ct) != version) throw new IOException("The edit storage admission gate changed. All files are kept.");
        if (root.ReviewWorkingFile(file, GateName, ct) != metadataVersion) throw new IOException("The native edit storage gate metadata changed. All files are kept.");
    }

    /// <summary>
    /// Checks quota and free space for a planned allocation while the gate is held. It reviews the
    /// gate before and after, because the capacity query happens in between.
    /// </summary>
    internal void Require(
        EditStorageUsage usage,
        EditStorageReviewLimits limits,
        int sessions,
        int captures,
        int entries,
        long payload,
        long metadata,
        long reserved,
        long physical,
        CancellationToken ct,
        bool recordOnly = false)
    {
        Review(ct);
        if (usage.RootIdentity != root.Identity || sessions < 0 || captures < 0 || entries < 0 ||
            payload < 0 || metadata < 0 || reserved < 0 || physical < 0)
            throw new IOException("Invalid native edit storage allocation.");
        var committedSessions = usage.Sessions;
        var committedEntries = usage.Directories + usage.Files;
        var committedMetadata = usage.MetadataBytes;
        var committedCharged = usage.ChargedBytes;
        // recordOnly leaves out running sessions and entries, and does not add running metadata or
        // charged bytes. A normal copy counts the running metadata and charged bytes on top of the
        // committed usage.
        if (recordOnly)
        {
            committedSessions -= usage.RunningSessions;
            committedEntries -= usage.RunningEntries;
        }
        else
        {
            committedMetadata = checked(committedMetadata + usage.RunningMetadataBytes);
            committedCharged = checked(committedCharged + usage.RunningChargedBytes);
        }
        // Every test subtracts from the limit to avoid overflow. Example: Bytes 100, charged 60,
        // payload 30, metadata 5, reserved 6 gives 100-60-30-5 = 5, and 6 > 5, so it throws.
        if (sessions > limits.Sessions - committedSessions ||
            captures > limits.Captures - usage.Captures ||
            entries > limits.Entries - committedEntries - usage.Captures ||
            metadata > limits.MetadataBytes - committedMetadata ||
            payload > limits.Bytes - committedCharged ||
            metadata > limits.Bytes - committedCharged - payload ||
            reserved > limits.Bytes - committedCharged - payload - metadata)
            throw new IOException(recordOnly
                ? "Retained edit storage has no room to record this edit's new state. Review retained copies, or discard an edit you no longer need, before trying again. Your working files are kept."
                : "Retained edit storage has no room for this copy. Review retained copies, or discard an edit you no longer need, before trying again. Your working files are kept.");
        var capacity = root.StorageCapacity(ct);
        // Needed space is physical plus metadata, plus pending bytes unless recordOnly, plus a 64
        // MiB margin. Checked arithmetic throws OverflowException on overflow. A null capacity
        // skips the space test.
        var needed = checked(checked(physical + metadata) + (recordOnly ? 0 : usage.PendingBytes) + 64L * 1024 * 1024);
        if (capacity is not null && capacity.AvailableBytes < needed)
            throw new IOException(recordOnly
                ? "The edit storage volume does not have enough available space to record this edit's new state. Your working files are kept."
                : "The edit storage volume does not have enough available space for this copy. Your working files are kept.");
        Review(ct);
    }

    public void Dispose()
    {
        // A second Dispose returns early, so the semaphore and the Users count are released only
        // once.
        if (disposed) return;
        disposed = true;
        try { file.Dispose(); }
        finally { Release(root.Identity, process, true); }
    }

    private static void Release(string identity, ProcessGate process, bool held)
    {
        if (held) process.Semaphore.Release();
        lock (MapLock)
        {
            // The last user removes the map entry. A later Acquire for the same identity then
            // creates a fresh gate.
            if (--process.Users == 0)
            {
                Gates.Remove(identity);
                process.Semaphore.Dispose();
            }
        }
    }

    private static IOException Busy() => new EditStorageBusyException("Another edit is preparing storage. Retry when it finishes; existing working files are kept.");
}
