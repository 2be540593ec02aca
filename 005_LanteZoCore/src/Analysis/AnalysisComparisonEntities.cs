/*
 * Groups the path rows of an indexed graph into accounting entities, one per entity key, and
 * stores each entity as a fixed 56-byte row in a scratch vector. Sorted indexes map keys to path
 * rows and path rows back to entity numbers. BuildAsync sets the order: the members index, an
 * optional charges index, the Step state machine that walks each key group and appends one row,
 * Seal, the assignments index, then FinishBuild. After that the State goes into an owned dataset
 * wrapper whose query methods page and look up against the sealed rows and indexes. A static
 * counter allows at most two States to hold a slot at once, and each State's Dispose gives its
 * slot back.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>Bounded immutable source relationships plus an owned indexed entity-to-path membership file</summary>
internal sealed class AnalysisComparisonEntities : IAsyncDisposable
{
    /// <summary>
    /// Holds the State from construction on; every query and UseAsync runs through it, and
    /// DisposeAsync releases it.
    /// </summary>
    private readonly AnalysisOwnedDatasetIo<State> _owned;
    /// <summary>
    /// True only when no State holds a slot, so both of the two slots are free for a comparison
    /// pair.
    /// </summary>
    internal static bool HasCapacityForPair => Volatile.Read(ref s_active) is 0;
    internal AnalysisDatasetDescriptor Descriptor { get; }
    internal AnalysisMetric Metric { get; }
    internal AnalysisTotals Totals { get; }
    internal ulong Count { get; }
    /// <summary>
    /// Hands the sealed State to a caller through the owned wrapper, so other code can read its
    /// indexes directly.
    /// </summary>
    internal Task<T> UseAsync<T>(Func<State, Task<T>> use) => _owned.UseAsync(use);

    /// <summary>
    /// State.Count reads the rows that only Seal sets, so this constructor may only receive a State
    /// that BuildAsync has sealed and finished.
    /// </summary>
    private AnalysisComparisonEntities(State state, AnalysisDatasetDescriptor descriptor, AnalysisMetric metric, AnalysisTotals totals, DeviceIoScheduler io, AnalysisIoDevices device)
    {
        _owned = new(state, io, device);
        Descriptor = descriptor;
        Metric = metric;
        Totals = totals;
        Count = state.Count;
    }

    /// <summary>
    /// For FileSize and Files, exact totals come from the summarizer and no charge index is built,
    /// so Step takes each entity's amount from its single path. Other metrics build an object
    /// charge index and let it produce the entities, and that index is disposed once the pass ends,
    /// whether it succeeded or failed.
    /// </summary>
    internal static async Task<AnalysisComparisonEntities> CreateAsync(AnalysisIndexedGraphReader source, AnalysisDatasetDescriptor descriptor, AnalysisMetric metric, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        if (metric is AnalysisMetric.FileSize or AnalysisMetric.Files)
        {
            var exact = await AnalysisDatasetSummarizer.RunAsync(source, metric, io, device, cancellation).ConfigureAwait(false);
            return await BuildAsync(source, descriptor, metric, exact.Totals, null, io, device, cancellation).ConfigureAwait(false);
        }
        var charges = await AnalysisObjectChargeIndex.BuildAsync(source, descriptor, metric, io, device, cancellation).ConfigureAwait(false);
        return await BuildAfterProducerCloseAsync(charges, () => charges.IndexComparisonEntitiesAsync(cancellation)).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs build and then disposes the producer in every case. If build fails, the producer is
    /// still closed. If only the close fails, the built result is disposed as well and nothing is
    /// returned. A single error is rethrown with its original stack.
    /// </summary>
    internal static async Task<T> BuildAfterProducerCloseAsync<T>(
        IAsyncDisposable producer,
        Func<Task<T>> build) where T : class, IAsyncDisposable
    {
        ArgumentNullException.ThrowIfNull(producer);
        ArgumentNullException.ThrowIfNull(build);
        T? built = null;
        Exception? error = null;
        try
        {
            // A null result counts as a failure, so the caller never receives a null owner.
            built = await build().ConfigureAwait(false) ??
                throw new InvalidDataException("The comparison producer returned no data owner.");
        }
        catch (Exception ex)
        {
            error = ex;
        }
        try
        {
            await producer.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Example: build throws A and DisposeAsync throws B, which gives AggregateException(A,
            // B); a failing cleanup of the built result wraps that once more.
            error = error is null ? ex : new AggregateException(error, ex);
            if (built is not null)
            {
                try { await built.DisposeAsync().ConfigureAwait(false); }
                catch (Exception cleanup) { error = new AggregateException(error, cleanup); }
            }
            built = null;
        }
        if (error is not null)
            ExceptionDispatchInfo.Capture(error).Throw();
        return built!;
    }

    internal static async Task<AnalysisComparisonEntities> BuildAsync(AnalysisIndexedGraphReader source, AnalysisDatasetDescriptor descriptor, AnalysisMetric metric, AnalysisTotals totals, AnalysisObjectChargeIndex.State? charges, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        State state = new(descriptor, metric);
        // Increments first, so a third concurrent build sees 3, undoes its own increment and
        // throws. This throw comes before the try, so the State is never released and gives back
        // no slot.
        if (Interlocked.Increment(ref s_active) > 2)
        {
            Interlocked.Decrement(ref s_active);
            throw new InvalidOperationException("The two indexed comparison entity places are in use. Close the other comparison first.");
        }
        // Marks the handover of the State to the new instance; until then the finally releases the
        // State on any failure or cancellation.
        var transferred = false;
        try
        {
            // Initialize runs as a scheduled device step, like every blocking stage below.
            await AnalysisIo.Run(io, device, _ => { state.Initialize(source); return true; }, cancellation).ConfigureAwait(false);
            // Sorted by entity key, with path rows as values, so all paths of one entity form one
            // contiguous range; Step's Start stage checks this.
            using (var entries = state.MemberEntries(cancellation).GetEnumerator())
                state.Members = await BuildIndexAsync(entries, state, io, device, cancellation).ConfigureAwait(false);
            if (charges is not null)
            {
                // Looked up by the same entity key as Members, so Step finds an entity's charges
                // with the key of its first member.
                using var entries = charges.ComparisonEntries(cancellation).GetEnumerator();
                state.Charges = await BuildIndexAsync(entries, state, io, device, cancellation).ConfigureAwait(false);
            }
            // Each scheduled slice runs at most 512 steps, stops once the returned costs reach 256
            // KiB, and ends after 20 ms. Example: steps costing 128 each end the slice at 512
            // steps (65,536 bytes) unless 20 ms pass first. With no Charges index, Start uses the
            // default range, and the Charges stage does not read from the null charges argument.
            while (!state.Finished)
                await AnalysisIo.Run(io, device, token =>
                {
                    var steps = 0;
                    long bytes = 0;
                    var clock = Stopwatch.StartNew();
                    while (!state.Finished && steps++ < 512 && bytes < 262_144)
                    {
                        token.ThrowIfCancellationRequested();
                        bytes += state.Step(charges!, token);
                        if (clock.ElapsedMilliseconds >= 20) break;
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            // Seal must run before the assignments pass, because that pass and Count read the
            // committed rows Seal captures.
            await AnalysisIo.Run(io, device, token => { state.Seal(token); return true; }, cancellation).ConfigureAwait(false);
            // Maps each member's path id to its 1-based entity number; EntityForPathRow and
            // FindPath search it.
            using (var entries = state.AssignmentEntries(cancellation).GetEnumerator())
                state.Assignments = await BuildIndexAsync(entries, state, io, device, cancellation).ConfigureAwait(false);
            // Closes the Charges index and the workspace, which queries no longer use; a failure
            // closing them fails the whole build.
            await AnalysisIo.Run(io, device, _ => { state.FinishBuild(); return true; }, cancellation).ConfigureAwait(false);
            // A cancellation that arrives this late still fails the build, and the finally
            // releases the State.
            cancellation.ThrowIfCancellationRequested();
            var result = new AnalysisComparisonEntities(state, descriptor, metric, totals, io, device);
            transferred = true;
            return result;
        }
        finally
        {
            if (!transferred)
                await AnalysisIo.ReleaseScratchAsync(io, device, state).ConfigureAwait(false);
        }
    }

    internal Task<AnalysisDatasetPage<AnalysisComparisonAccountingEntity>> ReadAsync(ulong offset = 0, int maximum = 256, CancellationToken cancellation = default) =>
        _owned.RunAsync((state, token) => state.ReadPage(offset, maximum, token), cancellation);
    internal Task<AnalysisComparisonAccountingEntity> FindPathAsync(ulong path, CancellationToken cancellation = default) =>
        _owned.RunAsync((state, token) => state.FindPath(path, token), cancellation);
    internal Task<AnalysisDatasetPage<AnalysisPathMetadata>> ReadMembersAsync(ulong entity, ulong offset = 0, int maximum = 256, CancellationToken cancellation = default) =>
        _owned.RunAsync((state, token) => state.ReadMembers(entity, offset, maximum, token), cancellation);
    internal Task<AnalysisDatasetPage<AnalysisPathMetadata>> ReadMembersBeforeAsync(ulong entity, ulong before, int maximum, CancellationToken cancellation) =>
        _owned.RunAsync((state, token) => state.ReadMembersBefore(entity, before, maximum, token), cancellation);
    internal Task<ulong> FindMemberOffsetAsync(ulong entity, ulong path, CancellationToken cancellation) =>
        _owned.RunAsync((state, token) => state.FindMemberOffset(entity, path, token), cancellation);
    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    /// <summary>
    /// The first byte tags the key: 2 for directories, 1 for paths keyed by row, 0 for OnDisk
    /// objects with a verified identity. Paths tagged 0 that carry the same identity bytes get
    /// equal keys and so become one entity, while tags 1 and 2 embed the path row, so each such
    /// path is its own entity.
    /// </summary>
    internal static byte[] EntityKey(AnalysisMetric metric, AnalysisNode path, ulong row, AnalysisObject? obj)
    {
        // Directories are keyed by path even under OnDisk and even when an object was loaded for
        // them.
        if (path.Kind is AnalysisKind.Directory)
        {
            var id = AnalysisGraphKeys.PathId(row);
            var directory = new byte[1 + id.Length];
            var d = 0; directory[d++] = 2;
            id.CopyTo(directory.AsSpan()[d..]); d += id.Length;
            return directory;
        }
        if (metric is not AnalysisMetric.OnDisk || obj?.VerifiedIdentity is null)
        {
            var id = AnalysisGraphKeys.PathId(row);
            var pathKey = new byte[1 + id.Length];
            var i = 0; pathKey[i++] = 1;
            id.CopyTo(pathKey.AsSpan()[i..]); i += id.Length;
            return pathKey;
        }
        // Layout: tag 0, a big-endian UInt16 holding fileId.Length - 1, then fileId without its
        // first byte. Example: a 9-byte identity gives 0, 0x00, 0x08 and eight bytes, 11 bytes in
        // all.
        var fileId = AnalysisGraphKeys.ObjectIdentity(obj);
        var fileKey = new byte[fileId.Length + 2];
        fileKey[0] = 0;
        BinaryPrimitives.WriteUInt16BigEndian(fileKey.AsSpan(1), (ushort)(fileId.Length - 1));
        fileId.AsSpan(1).CopyTo(fileKey.AsSpan(3));
        return fileKey;
    }
    /// <summary>
    /// Step clears the UniformObject bit when a later member's object differs from the first one in
    /// any of these fields.
    /// </summary>
    internal static bool SameObjectMetadata(AnalysisObject a, AnalysisObject b) =>
        a.LogicalLength == b.LogicalLength && a.LinkCount == b.LinkCount && a.ModifiedUtc == b.ModifiedUtc &&
        a.ModifiedPrecisionTicks == b.ModifiedPrecisionTicks;
    /// <summary>
    /// Step clears the UniformPath bit on any mismatch; when both nodes have null Times, those
    /// fields compare equal.
    /// </summary>
    internal static bool SamePathMetadata(AnalysisNode a, AnalysisNode b) =>
        a.Kind == b.Kind && a.Sparse == b.Sparse && a.Compressed == b.Compressed && a.Cloud == b.Cloud &&
        a.Times?.ModifiedUtc == b.Times?.ModifiedUtc && a.Times?.ModifiedPrecisionTicks == b.Times?.ModifiedPrecisionTicks &&
        a.Times?.CreatedUtc == b.Times?.CreatedUtc && a.Times?.CreatedPrecisionTicks == b.Times?.CreatedPrecisionTicks &&
        a.Times?.ChangedUtc == b.Times?.ChangedUtc && a.Times?.ChangedPrecisionTicks == b.Times?.ChangedPrecisionTicks;
    /// <summary>
    /// Layout: First at 0, Count at 8, Object at 16, Parent at 24, the UInt128 amount at 32 (zero
    /// when missing), Roots at 48, state at 52, flags at 53; bytes 54 and 55 stay zero.
    /// </summary>
    private static byte[] Encode(Row row)
    {
        var bytes = new byte[56];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, row.First);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(8), row.Count);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(16), row.Object);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(24), row.Parent);
        BinaryPrimitives.WriteUInt128LittleEndian(bytes.AsSpan(32), row.Value.Value ?? UInt128.Zero);
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(48), row.Roots);
        bytes[52] = (byte)row.Value.State;
        bytes[53] = row.Flags;
        return bytes;
    }
    private static Row Decode(byte[] bytes)
    {
        // Rejects any other length, non-zero padding, flag bits above the six defined ones, an
        // undefined state, or a non-zero amount on a missing measurement.
        if (bytes.Length != 56 || bytes[54] is not 0 || bytes[55] is not 0 || (bytes[53] & ~63) is not 0 || !Enum.IsDefined((MeasurementState)bytes[52]))
            throw AnalysisIndexedGraph.Invalid();
        var amount = BinaryPrimitives.ReadUInt128LittleEndian(bytes.AsSpan(32));
        var state = (MeasurementState)bytes[52];
        if (state is not MeasurementState.Known && amount != UInt128.Zero)
            throw AnalysisIndexedGraph.Invalid();
        var row = new Row(BinaryPrimitives.ReadUInt64LittleEndian(bytes), BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(8)),
            BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(16)), BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(24)),
            state is MeasurementState.Known ? AnalysisMeasurement.Known(amount) : AnalysisMeasurement.Missing(state),
            BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(48)), bytes[53]);
        // A Known value must have HasArea set, which matches Emit writing Known only when that bit
        // is on. First, Count and Roots are never zero for an emitted entity.
        if (row.First is 0 || row.Count is 0 || row.Roots is 0 || (state is MeasurementState.Known && (row.Flags & 16) is 0))
            throw AnalysisIndexedGraph.Invalid();
        return row;
    }

    /// <summary>
    /// Carries build progress and then the sealed rows and indexes that every query reads.
    /// </summary>
    internal sealed class State : IAnalysisScratchOwned, IDisposable
    {
        private readonly AnalysisDatasetDescriptor _descriptor;
        private readonly AnalysisMetric _metric;
        /// <summary>
        /// Borrowed from the graph in Initialize; the sorted indexes are built in it, and
        /// FinishBuild closes and clears it.
        /// </summary>
        internal AnalysisScratchWorkspace? Workspace;
        private AnalysisIndexedGraphReader? _graph;
        private AnalysisScratchArena? _arena;
        private AnalysisScratchVector? _writer;
        /// <summary>
        /// Set by Seal; entity n is read at position n, starting at 1.
        /// </summary>
        private AnalysisScratchVectorCheckpoint? _rows;
        internal AnalysisSortedIndexReader? Members, Charges, Assignments;
        private bool _disposed;
        /// <summary>
        /// Collects close errors from index builds and FinishBuild; Dispose rethrows them together
        /// with its own errors.
        /// </summary>
        private Exception? _closeFailure;
        private Stage _stage;
        /// <summary>
        /// Next 1-based Members position to group; the fields below it are reset in Start for each
        /// entity.
        /// </summary>
        private ulong _next;
        private ulong _member;
        private ulong _charge;
        private AnalysisIndexRange _members;
        private AnalysisIndexRange _charges;
        private AnalysisNode? _firstNode;
        private AnalysisObject? _firstObject;
        private ulong _firstObjectRow;
        private ulong _parent;
        private UInt128 _amount;
        private uint _rootMask;
        private byte _flags;
        /// <summary>
        /// Worst missing state among the entity's charges, ranked by MissingRank.
        /// </summary>
        private MeasurementState _chargeState;
        /// <summary>
        /// First non-Known state met among the entity's members.
        /// </summary>
        private MeasurementState _unavailable;
        public State(AnalysisDatasetDescriptor descriptor, AnalysisMetric metric) { _descriptor = descriptor; _metric = metric; _next = 1; }
        internal AnalysisIndexedGraphReader Graph => _graph!;
        internal ulong Count => _rows!.Count;
        internal void Initialize(AnalysisIndexedGraphReader source)
        {
            _graph = source.Retain();
            Workspace = _graph.BorrowWorkspace();
            _arena = Workspace.CreateArena();
            _writer = new AnalysisScratchVector(_arena, 10_000_000, 2_029_758, true);
            // Clearing the field means Dispose, which closes _arena, does not also close the arena
            // given to the vector.
            _arena = null;
        }
        private (AnalysisObject? Value, ulong Row) Object(AnalysisNode node, CancellationToken token)
        {
            // Row 0 stands for no object, matching Row.Object and FirstObject.
            if (node.ObjectId is not { } id) return (null, 0);
            var found = _graph!.Find(1, AnalysisGraphKeys.Text(id), false, token);
            // An object id must resolve to exactly one entry in graph index 1.
            if (found.Count is not 1) throw AnalysisIndexedGraph.Invalid();
            var row = _graph.ReadIndex(1, found.First, token).Value;
            return (_graph.ReadObject(row, token), row);
        }
        internal IEnumerable<AnalysisSortInput> MemberEntries(CancellationToken token)
        {
            for (ulong row = 1, count = _graph!.Count(0); row <= count; row++)
            {
                token.ThrowIfCancellationRequested();
                var path = _graph.ReadPathRow(row, token);
                // Objects are loaded only for included files and unknown kinds, and under OnDisk
                // for included directories that have at least one fact in index 3.
                var obj = path.IncludedByPolicy && (path.Kind is AnalysisKind.File or AnalysisKind.Unknown ||
                    (_metric is AnalysisMetric.OnDisk && path.Kind is AnalysisKind.Directory &&
                    _graph.Find(3, AnalysisGraphKeys.FactOwner(null, path.Id), false, token).Count is not 0))
                    ? Object(path, token).Value : null;
                // Excluded paths yield an input with no entry, which still carries a cost, so they
                // get no entity and no assignment.
                var key = path.IncludedByPolicy ? EntityKey(_metric, path, row, obj) : null;
                // Cost estimate for the sorter's budget; the checked int conversion throws
                // OverflowException if the estimate exceeds int range.
                yield return new AnalysisSortInput(key is null ? null : new AnalysisSortEntry(key, row), checked((int)(PathBytes(path) + 1024 + (key?.Length ?? 0) + (obj?.VersionEvidence?.Length ?? 0) * 2L)));
            }
        }
        internal void Seal(CancellationToken token)
        {
            // Flushes and captures the committed rows, then drops the writer, so no rows can be
            // appended afterwards.
            _writer!.Flush(token);
            _rows = _writer.CaptureCommitted();
            _writer.Dispose(); _writer = null;
        }
        internal void NoteCloseFailure(Exception error) => _closeFailure = _closeFailure is null ? error : new AggregateException(_closeFailure, error);
        /// <summary>
        /// Clears each field before closing it, so Dispose does not close these two again.
        /// </summary>
        internal void FinishBuild()
        {
            var charges = Charges;
            Charges = null;
            var workspace = Workspace;
            Workspace = null;
            foreach (var close in new IDisposable?[] { charges, workspace })
            {
                try { close?.Dispose(); }
                catch (Exception error) { NoteCloseFailure(error); }
            }
            if (_closeFailure is not null) ExceptionDispatchInfo.Capture(_closeFailure).Throw();
        }
        /// <summary>
        /// Walks entities in order and each member of each one, emitting path id to entity number,
        /// with a fixed cost of 16.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> AssignmentEntries(CancellationToken token)
        {
            for (ulong entity = 1; entity <= Count; entity++)
            {
                var row = Decode(_rows!.Read(entity, token));
                for (ulong i = 0; i < row.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var path = Members!.Read(row.First + i, token).Value;
                    yield return new AnalysisSortInput(new AnalysisSortEntry(AnalysisGraphKeys.PathId(path), entity), 16);
                }
            }
        }
        /// <summary>
        /// Example: a 10-character name with a 10-byte raw name costs 1024 + 20 + 10 = 1054.
        /// </summary>
        private static long PathBytes(AnalysisNode n) => 1024 + n.Name.Length * 2L + n.RawName.Length;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            var failure = _closeFailure;
            // Every handle is closed even after an earlier one fails, and the graph comes last;
            // failures are combined and thrown only after the slot is given back.
            foreach (var closeable in new IDisposable?[] { Assignments, Charges, Members, _rows, _writer, _arena, Workspace, _graph })
            {
                try { closeable?.Dispose(); }
                catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); }
            }
            // Gives back the slot taken in BuildAsync, also when a close failed.
            Interlocked.Decrement(ref s_active);
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
        internal bool Finished => _stage is Stage.Done;
        /// <summary>
        /// Runs one unit of the Start, Charges, Members, Emit cycle and returns a cost estimate,
        /// which BuildAsync adds up against its per-slice budget.
        /// </summary>
        internal long Step(AnalysisObjectChargeIndex.State charges, CancellationToken token)
        {
            switch (_stage)
            {
                case Stage.Start:
                    // Done once _next passes the last Members position.
                    if (_next > Members!.Count) { _stage = Stage.Done; return 1; }
                    var first = Members.Read(_next, token);
                    _members = Members.FindRange(first.Key, token);
                    // The range for the key at _next must begin exactly at _next; otherwise
                    // Members is not grouped as Step expects.
                    if (_members.First != _next || _members.Count is 0) throw AnalysisIndexedGraph.Invalid();
                    _charges = Charges?.FindRange(first.Key, token) ?? default;
                    _member = 0; _charge = 0; _amount = UInt128.Zero; _rootMask = 0; _firstNode = null; _firstObject = null; _firstObjectRow = 0; _parent = 0;
                    // 14 is UniformObject, UniformPath and UniformVersion; mismatches clear these
                    // bits later. Fresh is added only for a fresh descriptor and is dropped if any
                    // member's metadata is not Known.
                    _flags = 14;
                    if (_descriptor.Freshness is AnalysisFreshness.Fresh) _flags |= 1;
                    _chargeState = _unavailable = MeasurementState.Known;
                    _stage = Stage.Charges;
                    return 128 + first.Key.Length;
                case Stage.Charges:
                    if (_charge == _charges.Count) { _stage = Stage.Members; return 1; }
                    // Members of the Charges index point into the charge state, whose Read also
                    // reports this step's cost.
                    var charge = charges.Read(Charges!.Read(_charges.First + _charge++, token).Value, token, out long cost);
                    if (!charge.Measurement.IsKnown)
                    {
                        // Example: Pending (3) then Failed (4) keeps Failed; a later Excluded (2)
                        // does not replace it.
                        if (MissingRank(charge.Measurement.State) > MissingRank(_chargeState)) _chargeState = charge.Measurement.State;
                    }
                    else if (_metric is AnalysisMetric.OnDisk || !charge.IdentityUnverified)
                    {
                        // All counted charges must share one parent; the checked UInt128 sum
                        // throws OverflowException on overflow.
                        if ((_flags & 16) is not 0 && _parent != charge.ParentId) throw AnalysisIndexedGraph.Invalid();
                        _flags |= 16;
                        _amount = checked(_amount + charge.Measurement.Value!.Value);
                        _parent = charge.ParentId;
                    }
                    return cost;
                case Stage.Members:
                    if (_member == _members.Count) { _stage = Stage.Emit; return 1; }
                    var memberOffset = Members!.Read(_members.First + _member++, token).Value;
                    var member = _graph!.ReadPathRowRecord(memberOffset, token);
                    var path = member.Node;
                    var pair = Object(path, token);
                    var obj = pair.Value;
                    // Each member sets the bit of its root, so an emitted entity always has a
                    // non-zero Roots mask.
                    _rootMask |= (uint)1 << member.RootIndex;
                    if (path.MetadataState is not MeasurementState.Known) _flags &= unchecked((byte)~1);
                    if (_firstNode is null)
                    {
                        _firstNode = path;
                        if (path.Kind is AnalysisKind.Directory) _flags |= 32;
                    }
                    else if (!SamePathMetadata(_firstNode, path)) _flags &= unchecked((byte)~4);
                    if (obj is not null)
                    {
                        if (_firstObject is null) { _firstObject = obj; _firstObjectRow = pair.Row; }
                        else
                        {
                            if (!SameObjectMetadata(_firstObject, obj)) _flags &= unchecked((byte)~2);
                            if (_firstObject.VersionEvidence != obj.VersionEvidence) _flags &= unchecked((byte)~8);
                        }
                    }
                    var itemState = path.Kind is AnalysisKind.Unknown ? MeasurementState.Failed : _chargeState;
                    if (_metric is AnalysisMetric.FileSize or AnalysisMetric.Files)
                    {
                        // These metrics have no charges and key by path row, so each entity must
                        // have exactly one member, whose measurement replaces the amount.
                        if (_members.Count is not 1) throw AnalysisIndexedGraph.Invalid();
                        var measured = path.Kind is AnalysisKind.Unknown ? AnalysisMeasurement.Missing(MeasurementState.Failed) : _metric is AnalysisMetric.Files ? AnalysisMeasurement.Known(UInt128.One) : obj?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported);
                        itemState = measured.State;
                        if (measured.IsKnown) { _flags |= 16; _amount = measured.Value!.Value; _parent = path.ParentId; }
                    }
                    else if (path.Kind is AnalysisKind.File && obj is null) itemState = MeasurementState.Unsupported;
                    // The first non-Known member state is kept, unlike charges, where the worst
                    // one wins.
                    if (_unavailable is MeasurementState.Known && itemState is not MeasurementState.Known) _unavailable = itemState;
                    return PathBytes(path) + 1024 + (obj?.VersionEvidence?.Length ?? 0) * 2L;
                case Stage.Emit:
                    // Example: all members Known but no charge set HasArea gives
                    // Missing(Unsupported).
                    var final = _unavailable is MeasurementState.Known && (_flags & 16) is not 0 ? AnalysisMeasurement.Known(_amount) : AnalysisMeasurement.Missing(_unavailable is MeasurementState.Known ? MeasurementState.Unsupported : _unavailable);
                    _writer!.Append(Encode(new Row(_members.First, _members.Count, _firstObjectRow, _parent, final, _rootMask, _flags)), token);
                    // Checked, so a range ending beyond ulong range throws instead of wrapping to
                    // an earlier position.
                    _next = checked(_members.First + _members.Count);
                    _stage = Stage.Start;
                    return 128;
                default: throw AnalysisIndexedGraph.Invalid();
            }
        }
        /// <summary>
        /// Changed outranks Failed, then Pending, then Excluded, then any other missing state;
        /// Known ranks lowest.
        /// </summary>
        private static int MissingRank(MeasurementState state) => state switch { MeasurementState.Known => 0, MeasurementState.Changed => 5, MeasurementState.Failed => 4, MeasurementState.Pending => 3, MeasurementState.Excluded => 2, _ => 1 };
        /// <summary>
        /// Returns 0 for a path with no entity, such as an excluded one; entity numbers start at 1,
        /// so 0 never names an entity.
        /// </summary>
        internal ulong EntityForPathRow(ulong pathRow, CancellationToken token)
        {
            var found = Assignments!.FindRange(AnalysisGraphKeys.PathId(pathRow), token);
            if (found.Count is 0) return 0;
            if (found.Count is not 1) throw AnalysisIndexedGraph.Invalid();
            return Assignments.Read(found.First, token).Value;
        }
        internal ulong MemberPathRow(ulong entity, ulong offset, CancellationToken token)
        {
            var row = Decode(_rows!.Read(entity, token));
            if (offset >= row.Count) throw new ArgumentOutOfRangeException(nameof(offset));
            return Members!.Read(row.First + offset, token).Value;
        }
        /// <summary>
        /// The path must belong to the given entity. A binary search then finds its offset, which
        /// relies on the entity's path rows being ascending inside Members. Example: rows 4, 9, 15
        /// and expected 9: middle 1 sets high to 1, middle 0 sets low to 1, and offset 1 is
        /// returned.
        /// </summary>
        internal ulong FindMemberOffset(ulong entity, ulong path, CancellationToken token)
        {
            var expected = _graph!.FindPathRow(path, token) ?? throw new ArgumentOutOfRangeException(nameof(path));
            if (EntityForPathRow(expected, token) != entity)
                throw new ArgumentException("The path does not belong to this captured accounting entity.", nameof(path));
            var row = Decode(_rows!.Read(entity, token));
            ulong low = 0, high = row.Count;
            while (low < high)
            {
                token.ThrowIfCancellationRequested();
                var middle = low + (high - low) / 2;
                if (Members!.Read(row.First + middle, token).Value < expected) low = middle + 1;
                else high = middle;
            }
            if (low == row.Count || Members!.Read(row.First + low, token).Value != expected)
                throw AnalysisIndexedGraph.Invalid();
            return low;
        }
        internal AnalysisObject? FirstObject(ulong entity, CancellationToken token)
        {
            var row = Decode(_rows!.Read(entity, token));
            return row.Object is 0 ? null : _graph!.ReadObject(row.Object, token);
        }
        /// <summary>
        /// The first member gives the representative path; an entity with no object takes
        /// ModifiedUtc from that path's times.
        /// </summary>
        internal AnalysisComparisonAccountingEntity Read(ulong entity, CancellationToken token, out long cost)
        {
            var row = Decode(_rows!.Read(entity, token));
            var result = ReadEvidence(entity, token, out cost);
            var path = _graph!.ReadPathRow(Members!.Read(row.First, token).Value, token);
            cost += PathBytes(path);
            return result with { RepresentativePath = path.Id, ModifiedUtc = row.Object == 0 ? path.Times?.ModifiedUtc : result.ModifiedUtc, DetailsLoaded = true };
        }
        internal AnalysisComparisonAccountingEntity ReadEvidence(ulong entity, CancellationToken token, out long cost)
        {
            var row = Decode(_rows!.Read(entity, token));
            var obj = row.Object is 0 ? null : _graph!.ReadObject(row.Object, token);
            // Cost estimate: 1024 plus two per character of identity and version evidence.
            cost = 1024 + (obj?.VerifiedIdentity?.Length ?? 0) * 2L + (obj?.VersionEvidence?.Length ?? 0) * 2L;
            // Parent is reported only when HasArea is set, and version evidence only when every
            // member shared it.
            return new(entity, null, row.Count, row.Value, (row.Flags & 16) is 0 ? null : row.Parent, obj?.VerifiedIdentity, (row.Flags & 8) is 0 ? null : obj?.VersionEvidence, obj?.ModifiedUtc, (row.Flags & 1) is not 0, row.Roots, (row.Flags & 32) is not 0, (row.Flags & 2) is not 0, (row.Flags & 4) is not 0);
        }
        /// <summary>
        /// Returns null for a path that has no entity.
        /// </summary>
        internal AnalysisComparisonAccountingEntity? FindPath(ulong path, CancellationToken token)
        {
            var pathRow = _graph!.PathRow(path, token);
            var found = Assignments!.FindRange(AnalysisGraphKeys.PathId(pathRow), token);
            if (found.Count is 0) return null;
            if (found.Count is not 1) throw AnalysisIndexedGraph.Invalid();
            return Read(Assignments.Read(found.First, token).Value, token, out _);
        }
        /// <summary>
        /// Offsets are 0-based and entities 1-based, so position k reads entity offset + k + 1.
        /// Example: offset 10 and maximum 3 with Count 11 read only entity 11. A page also stops
        /// before its costs would pass 256 KiB, and a single row above that limit throws.
        /// </summary>
        internal AnalysisDatasetPage<AnalysisComparisonAccountingEntity> ReadPage(ulong offset, int maximum, CancellationToken token)
        {
            if (offset > Count || maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(offset));
            var builder = ImmutableArray.CreateBuilder<AnalysisComparisonAccountingEntity>();
            long bytes = 0;
            while ((ulong)((long)offset + builder.Count) < Count && builder.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                var result = Read(offset + (ulong)builder.Count + 1, token, out var cost);
                if (cost > 262_144) throw new IOException("A comparison accounting row exceeds the bounded page payload.");
                if (cost > 262_144 - bytes) break;
                builder.Add(result);
                bytes += cost;
            }
            return new AnalysisDatasetPage<AnalysisComparisonAccountingEntity>(offset, Count, builder.ToImmutable());
        }
        /// <summary>
        /// Pages the entity's members from offset, with the same 1 to 512 maximum and 256 KiB cost
        /// limit as ReadPage.
        /// </summary>
        internal AnalysisDatasetPage<AnalysisPathMetadata> ReadMembers(ulong entity, ulong offset, int maximum, CancellationToken token)
        {
            var row = Decode(_rows!.Read(entity, token));
            if (offset > row.Count || maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(offset));
            var paths = ImmutableArray.CreateBuilder<AnalysisPathMetadata>();
            long bytes = 0;
            while ((ulong)((long)offset + paths.Count) < row.Count && paths.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                var path = _graph!.ReadPathRow(Members!.Read(row.First + offset + (ulong)paths.Count, token).Value, token);
                var cost = PathBytes(path);
                if (cost > 262_144) throw new IOException("A comparison alias exceeds the bounded page payload.");
                if (cost > 262_144 - bytes) break;
                paths.Add(AnalysisPathMetadata.From(path));
                bytes += cost;
            }
            return new AnalysisDatasetPage<AnalysisPathMetadata>(offset, row.Count, paths.ToImmutable());
        }
        /// <summary>
        /// Reads backwards from before - 1 and reverses the result. Example: before 5 and maximum 2
        /// read offsets 4 and 3 and return them as 3, 4 with page offset 3.
        /// </summary>
        internal AnalysisDatasetPage<AnalysisPathMetadata> ReadMembersBefore(ulong entity, ulong before, int maximum, CancellationToken token)
        {
            var row = Decode(_rows!.Read(entity, token));
            if (before > row.Count || maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(before));
            var paths = ImmutableArray.CreateBuilder<AnalysisPathMetadata>();
            long bytes = 0;
            while ((ulong)paths.Count < before && paths.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                var path = _graph!.ReadPathRow(Members!.Read(row.First + before - (ulong)paths.Count - 1, token).Value, token);
                var cost = PathBytes(path);
                if (cost > 262_144) throw new IOException("A comparison alias exceeds the bounded page payload.");
                if (cost > 262_144 - bytes) break;
                paths.Add(AnalysisPathMetadata.From(path)); bytes += cost;
            }
            return new AnalysisDatasetPage<AnalysisPathMetadata>(before - (ulong)paths.Count, row.Count,
                Enumerable.Reverse<AnalysisPathMetadata>(paths.ToImmutable()).ToImmutableArray());
        }
        private enum Stage { Start, Charges, Members, Emit, Done }
    }
    /// <summary>
    /// Sorts the entries in the workspace with a 16 MiB budget and then acquires a reader. The
    /// sorted scratch index is released in every case, even when Acquire fails.
    /// </summary>
    private static async Task<AnalysisSortedIndexReader> BuildIndexAsync(IEnumerator<AnalysisSortInput> entries, State state, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        var index = await AnalysisExternalSort.BuildSparseAsync(state.Workspace!, io, device, entries, cancellation, 16 * 1024 * 1024, 10_000_000).ConfigureAwait(false);
        AnalysisSortedIndexReader? reader = null;
        try { reader = await AnalysisIo.Run(io, device, _ => index.Acquire(), cancellation).ConfigureAwait(false); }
        finally
        {
            try { await AnalysisIo.ReleaseScratchAsync(io, device, index).ConfigureAwait(false); }
            catch (Exception error) { state.NoteCloseFailure(error); if (reader is not null) await AnalysisIo.ReleaseScratchAsync(io, device, reader).ConfigureAwait(false); throw; }
        }
        return reader!;
    }
    /// <summary>
    /// Decoded form of one 56-byte entity row; Object is 0 when the entity has no object.
    /// </summary>
    private readonly record struct Row(ulong First, ulong Count, ulong Object, ulong Parent, AnalysisMeasurement Value, uint Roots, byte Flags);
    /// <summary>
    /// Bit values of Row.Flags; Step, Decode and ReadEvidence use the same numbers as literals.
    /// </summary>
    private const byte Fresh = 1, UniformObject = 2, UniformPath = 4, UniformVersion = 8, HasArea = 16, Directory = 32;
    /// <summary>
    /// Slots held by States across all instances; BuildAsync takes one, State.Dispose returns it.
    /// </summary>
    private static int s_active;
}
