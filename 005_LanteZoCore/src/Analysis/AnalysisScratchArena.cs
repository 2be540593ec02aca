/*
 * Keeps an append-only scratch file in a private directory, with a random 32-byte key per
 * instance, and hands out reference-counted checkpoints that pin a committed prefix for readers.
 * The arena starts with one reference held by its owner, and each checkpoint adds one. The file
 * and directory are closed and the key zeroed only when the count reaches zero.
 * AnalysisScratchBudget tracks reserved bytes through an optional parent chain and quota.
 * AnalysisScratchComposite stages appends across up to 16 vectors sharing one arena and publishes
 * them as one generation, which AnalysisScratchCompositeRevision opens under a single arena lease.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>Encrypted append-only private scratch storage (48-byte per-record framing).</summary>
internal sealed partial class AnalysisScratchArena : IDisposable
{
    private const uint Format = 0x31534146;
    private const int HeaderBytes = 16, TagBytes = 32;
    // Per-record framing: header plus authentication tag.
    internal const int RecordOverheadBytes = HeaderBytes + TagBytes;
    private readonly object _gate = new();
    private readonly AnalysisPrivateDirectory _directory;
    private readonly AnalysisPrivateScratchFile _file;
    private readonly AnalysisScratchBudget _budget;
    /// <summary>
    /// Cap on this arena's size, from 1 byte to 4 GiB.
    /// </summary>
    private readonly long _limit;
    /// <summary>
    /// Generated per arena and zeroed both when construction fails and on the final Release.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// _end is the committed extent that readers may see. _reserved is what this arena holds in
    /// _budget and gives back on the final Release.
    /// </summary>
    private long _end, _reserved;
    /// <summary>
    /// Starts at 1 for the owner itself; Dispose drops that reference, and each arena-level
    /// checkpoint adds one.
    /// </summary>
    private int _references = 1;
    private bool _ownerClosed, _failed;
    /// <summary>
    /// Defaults to the process-wide 8 GiB budget and the largest allowed per-arena cap.
    /// </summary>
    internal AnalysisScratchArena(AnalysisPrivateDirectory directory)
        : this(directory, AnalysisScratchBudget.Shared, 4L * 1024 * 1024 * 1024) { }

    internal AnalysisScratchArena(AnalysisPrivateDirectory directory, AnalysisScratchBudget budget, long limit)
    {
        ArgumentNullException.ThrowIfNull(directory);
        ArgumentNullException.ThrowIfNull(budget);
        if (limit is < 1 or > 4L * 1024 * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(limit));
        _directory = directory; _budget = budget; _limit = limit;
        // The file must start empty so that a committed extent of zero matches its contents.
        try { Guard(); _file = directory.CreateScratch(); _file.Verify();
            if (_file.Length != 0) throw new IOException("Private scratch was not created empty.");
        }
        catch
        {
            // If the scratch file cannot be closed, the arena is quarantined and that close
            // failure propagates instead of the original error, and the directory is left open.
            // The key is zeroed in every case.
            try
            {
                try { if (_file != null) AnalysisIo.CloseOnWorker(_file); }
                catch (Exception cleanupFailure) { budget.Quarantine(this, cleanupFailure); throw; }
                AnalysisIo.CloseOnWorker(directory);
            }
            finally { CryptographicOperations.ZeroMemory(_key); }
            throw;
        }
    }
    internal long ReservedBytes { get { lock (_gate) return _reserved; } }
    internal long CommittedEnd { get { lock (_gate) return _end; } }
    internal bool Failed { get { lock (_gate) return _failed; } }
    /// <summary>
    /// Refuses while admission reports a reason, then re-verifies the private directory.
    /// </summary>
    private void Guard() { var refusal = AnalysisAdmission.Refusal(); if (refusal != null) throw new InvalidOperationException(refusal); _directory.Verify(); }
    /// <summary>
    /// Writes in chunks of at most 64 KiB and repeats cancellation, admission and free-space checks
    /// before each chunk. For example, 150 KiB goes out as 64, 64 and 22 KiB, each checked
    /// separately.
    /// </summary>
    private void Write(ReadOnlySpan<byte> bytes, long offset, CancellationToken cancellation)
    {
        while (!bytes.IsEmpty) { cancellation.ThrowIfCancellationRequested(); Guard();
            var count = Math.Min(bytes.Length, 64 * 1024);
            var statistics = _directory.Space();
            // Space figures with a zero budget, or with more free space than the budget, are
            // treated as unusable rather than trusted.
            if (statistics.BudgetBytes == 0 || statistics.AvailableBytes > statistics.BudgetBytes) throw new IOException("Private scratch capacity is unavailable. Keep the partial result.");
            // The free space must cover the required reserve plus this chunk.
            if (statistics.AvailableBytes < AnalysisPrivateInventoryStore.RequiredReserve(statistics.BudgetBytes) + (uint)count) throw new AnalysisScratchLimitException(AnalysisScratchLimit.FreeSpaceReserve);
            _file.WriteAt(bytes[..count], offset); offset += count; bytes = bytes[count..]; }
    }
    /// <summary>
    /// Pins the current committed extent. Only the owner may capture this way, so it fails once the
    /// owner has been disposed.
    /// </summary>
    internal AnalysisScratchCheckpoint Capture()
    { lock (_gate) { ObjectDisposedException.ThrowIf(_ownerClosed, this); return CaptureCore(_end); } }
    /// <summary>Owner-only publication checkpoint: the encrypted prefix exactly through
    /// its durable mutation boundary. The owner is the sole appender, so this prefix
    /// cannot be invalidated; later unpublished appends never change the checkpoint.</summary>
    internal AnalysisScratchCheckpoint CapturePublished(long end)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_ownerClosed, this);
            // A publication may only name a prefix that is already committed.
            if (end < 0 || end > _end) throw new InvalidDataException(
                "The private scratch publication exceeds its committed extent.");
            return CaptureCore(end);
        }
    }
    /// <summary>
    /// Still works after the owner is disposed, as long as the source checkpoint belongs to this
    /// arena. It gives the reader its own arena reference.
    /// </summary>
    internal AnalysisScratchCheckpoint RetainReader(AnalysisScratchCheckpoint source)
    {
        lock (_gate) { if (!Owns(source)) throw new ObjectDisposedException(nameof(source)); return CaptureCore(source.End); }
    }

    private AnalysisScratchCheckpoint CaptureCore(long end)
    {
        // While the owner is open, its own reference is part of the count, so either way at most 8
        // arena-level checkpoints can be outstanding. Borrowed checkpoints share one reference and
        // are not counted here.
        if (_references >= 8 + (_ownerClosed ? 0 : 1))
            throw new IOException("The private scratch revision lease limit was reached.");
        // The checkpoint is created before the count is raised, so a failed construction leaves
        // the count unchanged.
        var checkpoint = new AnalysisScratchCheckpoint(this, end);
        _references++;
        return checkpoint;
    }

    internal bool Owns(AnalysisScratchCheckpoint checkpoint) => ReferenceEquals(checkpoint.Owner, this);
    /// <summary>
    /// Offset plus header, payload and tag. A 100-byte record at offset 0 ends at 148. Overflow
    /// throws instead of wrapping.
    /// </summary>
    internal static long RecordEnd(AnalysisScratchRecord record) => checked(record.Offset + HeaderBytes + record.Length + TagBytes);
    /// <summary>
    /// The checkpoint's End, not the live extent, bounds the read, so later appends stay invisible
    /// to it.
    /// </summary>
    internal byte[] Read(AnalysisScratchCheckpoint checkpoint, AnalysisScratchRecord record, CancellationToken cancellation)
    { lock (_gate) { if (!ReferenceEquals(checkpoint.Owner, this)) throw new ObjectDisposedException(nameof(checkpoint)); return ReadCore(checkpoint.End, record, cancellation); } }
    internal byte[] ReadCommitted(AnalysisScratchRecord record, CancellationToken cancellation)
    { lock (_gate) { ObjectDisposedException.ThrowIf(_ownerClosed, this); return ReadCore(_end, record, cancellation); } }

    /// <summary>
    /// A zero or impossible read count means the file ended before the record did, which is
    /// reported as corrupt data.
    /// </summary>
    private void ReadExactly(Span<byte> bytes, long offset, CancellationToken cancellation)
    {
        while (!bytes.IsEmpty) { cancellation.ThrowIfCancellationRequested();
            int count = Math.Min(bytes.Length, 64 * 1024), read = _file.ReadAt(bytes[..count], offset);
            if (read <= 0 || read > count) throw new InvalidDataException("The private scratch record is incomplete.");
            offset += read; bytes = bytes[read..]; }
    }
    /// <summary>
    /// Only the last reference closes the file, returns the reservation and closes the directory.
    /// If closing or releasing fails, the arena is marked failed and quarantined, and the directory
    /// stays open. The key is zeroed regardless.
    /// </summary>
    internal void Release()
    { lock (_gate) { if (--_references != 0) return;
            try {
                try { AnalysisIo.CloseOnWorker(_file); } catch (Exception closeFailure) {
                    _failed = true; _budget.Quarantine(this, closeFailure); throw; }
                try { _budget.Release(_reserved); } catch (Exception releaseFailure) {
                    _failed = true; _budget.Quarantine(this, releaseFailure); throw; }
                _reserved = 0; AnalysisIo.CloseOnWorker(_directory);
            } finally { CryptographicOperations.ZeroMemory(_key); }
    } }
    /// <summary>
    /// Idempotent. It drops only the owner's reference, so outstanding checkpoints keep the file
    /// open until they are disposed.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_ownerClosed) return; _ownerClosed = true; Release(); } }
}

/// <summary>
/// Payload position and length. RecordEnd adds the 48 framing bytes to find where the record ends.
/// </summary>
internal readonly record struct AnalysisScratchRecord(long Offset, int Length);

/// <summary>One immutable revision generation. Partial appends never mutate it.</summary>
internal sealed class AnalysisScratchCheckpoint : IDisposable
{
    /// <summary>
    /// One arena reference shared by a checkpoint and every checkpoint borrowed from it.
    /// </summary>
    private sealed class Shared(AnalysisScratchArena owner)
    {
        internal readonly AnalysisScratchArena Owner = owner;
        internal int References = 1;
    }
    private Shared? _shared;
    /// <summary>
    /// Becomes null once this instance is disposed.
    /// </summary>
    internal AnalysisScratchArena? Owner => Volatile.Read(ref _shared)?.Owner;
    internal long End { get; }
    internal AnalysisScratchCheckpoint(AnalysisScratchArena owner, long end)
    { _shared = new Shared(owner); End = end; }
    private AnalysisScratchCheckpoint(Shared shared, long end)
    { _shared = shared; End = end; }

    /// <summary>
    /// Shares the existing arena reference instead of taking a new one. It is limited to 256
    /// borrows beyond the original.
    /// </summary>
    internal AnalysisScratchCheckpoint Borrow()
    {
        var shared = Volatile.Read(ref _shared) ?? throw new ObjectDisposedException(nameof(AnalysisScratchCheckpoint));
        lock (shared)
        {
            // Re-checked under the lock because a concurrent Dispose clears _shared before it
            // takes the lock.
            if (!ReferenceEquals(_shared, shared)) throw new ObjectDisposedException(nameof(AnalysisScratchCheckpoint));
            if (shared.References >= 256 + 1) throw new IOException(
                "The scratch revision component limit was reached.");
            var checkpoint = new AnalysisScratchCheckpoint(shared, End);
            shared.References++; return checkpoint;
        }
    }

    /// <summary>
    /// Unlike Borrow, this takes a separate arena reference that counts against the arena's lease
    /// limit.
    /// </summary>
    internal AnalysisScratchCheckpoint RetainReader() =>
        (Owner ?? throw new ObjectDisposedException(nameof(AnalysisScratchCheckpoint))).RetainReader(this);

    internal byte[] Read(AnalysisScratchRecord record, CancellationToken cancellation = default) =>
        (Owner ?? throw new ObjectDisposedException(nameof(AnalysisScratchCheckpoint))).Read(this, record, cancellation);
    public void Dispose()
    {
        // The exchange makes Dispose run only once per instance. The arena reference is released
        // only when the last sharer goes.
        var shared = Interlocked.Exchange(ref _shared, null); if (shared == null) return;
        bool release; lock (shared) release = --shared.References == 0;
        if (release) shared.Owner.Release();
    }
}

internal sealed class AnalysisScratchBudget
{
    /// <summary>
    /// Process-wide root with an 8 GiB limit.
    /// </summary>
    internal static readonly AnalysisScratchBudget Shared = new(8L * 1024 * 1024 * 1024);
    private readonly long _limit; private readonly AnalysisScratchBudget? _parent;
    private readonly AnalysisProfileQuota? _quota;
    private readonly AnalysisResourceQuarantine _quarantine;
    private readonly object _gate = new(); private long _reserved;
    private Exception? _admissionFailure, _releaseFailure;
    internal AnalysisScratchBudget(long limit, AnalysisScratchBudget? parent = null,
        AnalysisProfileQuota? quota = null, AnalysisResourceQuarantine? quarantine = null)
    {
        // A child budget cannot allow more than its parent.
        if (limit is < 1 or > 8L * 1024 * 1024 * 1024 ||
            (parent != null && limit > parent._limit)) throw new ArgumentOutOfRangeException(nameof(limit));
        _limit = limit; _parent = parent; _quota = quota;
        _quarantine = quarantine ?? AnalysisResourceQuarantine.Shared;
    }
    internal void CheckAdmission()
    {
        // After the first quarantine, admission fails permanently for this budget and for any
        // child below it.
        lock (_gate) { if (_admissionFailure is { } failed) throw AnalysisCloseUnconfirmedException.From(failed); _parent?.CheckAdmission(); }
    }
    /// <summary>
    /// Keeps only the first error, and the owner is still handed to the quarantine.
    /// </summary>
    internal void Quarantine(object owner, Exception error) { lock (_gate) _admissionFailure ??= error; _quarantine.Hold(owner); }
    internal long ReservedBytes => Volatile.Read(ref _reserved);
    /// <summary>
    /// Checks its own headroom first, then reserves in the parent, then in the quota. If the quota
    /// refuses or throws, the parent's share is rolled back. With limit 10 and 8 reserved, a
    /// request for 3 fails without touching the parent.
    /// </summary>
    internal bool TryReserve(long bytes)
    {
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        lock (_gate)
        {
            CheckAdmission();
            if (bytes > _limit - _reserved || (_parent != null && !_parent.TryReserve(bytes))) return false;
            bool quotaReserved;
            try { quotaReserved = _quota == null || _quota.TryReserve(bytes); } catch { _parent?.Release(bytes); throw; }
            if (!quotaReserved) { _parent?.Release(bytes); return false; }
            _reserved += bytes; return true;
        }
    }
    /// <summary>
    /// The local count drops only after both quota and parent accept the release. After one
    /// failure, every later release is refused.
    /// </summary>
    internal void Release(long bytes)
    {
        lock (_gate)
        {
            if (bytes < 0 || bytes > _reserved) throw new InvalidOperationException(
                "The private scratch reservation does not belong to this budget.");
            if (_releaseFailure is { } failed) throw AnalysisCloseUnconfirmedException.From(failed);
            try { _quota?.Release(bytes); _parent?.Release(bytes); _reserved -= bytes; }
            catch (Exception releaseFailure)
            {
                _releaseFailure = releaseFailure; Quarantine(this, releaseFailure);
                throw AnalysisCloseUnconfirmedException.From(releaseFailure);
            }
        }
    }
}

/// <summary>Composite publication over one owned store.</summary>
internal sealed record AnalysisScratchCompositePublication(
    AnalysisScratchArena Owner, long Generation, long End,
    AnalysisScratchVectorPublication[] Tables);

/// <summary>Related vectors. Appends are staged; Publish is one composite mutation.</summary>
internal sealed class AnalysisScratchComposite : IDisposable
{
    internal const int MaximumTables = 16;
    private readonly object _gate = new();
    private readonly AnalysisScratchArena _arena;
    private readonly AnalysisScratchVector[] _tables;
    private AnalysisScratchCompositePublication _published;
    private bool _failed, _disposed;
    internal AnalysisScratchComposite(
        AnalysisScratchArena arena, params int[] recordLimits)
    {
        ArgumentNullException.ThrowIfNull(arena);
        ArgumentNullException.ThrowIfNull(recordLimits);
        if (recordLimits.Length is < 1 or > MaximumTables || recordLimits.Any(limit =>
            limit is < 1 or > 10_000_000))
            throw new ArgumentOutOfRangeException(nameof(recordLimits));
        _arena = arena; _tables = new AnalysisScratchVector[recordLimits.Length];
        try
        {
            // The vectors share the arena without owning it, so this composite disposes it exactly
            // once.
            for (int index = 0; index < _tables.Length; index++)
                _tables[index] = new AnalysisScratchVector(
                    arena, recordLimits[index], 2029758,
                    ownsArena: false);
            // Generation 0 describes the empty initial state.
            _published = Publication(0);
        }
        catch
        {
            // Skips slots left null when a constructor threw partway through.
            foreach (var table in _tables) table?.Dispose();
            throw;
        }
    }
    internal bool Failed { get { lock (_gate) return _failed; } }
    /// <summary>
    /// I/O and cancellation failures latch the composite into failure. Argument errors do not.
    /// </summary>
    internal ulong Append(int table, ReadOnlySpan<byte> record, CancellationToken cancellation = default)
    { lock (_gate) { GuardWriter(); CheckTable(table); try { return _tables[table].Append(record, cancellation); } catch (Exception exception) when (exception is IOException or OperationCanceledException) { _failed = true; throw; } } }
    internal byte[] ReadCurrent(int table, ulong id, CancellationToken cancellation = default)
    { lock (_gate) { GuardWriter(); CheckTable(table); return _tables[table].ReadCurrent(id, cancellation); } }
    /// <summary>
    /// Every table is flushed before the next generation is built, and the new publication replaces
    /// the old one only at the end. Any failure latches _failed, so readers keep the last complete
    /// generation.
    /// </summary>
    internal void Publish(CancellationToken cancellation = default)
    { lock (_gate) { GuardWriter(); try { cancellation.ThrowIfCancellationRequested(); foreach (var table in _tables) table.Flush(cancellation);
        var published = Publication(checked(_published.Generation + 1));
        cancellation.ThrowIfCancellationRequested(); _published = published; }
        catch { _failed = true; throw; } } }
    /// <summary>
    /// The committed end is read after the flushes, so it covers every table's data.
    /// </summary>
    private AnalysisScratchCompositePublication Publication(long generation) =>
        new(_arena, generation, _arena.CommittedEnd,
            [.. _tables.Select(table => table.CapturePublication())]);
    internal AnalysisScratchCompositePublication PublishedToken()
    {
        lock (_gate) { ObjectDisposedException.ThrowIf(_disposed, this); return _published; }
    }
    /// <summary>
    /// The publication's end is re-checked against the committed extent while its lease is taken.
    /// </summary>
    internal AnalysisScratchCompositeRevision Acquire(AnalysisScratchCompositePublication publication)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!ReferenceEquals(publication.Owner, _arena))
                throw new InvalidDataException("The publication belongs to another store.");
            return AnalysisScratchCompositeRevision.Open(
                publication, _arena.CapturePublished(publication.End));
        }
    }

    /// <summary>
    /// Opens the latest published generation, not staged appends.
    /// </summary>
    internal AnalysisScratchCompositeRevision AcquireCommitted()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var lease = _arena.CapturePublished(_published.End);
            return AnalysisScratchCompositeRevision.Open(_published, lease);
        }
    }

    private void GuardWriter()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_failed) throw new IOException(
            "The related analysis tables could not be published together. Keep the last complete partial revision.");
    }

    private void CheckTable(int table)
    {
        // The unsigned comparison also rejects negative indexes.
        if ((uint)table >= (uint)_tables.Length) throw new ArgumentOutOfRangeException(nameof(table));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Tables go first, and the arena is disposed even if one of them throws. Open
            // revisions keep the file alive through their leases.
            try { foreach (var table in _tables) table.Dispose(); } finally { _arena.Dispose(); }
        }
    }
}

/// <summary>Open logical revision. Its checkpoint pins shared arena bytes.</summary>
internal sealed class AnalysisScratchCompositeRevision : IDisposable
{
    private readonly object _gate = new();
    private readonly AnalysisScratchCompositePublication _publication;
    private readonly AnalysisScratchCheckpoint _lease;
    private readonly AnalysisScratchVectorCheckpoint[] _tables;
    private bool _disposed;

    private AnalysisScratchCompositeRevision(
        AnalysisScratchCompositePublication publication, AnalysisScratchCheckpoint lease,
        AnalysisScratchVectorCheckpoint[] tables)
    {
        _publication = publication; _lease = lease; _tables = tables;
    }
    internal long Generation => _publication.Generation;
    internal int TableCount => _tables.Length;

    /// <summary>
    /// Takes ownership of the lease. On failure, it disposes the vector checkpoints already opened
    /// and the lease itself.
    /// </summary>
    internal static AnalysisScratchCompositeRevision Open(
        AnalysisScratchCompositePublication publication, AnalysisScratchCheckpoint lease)
    {
        AnalysisScratchVectorCheckpoint[]? tables = null;
        try
        {
            tables = new AnalysisScratchVectorCheckpoint[publication.Tables.Length];
            for (int index = 0; index < tables.Length; index++)
                tables[index] = publication.Tables[index].Open(lease);
            return new AnalysisScratchCompositeRevision(publication, lease, tables);
        }
        catch
        {
            if (tables != null) foreach (var opened in tables) opened?.Dispose();
            lease.Dispose(); throw;
        }
    }

    internal ulong Count(int table)
    {
        lock (_gate) { Guard(table); return _tables[table].Count; }
    }
    internal byte[] Read(int table, ulong id, CancellationToken cancellation = default)
    {
        lock (_gate) { Guard(table); return _tables[table].Read(id, cancellation); }
    }

    /// <summary>
    /// Takes a new arena lease, which counts against the arena's limit of 8.
    /// </summary>
    internal AnalysisScratchCompositeRevision Retain()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return Open(_publication, _lease.RetainReader());
        }
    }

    /// <summary>
    /// Shares this revision's lease, which counts only against that lease's borrow limit.
    /// </summary>
    internal AnalysisScratchCompositeRevision Borrow()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return Open(_publication, _lease.Borrow());
        }
    }

    private void Guard(int table)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if ((uint)table >= (uint)_tables.Length) throw new ArgumentOutOfRangeException(nameof(table));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // The lease is released even if disposing a table checkpoint throws.
            try { foreach (var table in _tables) table.Dispose(); } finally { _lease.Dispose(); }
        }
    }
}
