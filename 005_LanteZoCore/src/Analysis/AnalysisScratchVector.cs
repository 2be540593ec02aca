/*
 * Append-only store of numbered byte records. Records are packed into a 256 * 1024 byte buffer
 * that starts with a 16-byte header and an offset table, and each buffer is written to the arena
 * as one block when it is full or holds 512 records. A paged in-memory directory maps id ranges to
 * arena addresses, and reads binary-search it, validate the loaded block and copy one record out.
 * CapturePublication freezes the committed directory, and a checkpoint pairs that snapshot with an
 * arena lease and reads through the shared cache. A failed flush or an exhausted record limit
 * leaves the vector refusing all further appends, flushes and reads.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace LanteZo.Core.Analysis;

// Fixed directory prefix plus a compact 16-byte block header.
internal sealed class AnalysisScratchVector : IDisposable {
    /// <summary>
    /// The header holds the format in bytes 0–3, the record count in bytes 4–7 and the first id in
    /// bytes 8–15. The 513 offset slots that follow bound up to 512 records: slot k is where record
    /// k starts and slot k+1 is where it ends.
    /// </summary>
    internal const int DirectoryBytes = 16 + (512 + 1) * sizeof(int);
    internal const int MaximumRecordBytes = 256 * 1024 - DirectoryBytes;
    /// <summary>
    /// Each directory page holds this many block entries, and half of this value, 512, caps the
    /// number of records in one block.
    /// </summary>
    internal const int DirectoryPage = 1024;
    internal const int MaximumBlocks = 2_029_758;
    internal const uint Format = 0x31565346;
    private readonly AnalysisScratchArena _arena;
    private readonly int _recordLimit, _blockLimit;
    private readonly bool _ownsArena;
    private readonly object _gate = new();
    private readonly byte[] _buffer = new byte[DirectoryBytes + MaximumRecordBytes];
    private readonly List<AnalysisScratchBlock[]> _directory = [];
    private int _pending, _blocks, _used = DirectoryBytes;
    /// <summary>
    /// Record ids start at 1. _accepted is the last id handed out and _committed is the last id
    /// written to the arena, so any id between them is still in _buffer.
    /// </summary>
    private ulong _accepted, _committed;
    private bool _failed, _disposed;
    private byte[]? _cache;
    private int _cachedBlock = -1;

    internal AnalysisScratchVector(AnalysisScratchArena arena, int recordLimit =
        10_000_000, int blockLimit = MaximumBlocks, bool ownsArena = true) {
        ArgumentNullException.ThrowIfNull(arena);
        if (recordLimit is < 1 or > 50_000_010) throw new ArgumentOutOfRangeException(nameof(recordLimit));
        if (blockLimit is < 1 or > MaximumBlocks) throw new ArgumentOutOfRangeException(nameof(blockLimit));
        _arena = arena; _recordLimit = recordLimit; _blockLimit = blockLimit; _ownsArena = ownsArena; ResetBuffer();
    }
    internal ulong AcceptedCount { get { lock (_gate) return _accepted; } }
    internal ulong CommittedCount { get { lock (_gate) return _committed; } }
    internal bool Failed { get { lock (_gate) return _failed; } }
    internal ulong Append(ReadOnlySpan<byte> record, CancellationToken cancellation = default) {
        if (record.Length > MaximumRecordBytes) throw new ArgumentOutOfRangeException(nameof(record));
        lock (_gate) {
            Guard(); cancellation.ThrowIfCancellationRequested();
            // Reaching the record limit also poisons the vector, so later calls fail in Guard.
            if (_accepted >= (ulong)_recordLimit) { _failed = true; throw new IOException("The indexed analysis record limit was reached. Keep the partial result."); }
            // A record that would not fit forces a flush first. After the reset it always fits,
            // because an empty buffer has MaximumRecordBytes free.
            if (_pending == DirectoryPage / 2 || record.Length > _buffer.Length - _used) FlushCore(cancellation);
            record.CopyTo(_buffer.AsSpan(_used));
            _used += record.Length; _pending++;
            // Slot _pending now holds this record's end. For example, a first record of 10 bytes
            // writes 2078 into slot 1, while slot 0 keeps 2068.
            BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(16 + _pending * sizeof(int)), _used);
            return ++_accepted;
        }
    }
    internal void Flush(CancellationToken cancellation = default) { lock (_gate) { Guard(); cancellation.ThrowIfCancellationRequested(); FlushCore(cancellation); } }
    private void FlushCore(CancellationToken cancellation) {
        if (_pending == 0) return;
        // Any exception, including the block-limit one thrown inside this try, sets _failed before
        // rethrowing, so a single failed flush ends writing.
        try {
            if (_blocks >= _blockLimit) throw new IOException("The indexed analysis block-directory limit was reached. Keep the partial result.");
            // A new page is added when the block index crosses a page boundary; for example, block
            // 1024 opens page 1.
            if (_blocks / DirectoryPage == _directory.Count) _directory.Add(new AnalysisScratchBlock[DirectoryPage]);
            BinaryPrimitives.WriteUInt32LittleEndian(_buffer, Format);
            BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(4), _pending);
            BinaryPrimitives.WriteUInt64LittleEndian(_buffer.AsSpan(8), _committed + 1);
            // Only the used prefix is written. The directory entry and the counters change only
            // after the arena accepts the block.
            var address = _arena.Append(_buffer.AsSpan(.._used), cancellation);
            _directory[_blocks / DirectoryPage][_blocks % DirectoryPage] = new(_committed + 1, _pending, address);
            _blocks++; _committed += (ulong)_pending; ResetBuffer();
        } catch { _failed = true; throw; }
    }
    private void ResetBuffer() {
        // Clearing the header and offset table, then setting slot 0 to DirectoryBytes, marks where
        // the next block's first record starts.
        _buffer.AsSpan(0, DirectoryBytes).Clear(); _used = DirectoryBytes; _pending = 0;
        BinaryPrimitives.WriteInt32LittleEndian(_buffer.AsSpan(16), DirectoryBytes);
    }
    private void Guard() { ObjectDisposedException.ThrowIf(_disposed, this); if (_failed) throw new IOException("The indexed analysis store cannot accept more records. Keep its last published partial result."); }

    internal byte[] ReadCurrent(ulong id, CancellationToken cancellation = default) {
        lock (_gate) {
            Guard(); cancellation.ThrowIfCancellationRequested();
            if (id is 0 || id > _accepted) throw new ArgumentOutOfRangeException(nameof(id));
            // Ids past _committed are still in _buffer, and their row is their distance from the
            // last committed id. For example, with 1000 committed, id 1003 is row 2.
            if (id > _committed) return AnalysisScratchBlockReader.Extract(_buffer, checked((int)(id - _committed - 1)));
            var locatedBlock = AnalysisScratchBlockReader.Find(_directory, _blocks, id);
            var loaded = _directory[locatedBlock / DirectoryPage][locatedBlock % DirectoryPage];
            // Only the most recently loaded block is kept, so consecutive reads within one block
            // go to the arena once.
            if (_cachedBlock != locatedBlock) {
                var bytes = _arena.ReadCommitted(loaded.Address, cancellation);
                AnalysisScratchBlockReader.Validate(bytes, loaded);
                _cache = bytes; _cachedBlock = locatedBlock;
            }
            return AnalysisScratchBlockReader.Extract(_cache!, checked((int)(id - loaded.First)));
        }
    }
    internal AnalysisScratchVectorCheckpoint CaptureCommitted() {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The publication is taken before the arena checkpoint, and Open rejects a checkpoint
            // that ends before the last published block. The nested lock in CapturePublication
            // re-enters the same monitor.
            var publication = CapturePublication();
            using var checkpoint = _arena.Capture();
            return publication.Open(checkpoint);
        }
    }
    internal AnalysisScratchVectorPublication CapturePublication() {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // This is the number of pages, rounded up: for example, 2500 blocks give 3 pages, and
            // the last page has 452 used entries.
            var segments = (_blocks + DirectoryPage - 1) / DirectoryPage;
            var directory = new AnalysisScratchBlock[segments][];
            for (var earlier = 0; earlier < segments; earlier++) {
                var used = Math.Min(DirectoryPage, _blocks - earlier * DirectoryPage);
                // Full pages get no further writes, so they are shared. The partial last page is
                // copied so that later flushes do not show through the snapshot.
                directory[earlier] = used == DirectoryPage ? _directory[earlier] : [.. _directory[earlier].AsSpan(0, used)];
            }
            // This is the arena end of the last written block, or 0 when no block exists yet.
            var requiredEnd = _blocks == 0 ? 0 : AnalysisScratchArena.RecordEnd(_directory[(_blocks - 1) / DirectoryPage][(_blocks - 1) % DirectoryPage].Address);
            return new(_arena, directory, _blocks, _committed, requiredEnd);
        }
    }
    /// <summary>
    /// Dispose is idempotent. Clearing the list does not touch page arrays already shared with
    /// publications, and the arena is disposed only when this vector owns it.
    /// </summary>
    public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; _cache = null; _directory.Clear(); if (_ownsArena) _arena.Dispose(); } }
}
/// <summary>
/// A block covers ids First through First + Count - 1, stored at Address in the arena.
/// </summary>
internal readonly record struct AnalysisScratchBlock(ulong First, int Count, AnalysisScratchRecord Address);
internal sealed class AnalysisScratchVectorPublication {
    private AnalysisScratchArena _arena;
    private AnalysisScratchBlock[][] _directory;
    private int _blocks;
    private readonly ulong _count;
    private long _requiredEnd;
    public AnalysisScratchVectorPublication(AnalysisScratchArena arena, AnalysisScratchBlock[][] directory, int blocks, ulong count, long requiredEnd) {
        _arena = arena; _directory = directory; _blocks = blocks; _count = count; _requiredEnd = requiredEnd;
    }
    internal ulong Count => _count;
    internal AnalysisScratchVectorCheckpoint Open(AnalysisScratchCheckpoint checkpoint) {
        if (!_arena.Owns(checkpoint) || checkpoint.End < _requiredEnd) throw new InvalidDataException("The record table does not belong to this committed scratch revision.");
        var reader = checkpoint.Borrow();
        // If the checkpoint cannot be built, the borrowed reader is released here, since nothing
        // else holds it.
        try { return new(reader, _directory, _blocks, _count); } catch { reader.Dispose(); throw; }
    }
}

internal sealed class AnalysisScratchVectorCheckpoint : IDisposable {
    private readonly AnalysisScratchCheckpoint _lease;
    private AnalysisScratchBlock[][] _directory;
    internal ulong Count { get; }
    private readonly object _gate = new();
    /// <summary>
    /// Every checkpoint, including each one from Retain, has its own owner, so equal block indexes
    /// from different views never collide in the shared cache.
    /// </summary>
    private readonly AnalysisScratchReadCache.Owner _cacheOwner = new();
    private readonly int _blocks;
    private bool _disposed;
    internal AnalysisScratchVectorCheckpoint(AnalysisScratchCheckpoint lease, AnalysisScratchBlock[][] directory, int blocks, ulong count) { _lease = lease; _directory = directory; _blocks = blocks; Count = count; }
    internal AnalysisScratchVectorCheckpoint Retain() {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The new view gets its own reader and cache owner but shares the same directory
            // pages.
            var reader = _lease.RetainReader(); try { return new(reader, _directory, _blocks, Count); } catch { reader.Dispose(); throw; } }
    }

    internal byte[] Read(ulong id, CancellationToken cancellation = default) {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            cancellation.ThrowIfCancellationRequested();
            if (id is 0 || id > Count) throw new ArgumentOutOfRangeException(nameof(id));
            var block = AnalysisScratchBlockReader.Find(_directory, _blocks, id);
            var loaded = _directory[block / AnalysisScratchVector.DirectoryPage][block % AnalysisScratchVector.DirectoryPage];
            // On a miss, the block is read through the lease, validated and stored, so cached
            // bytes have already passed Validate.
            if (!AnalysisScratchReadCache.Shared.TryGet(_cacheOwner, block, out var bytes)) {
                bytes = _lease.Read(loaded.Address, cancellation);
                AnalysisScratchBlockReader.Validate(bytes, loaded);
                AnalysisScratchReadCache.Shared.Put(_cacheOwner, block, bytes);
            }
            return AnalysisScratchBlockReader.Extract(bytes, checked((int)(id - loaded.First)));
        }
    }
    public void Dispose() {
        lock (_gate) {
            if (_disposed) return;
            _disposed = true;
            // Dropping this view's cache entries before releasing the lease leaves no cached bytes
            // tied to a released reader.
            AnalysisScratchReadCache.Shared.RemoveOwner(_cacheOwner);
            _directory = [];
            _lease.Dispose();
        }
    }
}
internal static class AnalysisScratchBlockReader {
    /// <summary>
    /// Binary search over block indexes 0 to blocks - 1 for the block whose range contains id; the
    /// test on id - First avoids overflow in First + Count. For example, with blocks starting at 1,
    /// 513 and 1025, id 600 lands in index 1. An id in no block, or zero blocks, throws.
    /// </summary>
    internal static int Find(IReadOnlyList<AnalysisScratchBlock[]> directory, int blocks, ulong id) {
        var low = 0; var high = blocks - 1;
        while (low <= high) {
            var middle = low + (high - low) / 2;
            var block = directory[middle / AnalysisScratchVector.DirectoryPage][middle % AnalysisScratchVector.DirectoryPage];
            if (id < block.First) high = middle - 1;
            else if (id - block.First >= (ulong)block.Count) low = middle + 1;
            else return middle;
        }
        throw new InvalidDataException("The indexed analysis directory does not contain this observation.");
    }
    internal static byte[] Extract(byte[] bytes, int row) {
        // Row k spans offset slots k and k+1. For example, slots 2068, 2078 and 2100 make row 1
        // the 22 bytes starting at 2078, returned as a copy.
        var first = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(16 + row * 4));
        var next = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(16 + (row + 1) * 4));
        return bytes.AsSpan(first, next - first).ToArray();
    }
    internal static void Validate(byte[] bytes, AnalysisScratchBlock block) {
        // A block must fit in one full buffer and hold 1 to 512 records, so the offset table stays
        // inside DirectoryBytes. Its format, count and first id must also match the directory
        // entry.
        if (bytes.Length < AnalysisScratchVector.DirectoryBytes || bytes.Length > AnalysisScratchVector.DirectoryBytes + AnalysisScratchVector.MaximumRecordBytes
            || block.Count is < 1 or > 512
            || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != AnalysisScratchVector.Format
            || BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4)) != block.Count
            || BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(8)) != block.First)
            throw new InvalidDataException("The indexed analysis block header is invalid.");
        // Offsets must never decrease, must start at DirectoryBytes and must end at the block
        // length, so every slice Extract takes stays within the array.
        var previous = AnalysisScratchVector.DirectoryBytes;
        for (var row = 0; row <= block.Count; row++) {
            var offset = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(16 + row * 4));
            if (offset < previous || offset > bytes.Length || row == 0 && offset != AnalysisScratchVector.DirectoryBytes || row == block.Count && offset != bytes.Length)
                throw new InvalidDataException("The indexed analysis record extent is invalid.");
            previous = offset;
        }
    }
}
