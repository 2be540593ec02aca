/*
 * Builds a read-only table of per-path byte, file and missing-measurement totals from an indexed
 * graph, and answers single-path lookups and paged child listings from it. BuildAsync walks each
 * root of the graph depth-first in short slices on the IO scheduler. It writes one fixed 94-byte
 * row per path in post-order, so a folder's row is written only after its subtree sums are
 * complete. After sealing the rows it sorts them three ways: by id, and by parent with children
 * ordered by size or by file count. The finished State holds the rows, sorted indexes and retained
 * graph, belongs to the hierarchy, and is released through DisposeAsync.
 */
namespace LanteZo.Core.Analysis;

using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using LanteZo.Core.Threading;

/// Immutable optimized logical folder hierarchy with preserved unique paths.
public sealed class AnalysisLogicalHierarchy : IAsyncDisposable
{
    /// <summary>
    /// At most two builds run at once across all instances; each build waits here and releases in
    /// its outermost finally.
    /// </summary>
    private static readonly SemaphoreSlim Builds = new SemaphoreSlim(2, 2);
    /// <summary>
    /// Runs every query against the built State on the IO scheduler, and disposing it frees the
    /// rows, indexes and graph.
    /// </summary>
    private readonly AnalysisOwnedDatasetIo<State> _owned;
    public AnalysisDatasetDescriptor Descriptor { get; }
    public AnalysisLogicalTotals Totals { get; }

    private AnalysisLogicalHierarchy(State state, AnalysisDatasetDescriptor descriptor,
        DeviceIoScheduler io, AnalysisIoDevices device)
    {
        Descriptor = descriptor;
        // Exported once from the summed root subtrees, so it does not change for the life of the
        // hierarchy.
        Totals = state.Total.Export();
        _owned = new AnalysisOwnedDatasetIo<State>(state, io, device);
    }

    internal static async Task<AnalysisLogicalHierarchy> BuildAsync(AnalysisIndexedGraphReader source,
        AnalysisDatasetDescriptor descriptor, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        await Builds.WaitAsync(cancellation).ConfigureAwait(false);
        State? state = null;
        try
        {
            state = await AnalysisIo.Run(io, device, _ => State.Create(source), cancellation)
                .ConfigureAwait(false);
            // Each slice stops after 512 steps, once the summed work estimate reaches 262144, or
            // after 20 ms, and the loop schedules new slices until the walk is finished.
            while (!state.Finished)
            {
                _ = await AnalysisIo.Run(io, device, token =>
                {
                    int budget = 0;
                    long work = 0;
                    var timer = Stopwatch.StartNew();
                    while (!state.Finished && budget++ < 512 && work < 262144)
                    {
                        token.ThrowIfCancellationRequested();
                        // Step returns a work estimate: 128 for writing a row, 512 plus name and
                        // object sizes for entering a path.
                        work += state.Step(token);
                        if (timer.ElapsedMilliseconds >= 20) break;
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            _ = await AnalysisIo.Run(io, device, token =>
            {
                // Fails unless the walk wrote one row per path, so the sorts below never see a
                // partial table.
                state.SealRows(token);
                return true;
            }, cancellation).ConfigureAwait(false);
            // Kind 0 keys rows by id, kind 1 by parent then descending bytes, kind 2 by parent
            // then descending file count. The positions in Indexes follow these kinds, and
            // ReadAsync and ReadChildrenAsync depend on that order.
            for (int kind = 0; kind < 3; kind++)
            {
                using var rows = state.Entries(kind, cancellation).GetEnumerator();
                AnalysisSortedIndex index = await AnalysisExternalSort.BuildSparseAsync(state.Workspace, io,
                    device, rows, cancellation).ConfigureAwait(false);
                try
                {
                    _ = await AnalysisIo.Run(io, device, _ =>
                    {
                        // The acquired reader is kept, while the finally below releases the
                        // scratch index even if acquiring fails.
                        state.Indexes.Add(index.Acquire());
                        return true;
                    }, cancellation).ConfigureAwait(false);
                }
                finally { await AnalysisIo.ReleaseScratchAsync(io, device, index).ConfigureAwait(false); }
            }
            _ = await AnalysisIo.Run(io, device, _ =>
            {
                // The scratch workspace is only needed for sorting, so it is dropped before the
                // hierarchy is handed out.
                state.Workspace!.Dispose();
                state.Workspace = null;
                return true;
            }, cancellation).ConfigureAwait(false);
            var result = new AnalysisLogicalHierarchy(state, descriptor, io, device);
            // Clearing state passes ownership to the result so the finally does not release it.
            // Any earlier failure or cancellation leaves state set, and the partial build is
            // released there.
            state = null;
            return result;
        }
        finally
        {
            try { if (state != null) await AnalysisIo.ReleaseScratchAsync(io, device, state).ConfigureAwait(false); }
            finally { Builds.Release(); }
        }
    }

    public Task<AnalysisLogicalHierarchyRow> ReadAsync(ulong path, CancellationToken cancellation = default)
        => _owned.RunAsync(
        (state, token) =>
        {
            // The returned row is discarded here.
            state.Graph.PathRow(path, token);
            // The id index holds one 8-byte key per path, so any count other than one means the
            // rows and the graph disagree.
            var range = state.Indexes[0].FindRange(Key(path), token);
            if (range.Count != 1) throw Invalid();
            return state.Read(state.Indexes[0].Read(range.First, token).Value, token);
        }, cancellation);

    public Task<AnalysisDatasetPage<AnalysisLogicalHierarchyRow>> ReadChildrenAsync(
        ulong parent, AnalysisLogicalSort sort, ulong offset = 0, int maximum = 256,
        CancellationToken cancellation = default) => _owned.RunAsync(
        (state, token) =>
        {
            if (!Enum.IsDefined(sort) || maximum is < 1 or > 512)
                throw new ArgumentOutOfRangeException(nameof(parent));
            state.Graph.RequireParent(parent, token);
            // The sort value plus one picks the index, which skips the id index at position 0.
            AnalysisSortedIndexReader index = state.Indexes[(int)sort + 1];
            // Child keys begin with the parent's 8-byte key, so this prefix range covers exactly
            // that parent's children in the chosen order. An offset equal to the count gives an
            // empty page.
            AnalysisIndexRange range = index.PrefixRange(Key(parent), token);
            if (offset > range.Count) throw new ArgumentOutOfRangeException(nameof(offset));
            var builder = ImmutableArray.CreateBuilder<AnalysisLogicalHierarchyRow>();
            long budget = 0;
            while (offset + (ulong)builder.Count < range.Count && builder.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                AnalysisLogicalHierarchyRow row = state.Read(index.Read(range.First + offset +
                    (ulong)builder.Count, token).Value, token);
                // Estimates the row's memory, e.g. a 10-char name, 10-byte raw name and 5-char
                // root id with no object id or identity cost 512+20+10+10 = 552.
                long cost = 512 + row.Path.Name.Length * 2L + row.Path.RawName.Length +
                    row.Path.RootId.Length * 2L + (row.Path.ObjectId?.Length ?? 0) * 2L +
                    (row.Path.ObservedIdentity?.Length ?? 0) * 2L;
                // A single row above 256 KiB (262144) counts as corrupt. Otherwise the page stops
                // before the row that would push the total past 256 KiB, so a page with offset
                // below the count always holds at least one row.
                if (cost > 256 << 10) throw Invalid();
                if (cost > (256 << 10) - budget) break;
                builder.Add(row); budget += cost;
            }
            return new AnalysisDatasetPage<AnalysisLogicalHierarchyRow>(offset, range.Count,
                builder.ToImmutable());
        }, cancellation);

    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    /// <summary>
    /// Big-endian so that byte-wise key order matches the numeric order of the value.
    /// </summary>
    private static byte[] Key(ulong value)
    {
        byte[] bytes = new byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
        return bytes;
    }

    /// <summary>
    /// Layout: marker at 0, id at 4, parent at 12, 16-byte bytes total at 20, file count at 36, six
    /// missing counts at 44 to 91, incomplete flag at 92, zero byte at 93.
    /// </summary>
    private static byte[] Encode(Frame frame)
    {
        byte[] bytes = new byte[94];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, 0x3148_4C41);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(4), frame.Id);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(12), frame.Parent);
        Write128(bytes.AsSpan(20), frame.Amount.Bytes);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(36), frame.Amount.Files);
        for (int index = 0; index < 6; index++)
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(44 + index * 8), frame.Amount.Missing[index]);
        bytes[92] = (byte)(frame.Incomplete ? 1 : 0);
        return bytes;
    }

    /// <summary>
    /// The returned frame has an empty child range and is only used for its id, parent, totals and
    /// flag, never for walking.
    /// </summary>
    private static Frame Decode(byte[] bytes)
    {
        if (bytes.Length != 94 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 0x3148_4C41 ||
            bytes[92] > 1 || bytes[93] != 0) throw Invalid();
        ulong id = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(4));
        ulong parent = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(12));
        // A zero id or a path that is its own parent is rejected.
        if (id == 0 || parent == id) throw Invalid();
        var frame = new Frame(id, parent, default, bytes[92] != 0);
        frame.Amount.Bytes = Read128(bytes.AsSpan(20));
        frame.Amount.Files = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(36));
        // Sums are checked so oversized missing counts throw instead of wrapping.
        if (frame.Amount.Files > 10_000_000UL) throw Invalid();
        ulong missing = 0;
        for (int index = 0; index < 6; index++)
        {
            frame.Amount.Missing[index] = BinaryPrimitives.ReadUInt64LittleEndian(
                bytes.AsSpan(44 + index * 8));
            missing = checked(missing + frame.Amount.Missing[index]);
        }
        // Each file adds to at most one missing slot, so the missing sum can never exceed the file
        // count. Slot 0 must stay empty.
        if (frame.Amount.Missing[0] != 0 || missing > frame.Amount.Files) throw Invalid();
        return frame;
    }

    /// <summary>
    /// The high half is written first so that 16-byte values compare byte-wise in numeric order,
    /// which the size sort keys need.
    /// </summary>
    private static void Write128(Span<byte> bytes, UInt128 value)
    {
        BinaryPrimitives.WriteUInt64BigEndian(bytes, (ulong)(value >> 64));
        BinaryPrimitives.WriteUInt64BigEndian(bytes[8..], (ulong)value);
    }

    private static UInt128 Read128(ReadOnlySpan<byte> bytes) =>
        ((UInt128)BinaryPrimitives.ReadUInt64BigEndian(bytes) << 64) |
        BinaryPrimitives.ReadUInt64BigEndian(bytes[8..]);
    private static InvalidDataException Invalid() => new InvalidDataException(
        "Invalid logical hierarchy structure.");

    /// <summary>
    /// Subtree totals for one path. Additions are checked, so an overflow throws OverflowException
    /// instead of wrapping.
    /// </summary>
    private sealed class Amount
    {
        internal UInt128 Bytes;
        internal ulong Files;
        internal readonly ulong[] Missing = new ulong[6];
        internal void Add(Amount other)
        {
            Bytes = checked(Bytes + other.Bytes);
            Files = checked(Files + other.Files);
            for (int index = 0; index < Missing.Length; index++)
                Missing[index] = checked(Missing[index] + other.Missing[index]);
        }

        /// <summary>
        /// Only nonzero slots 1 to 5 are exported, each keyed by that slot cast to
        /// MeasurementState.
        /// </summary>
        internal AnalysisLogicalTotals Export() => new(Bytes, Files,
            Enumerable.Range(1, 5).Where(index => Missing[index] != 0)
                .ToImmutableDictionary(index => (MeasurementState)index, index => Missing[index]));
    }

    /// <summary>
    /// A path on the walk stack. Next is the position of the next child to enter within Children.
    /// </summary>
    private sealed class Frame
    {
        internal readonly ulong Id, Parent;
        internal readonly AnalysisIndexRange Children;
        internal ulong Next;
        internal readonly bool Incomplete;
        internal readonly Amount Amount = new();
        public Frame(ulong id, ulong parent, AnalysisIndexRange children, bool incomplete)
        { Id = id; Parent = parent; Children = children; Incomplete = incomplete; }
    }

    /// <summary>
    /// Holds the depth-first walk, the row vector it writes, and later the sorted indexes. It owns
    /// the retained graph and the workspace until disposed.
    /// </summary>
    private sealed class State : IAnalysisScratchOwned
    {
        internal readonly AnalysisIndexedGraphReader Graph;
        internal AnalysisScratchWorkspace? Workspace;
        private AnalysisScratchVector? _writer;
        private AnalysisScratchVectorCheckpoint? _rows;
        /// <summary>
        /// Index of the next graph root to walk.
        /// </summary>
        private int _root;
        /// <summary>
        /// Rows written so far, checked against the graph's path count when sealing.
        /// </summary>
        private ulong _visited;
        internal bool Finished;
        private readonly Stack<Frame> _pending = new();
        internal readonly Amount Total = new();
        internal readonly List<AnalysisSortedIndexReader> Indexes = new();
        private State(AnalysisIndexedGraphReader graph, AnalysisScratchWorkspace workspace,
            AnalysisScratchVector rows) { Graph = graph; Workspace = workspace; _writer = rows; }

        internal static State Create(AnalysisIndexedGraphReader source)
        {
            AnalysisIndexedGraphReader retained = source.Retain();
            AnalysisScratchWorkspace? workspace = null;
            AnalysisScratchArena? arena = null;
            AnalysisScratchVector? rows = null;
            try
            {
                workspace = retained.BorrowWorkspace();
                arena = workspace.CreateArena();
                rows = new AnalysisScratchVector(arena, 10_000_000, 2_029_758, true);
                // After this point the catch below does not dispose the arena separately.
                arena = null;
                return new State(retained, workspace, rows);
            }
            catch
            {
                // Cleanup runs in reverse order of acquisition, with nested finally blocks so each
                // dispose is tried, then the original exception is rethrown.
                try { rows?.Dispose(); arena?.Dispose(); }
                finally { try { workspace?.Dispose(); } finally { retained.Dispose(); } }
                throw;
            }
        }

        internal long Step(CancellationToken token)
        {
            if (_pending.Count == 0)
            {
                // All roots are walked when the root index reaches the header's root count.
                if (_root == (int)Graph.Header.Roots.Length) { Finished = true; return 1; }
                int rootIndex = _root++;
                AnalysisIndexRange roots = Graph.TraversalChildren(rootIndex, 0, token);
                // A root may have at most one top-level path under parent id 0, and a root with
                // none is skipped.
                if (roots.Count > 1) throw Invalid();
                if (roots.Count == 0) return 1;
                return Push(Graph.ReadIndex(8, roots.First, token).Value, token);
            }
            Frame parent = _pending.Peek();
            // Enters the next unvisited child before the parent is finished, which gives
            // post-order output.
            if (parent.Next < parent.Children.Count)
            {
                ulong child = Graph.ReadIndex(8, parent.Children.First + parent.Next++, token).Value;
                return Push(child, token);
            }
            // All children are done, so the frame's totals are complete and it can be written.
            _pending.Pop();
            _writer!.Append(Encode(parent), token);
            _visited++;
            // Top-level paths add to the global total, and others add to the frame now on top,
            // which is their parent.
            if (_pending.Count == 0) Total.Add(parent.Amount);
            else _pending.Peek().Amount.Add(parent.Amount);
            return 128;
        }

        private long Push(ulong row, CancellationToken token)
        {
            AnalysisIndexedPathRecord record = Graph.ReadPathRowRecord(row, token);
            AnalysisNode metadata = record.Node;
            ulong id = metadata.Id;
            // The check runs before the push, so the stack can reach 257 frames.
            if (_pending.Count > 256) throw Invalid();
            AnalysisIndexRange children = metadata.Kind == AnalysisKind.Folder
                ? Graph.TraversalChildren(record.RootIndex, id, token) : default;
            var frame = new Frame(id, metadata.ParentId, children,
                metadata.IncludedByPolicy && metadata.Kind == AnalysisKind.Folder &&
                Graph.Header.Coverage != NamespaceCoverage.Complete);
            long cost = 512 + metadata.Name.Length * 2L + metadata.RawName.Length;
            if (metadata.Kind == AnalysisKind.File && metadata.IncludedByPolicy)
            {
                frame.Amount.Files = 1;
                // An included file counts once and takes its size from its object, which must
                // match exactly one entry in graph index 1.
                AnalysisIndexRange range = Graph.Find(1, AnalysisGraphKeys.Text(metadata.ObjectId), false, token);
                if (range.Count != 1) throw Invalid();
                AnalysisObject recorded = Graph.ReadObject(Graph.ReadIndex(1, range.First, token).Value, token);
                if (recorded.LogicalLength.IsKnown) frame.Amount.Bytes = recorded.LogicalLength.Value.Value;
                else frame.Amount.Missing[(int)recorded.LogicalLength.State]++;
                cost += 512 + recorded.Id.Length * 2L + (recorded.VerifiedIdentity?.Length ?? 0) * 2L +
                    (recorded.VersionEvidence?.Length ?? 0) * 2L;
            }
            _pending.Push(frame);
            return cost;
        }

        internal void SealRows(CancellationToken token)
        {
            // Fails unless the walk finished and wrote exactly as many rows as the graph has
            // paths.
            if (!Finished || _visited != Graph.Count(AnalysisIndexedGraph.Paths)) throw Invalid();
            _writer!.Flush(token);
            _rows = _writer.CaptureCommitted();
            _writer.Dispose();
            _writer = null;
        }

        internal IEnumerable<AnalysisSortInput> Entries(int kind, CancellationToken token)
        {
            // Row numbers start at 1, and each entry's value is the row number so index hits can
            // be read back directly.
            for (ulong row = 1; row <= _rows!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                Frame f = Decode(_rows.Read(row, token));
                byte[] key;
                if (kind == 0) key = Key(f.Id);
                else if (kind == 1)
                {
                    key = new byte[33];
                    Key(f.Parent).CopyTo(key, 0);
                    // Rows with zero bytes but some missing measurement get flag 1, so among
                    // siblings they sort after every row with flag 0.
                    key[8] = f.Amount.Missing.Skip(1).Any(n => n != 0) && f.Amount.Bytes == 0 ? (byte)1 : (byte)0;
                    // Subtracting from the maximum puts larger sizes first, e.g. 100 bytes sorts
                    // before 10 bytes; the trailing id breaks ties.
                    Write128(key.AsSpan(9), UInt128.MaxValue - f.Amount.Bytes);
                    Key(f.Id).CopyTo(key, 25);
                }
                else
                {
                    key = new byte[24];
                    Key(f.Parent).CopyTo(key, 0);
                    // Same descending trick for file counts, followed by the id as a tiebreaker.
                    BinaryPrimitives.WriteUInt64BigEndian(key.AsSpan(8), ulong.MaxValue - f.Amount.Files);
                    Key(f.Id).CopyTo(key, 16);
                }
                yield return new AnalysisSortInput(new AnalysisSortEntry(key, row), 128);
            }
        }

        internal AnalysisLogicalHierarchyRow Read(ulong row, CancellationToken token)
        {
            Frame frame = Decode(_rows!.Read(row, token));
            AnalysisNode node = Graph.ReadPath(frame.Id, token);
            // The stored parent must still match the graph's node, or the row is treated as
            // corrupt.
            if (node.ParentId != frame.Parent) throw Invalid();
            return new AnalysisLogicalHierarchyRow(AnalysisPathMetadata.From(node), frame.Amount.Export(),
                frame.Incomplete);
        }

        public void Dispose()
        {
            try
            {
                // Readers, writer and rows go first; the nested finally blocks then release the
                // workspace and graph even if an earlier dispose throws.
                foreach (AnalysisSortedIndexReader index in Indexes) index.Dispose();
                _writer?.Dispose();
                _rows?.Dispose();
            }
            finally { try { Workspace?.Dispose(); } finally { Graph.Dispose(); } }
        }
    }
}
