/*
 * Bounded least-recently-used cache of block byte arrays shared across owners and keyed by owner
 * instance plus block index. Put charges each array its length plus a fixed reservation, then
 * evicts from the cold end until the new entry fits under both the byte limit and the entry cap.
 * TryGet moves a hit to the warm end, and RemoveOwner drops all of one owner's entries. One lock
 * guards the dictionary, the recency list and the running total.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanteZo.Core.Analysis;

// Cross-owner cache. Entry accounting includes every byte array plus record bookkeeping.
internal sealed class AnalysisScratchReadCache {
    internal const long MaximumBytes = 32L * 1024 * 1024;
    internal const int MaximumEntries = 512;
    internal const int EntryReservation = 256;
    internal static readonly AnalysisScratchReadCache Shared = new(MaximumBytes);
    private readonly object _gate = new();
    private readonly Dictionary<Key, LinkedListNode<Entry>> _entries = [];
    private readonly LinkedList<Entry> _recent = [];
    private readonly long _limit;
    private long _reserved;

    internal AnalysisScratchReadCache(long limit) {
        // Requiring more than one reservation leaves room for at least one entry holding a single
        // byte.
        if (limit <= EntryReservation || limit > MaximumBytes) throw new ArgumentOutOfRangeException(nameof(limit));
        _limit = limit;
    }

    internal (long reserved, int entries) Snapshot { get { lock (_gate) return (_reserved, _entries.Count); } }
    internal bool TryGet(Owner owner, int block, out byte[] bytes) {
        ArgumentNullException.ThrowIfNull(owner);
        if (block < 0) throw new ArgumentOutOfRangeException(nameof(block));
        lock (_gate) {
            if (!_entries.TryGetValue(new(owner, block), out var node)) { bytes = []; return false; }
            _recent.Remove(node);
            _recent.AddFirst(node);
            bytes = node.Value.Bytes;
            return true;
        }
    }

    internal void Put(Owner owner, int block, byte[] bytes) {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(bytes);
        if (block < 0 || bytes.Length is < 1 or > AnalysisScratchVector.DirectoryBytes + AnalysisScratchVector.MaximumRecordBytes) throw new ArgumentOutOfRangeException(nameof(block));
        long cost = EntryReservation + bytes.Length;
        // An entry costing more than the whole limit is skipped without error. Because cost never
        // exceeds the limit, an empty cache always passes the byte test, so the eviction loop
        // below never reaches an empty list.
        if (cost > _limit) return;
        LinkedListNode<Entry> added = new(new(new(owner, block), bytes, cost));
        lock (_gate) {
            // Replacing a key releases the old entry's reservation first, so it is not counted
            // twice.
            if (_entries.TryGetValue(added.Value.Key, out var old)) Remove(old);
            while (_reserved > _limit - cost || _entries.Count >= MaximumEntries) Remove(_recent.Last!);
            _entries.Add(added.Value.Key, added);
            _recent.AddFirst(added);
            _reserved += cost;
        }
    }

    internal void RemoveOwner(Owner owner) {
        lock (_gate) for (var node = _recent.First; node is not null;) {
            // The next node is read before removal because removing detaches the current node.
            var next = node.Next;
            if (ReferenceEquals(node.Value.Key.Owner, owner)) Remove(node);
            node = next;
        }
    }
    private void Remove(LinkedListNode<Entry> node) {
        _entries.Remove(node.Value.Key);
        _recent.Remove(node);
        _reserved -= node.Value.Reservation;
    }

    internal sealed class Owner;
    private readonly record struct Key(Owner Owner, int Block);
    private sealed record Entry(Key Key, byte[] Bytes, long Reservation);
}
