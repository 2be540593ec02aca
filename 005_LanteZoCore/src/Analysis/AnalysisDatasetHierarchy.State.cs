/*
 * Builds a hierarchy of per-path totals from an indexed analysis graph, then serves reads from it.
 * State.Step walks the graph depth first, one unit per call, and folds each finished frame into
 * its parent. Each finished frame yields a fixed-size row record and up to two bucket records in
 * scratch vectors. Seal must follow the finished walk before anything is read. IdEntries,
 * OrderEntries, GeometryEntries and BucketEntries produce the sort inputs for the Ids, Order,
 * Geometry and BucketIndex indexes that the read methods use. Retain shares the sealed data with a
 * new owner, and FileCapture walks Order to collect matching files.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisDatasetHierarchy
{
    /// <summary>Subtree amounts of one metric: known, identity-unverified, matching paths and unmeasured counts.</summary>
    internal sealed class Amount
    {
        /// <summary>
        /// Both are 128-bit and every sum is checked, so overflow throws rather than wrapping; a
        /// charge flagged with a missing identity adds to Unverified.
        /// </summary>
        internal UInt128 Known, Unverified;
        internal ulong Paths;
        /// <summary>
        /// Indexed by MeasurementState: only slots 1 to 5 are used and slot 0 stays zero.
        /// </summary>
        internal readonly ulong[] Missing = new ulong[6];
        internal void Add(Amount other)
        {
            Known = checked(Known + other.Known); Unverified = checked(Unverified + other.Unverified);
            Paths = checked(Paths + other.Paths);
            // Starts at 1 because slot 0 is never written.
            for (int index = 1; index < Missing.Length; index++) Missing[index] = checked(Missing[index] + other.Missing[index]);
        }
        /// <summary>A known charge adds its amount; an unmeasured one counts once under its state.</summary>
        internal void Charge(AnalysisMeasurement measurement, bool unverified)
        {
            if (measurement.Value is { } value)
            {
                if (unverified) Unverified = checked(Unverified + value); else Known = checked(Known + value);
                // Throws when the two together would overflow 128 bits, even though each still
                // fits alone, so their sum stays representable.
                _ = checked(Known + Unverified);
            }
            else if ((int)measurement.State is >= 1 and <= 5) Missing[(int)measurement.State] = checked(Missing[(int)measurement.State] + 1);
            else throw Invalid();
        }
        /// <summary>
        /// Skips the unused slot 0.
        /// </summary>
        internal bool HasMissing => Missing.Skip(1).Any(static count => count != 0);
        /// <summary>Incompatible allocation bases report no comparable amount, only the unmeasured counts.</summary>
        internal AnalysisTotals Export(bool compatible) => new(compatible ? Known : 0, compatible ? Unverified : 0, Paths,
            Enumerable.Range(1, 5).Where(n => Missing[n] != 0).ToImmutableDictionary(n => (MeasurementState)n, n => Missing[n]), compatible);
        internal void Write(Span<byte> bytes)
        {
            // Big-endian, 80 bytes: Known at 0, Unverified at 16, Paths at 32, then the five
            // missing counts at 40, 48, 56, 64 and 72.
            Write128(bytes, Known); Write128(bytes[16..], Unverified); BinaryPrimitives.WriteUInt64BigEndian(bytes[32..], Paths);
            for (int index = 1; index <= 5; index++) BinaryPrimitives.WriteUInt64BigEndian(bytes[(40 + (index - 1) * 8)..], Missing[index]);
        }
        internal static Amount Read(ReadOnlySpan<byte> bytes)
        {
            var amount = new Amount { Known = Read128(bytes), Unverified = Read128(bytes[16..]), Paths = BinaryPrimitives.ReadUInt64BigEndian(bytes[32..]) };
            for (int index = 1; index <= 5; index++) amount.Missing[index] = BinaryPrimitives.ReadUInt64BigEndian(bytes[(40 + (index - 1) * 8)..]);
            // A Paths count above ten million is rejected as invalid; the amounts themselves are
            // not range-checked.
            if (amount.Paths > 10_000_000UL) throw Invalid();
            return amount;
        }
        /// <summary>
        /// 16 + 16 + 8 + 5 × 8.
        /// </summary>
        internal const int EncodedBytes = 80;
    }

    /// <summary>One charged bucket of a parent: its directory allocation or its shared hard-linked files.</summary>
    internal sealed class Bucket(AnalysisHierarchyBucketKind kind)
    {
        /// <summary>
        /// Only the kinds 0 and 1 survive decoding.
        /// </summary>
        internal readonly AnalysisHierarchyBucketKind Kind = kind;
        internal readonly Amount Amount = new();
        /// <summary>
        /// Objects counts shared charges, Aliases sums their alias counts from the placement keys,
        /// and Charges counts every charge in the bucket.
        /// </summary>
        internal ulong Objects, Aliases, Charges;
        /// <summary>
        /// Sum of the statistics carried by shared charges whose keys include them; null when none
        /// did.
        /// </summary>
        internal AnalysisPathStatistics? Reference;
    }

    /// <summary>A walk frame, and afterwards the decoded row record of one path.</summary>
    internal sealed class Frame(ulong id, ulong parent, ulong row, AnalysisIndexRange children)
    {
        /// <summary>
        /// Row is the graph's path row, not this hierarchy's row number.
        /// </summary>
        internal readonly ulong Id = id, Parent = parent, Row = row;
        /// <summary>
        /// Next and NextCharge are cursors into Children and Charges, each advanced once per Step.
        /// </summary>
        internal AnalysisIndexRange Children = children;
        internal ulong Next;
        internal AnalysisIndexRange Charges;
        internal ulong NextCharge;
        internal bool ChargesRead;
        internal Amount Amount = new();
        internal AnalysisPathStatistics Logical = new();
        /// <summary>
        /// Set only on decoded frames, whose statistics come back already exported; a frame being
        /// walked accumulates into Logical instead.
        /// </summary>
        internal AnalysisLogicalTotals? LogicalTotals;
        /// <summary>
        /// Only the first seven flags are stored in a row; OwnCharge and ChargedFile matter only
        /// during the walk.
        /// </summary>
        internal bool Incomplete, Elsewhere, Unmeasured, LogicalUnmeasured, Visible, Match, Context, OwnCharge, ChargedFile;
        internal AnalysisTruth Truth = AnalysisTruth.True;
        /// <summary>
        /// Created by Place on first use, so a parent has at most these two buckets.
        /// </summary>
        internal Bucket? Directory, Shared;
        internal AnalysisLogicalTotals ExportLogical() => LogicalTotals ?? Logical.Export();
    }

    /// <summary>
    /// Owns a retained graph, a borrowed workspace and the scratch vectors; each Retain makes a
    /// separate owner that needs its own Dispose.
    /// </summary>
    internal sealed class State : IAnalysisScratchOwned, IDisposable
    {
        internal readonly AnalysisIndexedGraphReader Graph;
        internal AnalysisScratchWorkspace? Workspace;
        internal readonly AnalysisMetric Metric;
        internal readonly bool Compatible;
        internal readonly AnalysisReportBases? Bases;
        /// <summary>
        /// Placements and Unmeasured are walk inputs; Ids, Order, Geometry and BucketIndex index
        /// the sealed rows. Retain is the only member of this class that sets any of them.
        /// </summary>
        internal AnalysisSortedIndexReader? Placements, Unmeasured, Ids, Order, Geometry, BucketIndex;
        internal bool Filtered;
        /// <summary>
        /// Assigned when the walk pops the sentinel frame.
        /// </summary>
        internal AnalysisTotals ScopeTotals = null!;
        internal AnalysisLogicalTotals ScopeLogical = null!;
        internal bool ScopeUnmeasured, ScopeLogicalUnmeasured;
        internal bool Finished { get; private set; }
        private AnalysisScratchVector? _rowWriter, _bucketWriter;
        private AnalysisScratchVectorCheckpoint? _rows, _buckets;
        private readonly Stack<Frame> _frames = new();
        private bool _started;
        /// <summary>
        /// Index of the next graph root whose top-level children the sentinel loads.
        /// </summary>
        private int _root;
        /// <summary>
        /// Rows written so far; it must equal the graph's Children index count at the end, so every
        /// path is reached exactly once.
        /// </summary>
        private ulong _seen;

        private State(AnalysisIndexedGraphReader graph, AnalysisMetric metric, bool compatible, AnalysisReportBases? bases)
        { Graph = graph; Metric = metric; Compatible = compatible; Bases = bases; }

        internal static State Create(AnalysisIndexedGraphReader source, AnalysisMetric metric, bool compatible, AnalysisReportBases? bases)
        {
            // The graph is retained first; if the state was never built, the catch releases that
            // graph directly, otherwise Dispose does.
            var graph = source.Retain();
            State? state = null;
            try
            {
                state = new State(graph, metric, compatible, bases);
                state.Workspace = graph.BorrowWorkspace();
                // Rows and buckets each get their own arena, with limits of 10 million and 20
                // million.
                state._rowWriter = new AnalysisScratchVector(state.Workspace.CreateArena(), 10_000_000);
                state._bucketWriter = new AnalysisScratchVector(state.Workspace.CreateArena(), 20_000_000);
                return state;
            }
            catch { if (state is not null) state.Dispose(); else graph.Dispose(); throw; }
        }

        /// <summary>
        /// Valid only after Seal.
        /// </summary>
        internal ulong Rows => _rows!.Count;

        /// <summary>
        /// One unit of a depth-first walk per call. A frame is finished only after all its children
        /// have folded into it and all charges placed at it were read, so its amounts are the full
        /// subtree totals when its row is written. The sentinel frame 0 holds the roots and the scope.
        /// </summary>
        internal long Step(AnalysisIndexedFilter? query, CancellationToken token)
        {
            // The first call only records whether a real filter applies and pushes the visible
            // sentinel frame.
            if (!_started)
            {
                _started = true;
                Filtered = query is not null && !query.IsUnfiltered;
                _frames.Push(new Frame(0, 0, 0, default) { Visible = true });
                return 1;
            }
            Frame frame = _frames.Peek();
            // Each call pushes one child, so the next call works on that child; the result is
            // depth-first order.
            if (frame.Next < frame.Children.Count)
                return Push(Graph.ReadIndex(AnalysisIndexedGraphRevision.Children, frame.Children.First + frame.Next++, token).Value, query, token);
            // The sentinel starts with no children and loads the top-level children of one more
            // root each time its range runs out.
            if (frame.Id == 0 && _root < Graph.Header.Roots.Length)
            {
                frame.Children = Graph.Children(_root++, 0, token); frame.Next = 0;
                return 1;
            }
            // A frame's charges are read only after all its children have finished.
            if (Placements is not null && !frame.ChargesRead)
            {
                // The range is every placement whose key starts with this frame's id; for the
                // sentinel that is id 0.
                frame.ChargesRead = true; frame.Charges = Placements.PrefixRange(Number(frame.Id), token);
                return 1;
            }
            if (frame.NextCharge < frame.Charges.Count)
            {
                Place(frame, Placements!.Read(frame.Charges.First + frame.NextCharge++, token).Key);
                // Each placement costs 256 units of work, like a finished row.
                return 256;
            }
            // No children or charges remain, so the frame's amounts are final.
            _frames.Pop();
            // A matching file whose charge was placed at an ancestor has its charge elsewhere.
            if (frame.ChargedFile && Placements is not null && !frame.OwnCharge) frame.Elsewhere = true;
            // Buckets are written for the sentinel too, under parent 0, before its totals become
            // the scope totals.
            WriteBuckets(frame, token);
            if (frame.Id == 0)
            {
                // A mismatch means some path in the Children index was missed or reached twice.
                if (_seen != Graph.Count(AnalysisIndexedGraphRevision.Children)) throw Invalid();
                ScopeTotals = frame.Amount.Export(Compatible); ScopeLogical = frame.Logical.Export();
                ScopeUnmeasured = frame.Unmeasured; ScopeLogicalUnmeasured = frame.LogicalUnmeasured;
                Finished = true;
                return 1;
            }
            // Rows are appended in post-order, children before their parent, so the first row
            // written is the first path to finish.
            _rowWriter!.Append(Encode(frame), token);
            _seen++;
            Frame parent = _frames.Peek();
            // Amounts and logical statistics add, and each flag spreads upward, so a directory is
            // visible when any descendant is.
            parent.Amount.Add(frame.Amount); parent.Logical.Add(frame.Logical.Export());
            parent.Visible |= frame.Visible; parent.Incomplete |= frame.Incomplete; parent.Elsewhere |= frame.Elsewhere;
            parent.Unmeasured |= frame.Unmeasured; parent.LogicalUnmeasured |= frame.LogicalUnmeasured;
            return 256;
        }

        private long Push(ulong row, AnalysisIndexedFilter? query, CancellationToken token)
        {
            // Nesting deeper than 257 frames including the sentinel is rejected as malformed.
            if (_frames.Count > 257) throw Invalid();
            // Directories get their child range for later Steps; other nodes get an empty one.
            AnalysisIndexedPathRecord record = Graph.ReadPathRowRecord(row, token);
            AnalysisNode node = record.Node;
            var frame = new Frame(node.Id, node.ParentId, row,
                node.Kind == AnalysisKind.Directory ? Graph.Children(record.RootIndex, node.Id, token) : default);
            // The work cost starts from the node's own cost and grows for charged files.
            long cost = AnalysisIndexedFilter.Cost(node);
            bool file = node is { Kind: AnalysisKind.File, IncludedByPolicy: true };
            // Without a real filter every node is visible and none is marked a match.
            if (!Filtered) frame.Visible = true;
            else if (file)
            {
                // A file shows when it matches or when the filter keeps it as context; context is
                // asked only for non-matches.
                frame.Match = query!.Matches(node.Id, token); frame.Truth = query.Truth(node.Id, token);
                frame.Context = !frame.Match && query.IsContext(node.Id, token);
                frame.Visible = frame.Match || frame.Context;
            }
            else if (node is { Kind: AnalysisKind.Directory, IncludedByPolicy: true })
                frame.Visible = frame.Match = query!.NamespaceMatches(node, _frames.Select(static item => item.Id), Graph.Header.Freshness);
            // Only included directories are marked incomplete, and only when the graph's namespace
            // coverage is not Complete.
            frame.Incomplete = node is { Kind: AnalysisKind.Directory, IncludedByPolicy: true } && Graph.Header.Coverage != NamespaceCoverage.Complete;
            // Only included files that match are charged; a context file is visible but adds
            // nothing.
            if (file && (!Filtered || frame.Match))
            {
                AnalysisObject? target = Object(node.ObjectId, token);
                // A file with no object, or whose object has no length, counts as Unsupported.
                AnalysisMeasurement length = target?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported);
                frame.ChargedFile = true;
                // Paths is 1 at each charged file and sums upward, so a directory's Paths counts
                // its charged files.
                frame.Amount.Paths = 1;
                frame.Logical.Add(length);
                // Without placements each included file is charged at its own path.
                if (Placements is null)
                    frame.Amount.Charge(Metric == AnalysisMetric.Files ? AnalysisMeasurement.Known(1) : length, false);
                // Evidence is looked up only when the Unmeasured index is open and the object
                // exists; the logical flag also needs an unknown length.
                if (Unmeasured is not null && target is not null && IsUnmeasured(node, target, token))
                { frame.Unmeasured = true; frame.LogicalUnmeasured = !length.IsKnown; }
                // A charged file costs 512 more, plus two per character of its object id.
                cost += 512 + (target?.Id.Length ?? 0) * 2L;
            }
            _frames.Push(frame);
            return cost;
        }

        /// <summary>
        /// Any of three keys marks the file: its path, its verified identity when it has one, or
        /// its object's missing facts.
        /// </summary>
        private bool IsUnmeasured(AnalysisNode node, AnalysisObject target, CancellationToken token)
            => Unmeasured!.FindRange(AnalysisObjectChargeIndex.UnmeasuredPathKey(node.Id), token).Count != 0
               || target.VerifiedIdentity is not null && Unmeasured.FindRange(AnalysisGraphKeys.ObjectIdentity(target), token).Count != 0
               || Unmeasured.FindRange(AnalysisObjectChargeIndex.MissingObjectFactsKey(target.Id), token).Count != 0;

        /// <summary>
        /// A placement key repeats the charge: parent, id, path, aliases, amount, state and flags,
        /// then the shared reference statistics. Bit 1 is a charge shared by several verified paths,
        /// bit 2 a missing identity and bit 4 a directory's own allocation.
        /// </summary>
        private void Place(Frame frame, byte[] key)
        {
            // A key is 50 bytes, or 50 plus statistics for a shared charge that carries them, and
            // must start with this frame's id, the prefix Step searched.
            if (key.Length is not (50 or 50 + AnalysisPathStatistics.EncodedBytes) || BinaryPrimitives.ReadUInt64BigEndian(key) != frame.Id) throw Invalid();
            // Offsets: path at 16, aliases at 24, amount from 32 to 47, state at 48, flags at 49;
            // bytes 8 to 15 are not read here.
            ulong path = BinaryPrimitives.ReadUInt64BigEndian(key.AsSpan(16)), aliases = BinaryPrimitives.ReadUInt64BigEndian(key.AsSpan(24));
            var state = (MeasurementState)key[48]; byte flags = key[49]; UInt128 value = Read128(key.AsSpan(32));
            // Only bits 1, 2 and 4 may be set, the state must be defined, and an unmeasured charge
            // must carry amount 0.
            if (flags > 7 || !Enum.IsDefined(state) || state != MeasurementState.Known && value != 0) throw Invalid();
            var measurement = state == MeasurementState.Known ? AnalysisMeasurement.Known(value) : AnalysisMeasurement.Missing(state);
            bool unverified = (flags & 2) != 0;
            // Every charge adds to the frame's total, whichever bucket it also goes to.
            frame.Amount.Charge(measurement, unverified);
            // The directory bit wins when both bucket bits are set; a charge in neither bucket
            // must be the frame's own path, and anything else throws.
            if ((flags & 4) != 0)
            {
                var bucket = frame.Directory ??= new Bucket(AnalysisHierarchyBucketKind.Files);
                bucket.Amount.Charge(measurement, unverified); bucket.Charges++;
            }
            else if ((flags & 1) != 0)
            {
                var bucket = frame.Shared ??= new Bucket(AnalysisHierarchyBucketKind.Shared);
                bucket.Amount.Charge(measurement, unverified); bucket.Charges++; bucket.Objects++;
                bucket.Aliases = checked(bucket.Aliases + aliases);
                if (key.Length > 50) (bucket.Reference ??= new()).Add(AnalysisPathStatistics.Read(key.AsSpan(50), aliases));
            }
            else if (path == frame.Id) frame.OwnCharge = true;
            else throw Invalid();
        }

        private void WriteBuckets(Frame frame, CancellationToken token)
        {
            // The directory bucket is written before the shared one, so a parent's bucket records
            // keep that order.
            foreach (Bucket? bucket in new[] { frame.Directory, frame.Shared })
            {
                if (bucket is null) continue;
                // Magic at 0, parent at 4, kind at 12, amount from 13 to 92, objects at 93,
                // aliases at 101, charges at 109, reference flag at 117, statistics from 118.
                byte[] bytes = new byte[4 + 8 + 1 + Amount.EncodedBytes + 24 + 1 + AnalysisPathStatistics.EncodedBytes];
                BinaryPrimitives.WriteUInt32LittleEndian(bytes, BucketMagic);
                BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(4), frame.Id);
                bytes[12] = (byte)bucket.Kind;
                bucket.Amount.Write(bytes.AsSpan(13));
                BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(93), bucket.Objects);
                BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(101), bucket.Aliases);
                BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(109), bucket.Charges);
                // Without a reference, the flag and statistics stay zero.
                if (bucket.Reference is not null)
                { bytes[117] = 1; AnalysisPathStatistics.Write(bytes.AsSpan(118), bucket.Reference.Export()); }
                _bucketWriter!.Append(bytes, token);
            }
        }

        private AnalysisHierarchyBucket DecodeBucket(byte[] bytes)
        {
            // The magic separates bucket records from row records; the kind and the reference flag
            // must each be 0 or 1.
            if (bytes.Length != 4 + 8 + 1 + Amount.EncodedBytes + 24 + 1 + AnalysisPathStatistics.EncodedBytes
                || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != BucketMagic || bytes[12] > 1 || bytes[117] > 1) throw Invalid();
            var amount = Amount.Read(bytes.AsSpan(13));
            ulong objects = BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(93)), aliases = BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(101));
            // ReferenceLogical stays null when no reference was stored.
            return new AnalysisHierarchyBucket(BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(4)), (AnalysisHierarchyBucketKind)bytes[12],
                amount.Export(Compatible), objects, aliases, BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(109)))
            { ReferenceLogical = bytes[117] == 1 ? AnalysisPathStatistics.Read(bytes.AsSpan(118), aliases) : null! };
        }

        /// <summary>
        /// Layout: tag, id, parent, graph row, amount, logical statistics, then flags and the filter
        /// truth.
        /// </summary>
        private static byte[] Encode(Frame frame)
        {
            // 4 + 24 + 80 + statistics + 2; DecodeFrame requires 174 bytes, so the statistics fill
            // 108 to 171, with flags at 172 and truth at 173.
            var bytes = new byte[4 + 24 + Amount.EncodedBytes + AnalysisPathStatistics.EncodedBytes + 2];
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, RowMagic);
            BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(4), frame.Id);
            BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(12), frame.Parent);
            BinaryPrimitives.WriteUInt64BigEndian(bytes.AsSpan(20), frame.Row);
            frame.Amount.Write(bytes.AsSpan(28));
            AnalysisPathStatistics.Write(bytes.AsSpan(108, AnalysisPathStatistics.EncodedBytes), frame.Logical.Export());
            // Seven flags on bits 1 to 64, so a valid byte is at most 127.
            bytes[172] = (byte)((frame.Incomplete ? 1 : 0) | (frame.Elsewhere ? 2 : 0) | (frame.Unmeasured ? 4 : 0) |
                (frame.LogicalUnmeasured ? 8 : 0) | (frame.Visible ? 16 : 0) | (frame.Match ? 32 : 0) | (frame.Context ? 64 : 0));
            bytes[173] = (byte)frame.Truth;
            return bytes;
        }

        private static Frame DecodeFrame(byte[] bytes)
        {
            // Rejects a wrong length or magic, the unused high bit and an undefined truth value.
            if (bytes.Length != 174 || BinaryPrimitives.ReadUInt32LittleEndian(bytes) != RowMagic || bytes[172] > 127
                || !Enum.IsDefined((AnalysisTruth)bytes[173])) throw Invalid();
            var frame = new Frame(BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(4)), BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(12)),
                BinaryPrimitives.ReadUInt64BigEndian(bytes.AsSpan(20)), default)
            { Amount = Amount.Read(bytes.AsSpan(28)), Truth = (AnalysisTruth)bytes[173] };
            // The sentinel id 0 is never stored, a path cannot be its own parent, and graph row 0
            // is rejected.
            if (frame.Id == 0 || frame.Id == frame.Parent || frame.Row == 0) throw Invalid();
            // The statistics go to LogicalTotals, which ExportLogical prefers; Logical stays
            // empty.
            frame.LogicalTotals = AnalysisPathStatistics.Read(bytes.AsSpan(108, AnalysisPathStatistics.EncodedBytes), 10_000_000UL);
            byte flags = bytes[172];
            frame.Incomplete = (flags & 1) != 0; frame.Elsewhere = (flags & 2) != 0; frame.Unmeasured = (flags & 4) != 0;
            frame.LogicalUnmeasured = (flags & 8) != 0; frame.Visible = (flags & 16) != 0; frame.Match = (flags & 32) != 0; frame.Context = (flags & 64) != 0;
            return frame;
        }

        private AnalysisHierarchyRow ToRow(Frame frame, AnalysisNode node)
        {
            // The node at the frame's graph row must still have the same id and parent.
            if (node.Id != frame.Id || node.ParentId != frame.Parent) throw Invalid();
            // A row counts as filter context only in a filtered view, when it is visible but not a
            // match.
            return new AnalysisHierarchyRow(AnalysisPathMetadata.From(node), frame.Amount.Export(Compatible), frame.Incomplete,
                frame.Elsewhere, frame.Match, frame.Visible, frame.Truth)
            {
                Logical = frame.ExportLogical(),
                IsFilterContext = Filtered && frame.Visible && !frame.Match,
                HasUnmeasuredEvidence = frame.Unmeasured,
                HasUnmeasuredLogicalEvidence = frame.LogicalUnmeasured
            };
        }

        internal void Seal(CancellationToken token)
        {
            // Sealing before the walk ends throws.
            if (!Finished) throw Invalid();
            // Each writer is flushed, its committed contents captured as a readable checkpoint,
            // and then disposed; all later reads go through the checkpoints.
            _rowWriter!.Flush(token); _rows = _rowWriter.CaptureCommitted(); _rowWriter.Dispose(); _rowWriter = null;
            _bucketWriter!.Flush(token); _buckets = _bucketWriter.CaptureCommitted(); _bucketWriter.Dispose(); _bucketWriter = null;
        }

        /// <summary>The walk inputs and the build workspace are needed only while building.</summary>
        internal void CloseBuildInputs()
        {
            // The finally clears the fields even when a Dispose throws, so Dispose does not close
            // them again.
            try { Placements?.Dispose(); Unmeasured?.Dispose(); }
            finally { Placements = null; Unmeasured = null; Workspace?.Dispose(); Workspace = null; }
        }

        internal IEnumerable<AnalysisSortInput> IdEntries(CancellationToken token)
        {
            // Rows are numbered from 1 in write order.
            for (ulong row = 1; row <= _rows!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                Frame frame = DecodeFrame(_rows.Read(row, token));
                // Keyed by path id, which FindRow uses to map an id to its row.
                yield return new AnalysisSortInput(new AnalysisSortEntry(Number(frame.Id), row), 256);
            }
        }

        /// <summary>
        /// One key per sort for every visible row: the sort byte, the parent, then the order key. Hidden
        /// rows keep their input count with null entries.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> OrderEntries(CancellationToken token)
        {
            for (ulong row = 1; row <= _rows!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                Frame frame = DecodeFrame(_rows.Read(row, token));
                AnalysisNode node = Graph.ReadPathRow(frame.Row, token);
                // Each visible row gets one key per sort kind with the kind byte first, so every
                // sort has its own key range in one index.
                for (int kind = 0; kind < SortCount; kind++)
                    yield return new AnalysisSortInput(frame.Visible ? new AnalysisSortEntry(Join([(byte)kind], OrderKey(kind, frame, node)), row) : null,
                        checked((int)(AnalysisIndexedFilter.Cost(node) + 256)));
            }
        }

        /// <summary>
        /// Sorts other than Name store MaxValue minus the value, so byte order lists larger values
        /// first. The byte after the parent puts rows with a known value before unknown ones.
        /// </summary>
        internal byte[] OrderKey(int kind, Frame frame, AnalysisNode node)
        {
            // The name key is used from its ninth byte, after the parent and a 0 byte; a root with
            // an empty name is keyed by its root id.
            if (kind == (int)AnalysisHierarchySort.Name)
                return Join(Number(frame.Parent), [0], AnalysisHierarchyNameKey.Create(frame.Parent, frame.Id, node.Name.Length == 0 ? node.RootId : node.Name).AsSpan(8).ToArray());
            // Sorts other than the three named below use the metric's active amount.
            AnalysisTotals totals = frame.Amount.Export(Compatible); AnalysisLogicalTotals logical = frame.ExportLogical();
            UInt128 active = Active(totals, Metric);
            (UInt128 value, bool unknown) = kind switch
            {
                (int)AnalysisHierarchySort.FileSize => (logical.KnownBytes, logical.KnownBytes == 0 && logical.UnknownFiles != 0),
                (int)AnalysisHierarchySort.Files => ((UInt128)logical.Files, false),
                (int)AnalysisHierarchySort.State => ((UInt128)(int)node.MetadataState, false),
                _ => (active, active == 0 && (!totals.CompatibleBasis || totals.Missing.Count != 0 || frame.Unmeasured))
            };
            // Values 10 and 3 store MaxValue − 10 and MaxValue − 3, so 10 comes first in byte
            // order; the trailing id breaks ties.
            byte[] order = new byte[16]; Write128(order, UInt128.MaxValue - value);
            // Unknown rows get byte 1 and come after every known row of the same parent.
            return Join(Number(frame.Parent), [unknown ? (byte)1 : (byte)0], order, Number(frame.Id));
        }

        internal IEnumerable<AnalysisSortInput> GeometryEntries(CancellationToken token)
        {
            for (ulong row = 1; row <= _rows!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                Frame frame = DecodeFrame(_rows.Read(row, token));
                // A hidden row still produces an input, with a null entry.
                if (!frame.Visible) { yield return new AnalysisSortInput(null, 256); continue; }
                AnalysisTreeItem item = AnalysisIndexedChart.Row(ToRow(frame, Graph.ReadPathRow(frame.Row, token)), Metric);
                // Each geometry entry costs 1024.
                yield return new AnalysisSortInput(new AnalysisSortEntry(AnalysisGeometryOrder.Key(frame.Parent, item), row), 1024);
            }
            for (ulong row = 1; row <= _buckets!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisHierarchyBucket bucket = DecodeBucket(_buckets.Read(row, token));
                // A bucket entry carries its bucket row with BucketToken set, which GeometryItem
                // uses to tell it from a path row; it sorts among its parent's path items.
                yield return new AnalysisSortInput(new AnalysisSortEntry(AnalysisGeometryOrder.Key(bucket.ParentId,
                    AnalysisGeometryOrder.Bucket(bucket, Metric)), row | AnalysisGeometryOrder.BucketToken), 1024);
            }
        }

        internal IEnumerable<AnalysisSortInput> BucketEntries(CancellationToken token)
        {
            for (ulong row = 1; row <= _buckets!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisHierarchyBucket bucket = DecodeBucket(_buckets.Read(row, token));
                // Keyed by parent, then kind, which lets ReadBuckets find a parent's buckets by
                // prefix.
                yield return new AnalysisSortInput(new AnalysisSortEntry(Join(Number(bucket.ParentId), [(byte)bucket.Kind]), row), 512);
            }
        }

        /// <summary>A null id yields no object. The id must match exactly one object index entry.</summary>
        internal AnalysisObject? Object(string? id, CancellationToken token)
        {
            if (id == null) return null;
            AnalysisIndexRange range = Graph.Find(AnalysisIndexedGraphRevision.ObjectIds, AnalysisGraphKeys.Text(id), false, token);
            // No entry or more than one both throw.
            if (range.Count != 1) throw Invalid();
            return Graph.ReadObject(Graph.ReadIndex(AnalysisIndexedGraphRevision.ObjectIds, range.First, token).Value, token);
        }

        internal Frame ReadFrame(ulong row, CancellationToken token) => DecodeFrame(_rows!.Read(row, token));

        internal AnalysisHierarchyRow Decode(ulong row, CancellationToken token, out AnalysisNode node)
        {
            Frame frame = ReadFrame(row, token);
            node = Graph.ReadPathRow(frame.Row, token);
            return ToRow(frame, node);
        }

        /// <summary>The row record of a captured path, or null when the id is no captured path.</summary>
        internal ulong? FindRow(ulong path, CancellationToken token)
        {
            // Path 0 is the sentinel scope and never has a row.
            if (path == 0) return null;
            AnalysisIndexRange range = Ids!.FindRange(Number(path), token);
            // An id must appear at most once in the index.
            if (range.Count > 1) throw Invalid();
            return range.Count == 0 ? null : Ids.Read(range.First, token).Value;
        }

        internal AnalysisHierarchyRow ReadRow(ulong path, CancellationToken token, out AnalysisNode node)
        {
            Graph.PathRow(path, token);
            return Decode(FindRow(path, token) ?? throw Invalid(), token, out node);
        }

        /// <summary>
        /// Keys are stored largest first, so a descending read indexes straight into the range. An
        /// ascending read walks the known block backwards and then keeps the unknown block's order.
        /// </summary>
        internal static ulong Position(AnalysisSortedIndexReader index, byte[] prefix, AnalysisIndexRange range, ulong position,
            bool descending, CancellationToken token)
        {
            if (descending) return range.First + position;
            // Keys with 0 after the prefix form the known block, which starts the range because 0
            // sorts before 1.
            AnalysisIndexRange known = index.PrefixRange(Join(prefix, [0]), token);
            // With the range at 100, known rows 100 to 102 and unknown rows 103 and 104, ascending
            // positions 0, 1 and 2 map to 102, 101 and 100, and position 3 maps to 103.
            return position < known.Count ? known.First + known.Count - 1 - position : range.First + position;
        }

        /// <summary>The inverse of Position: the rank of an absolute index row.</summary>
        internal static ulong Rank(AnalysisSortedIndexReader index, byte[] prefix, AnalysisIndexRange range, ulong absolute,
            bool descending, CancellationToken token)
        {
            if (descending) return absolute - range.First;
            AnalysisIndexRange known = index.PrefixRange(Join(prefix, [0]), token);
            // Same layout as Position: row 101 read ascending gives 100 + 3 − 1 − 101 = 1.
            return absolute < known.First + known.Count ? known.First + known.Count - 1 - absolute : absolute - range.First;
        }

        internal AnalysisDatasetPage<AnalysisHierarchyRow> ReadOrdered(AnalysisSortedIndexReader index, byte[] prefix, ulong offset,
            int maximum, bool descending, CancellationToken token)
        {
            AnalysisIndexRange range = index.PrefixRange(prefix, token);
            // An offset equal to the count gives an empty page.
            if (offset > range.Count) throw new ArgumentOutOfRangeException(nameof(offset));
            var rows = ImmutableArray.CreateBuilder<AnalysisHierarchyRow>(); long bytes = 0;
            while (offset + (ulong)rows.Count < range.Count && rows.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                ulong at = Position(index, prefix, range, offset + (ulong)rows.Count, descending, token);
                AnalysisHierarchyRow row = Decode(index.Read(at, token).Value, token, out _);
                // Stops early once the page's byte budget is spent; the page still reports the
                // full count.
                if (!Fits(RowCost(row), ref bytes)) break;
                rows.Add(row);
            }
            return new AnalysisDatasetPage<AnalysisHierarchyRow>(offset, range.Count, rows.ToImmutable());
        }

        /// <summary>
        /// Finds a path's rank in an order index. With dropParent the index holds one parent's rows
        /// keyed without the parent, as a subset's order does.
        /// </summary>
        internal AnalysisTablePosition? Locate(ulong path, int kind, AnalysisSortedIndexReader index, bool dropParent,
            Func<ulong, bool> admitted, bool descending, CancellationToken token)
        {
            ulong? row = FindRow(path, token);
            if (row is null) return null;
            Frame frame = ReadFrame(row.Value, token);
            // Hidden rows, and rows whose parent the caller does not admit, have no position.
            if (!frame.Visible || !admitted(frame.Parent)) return null;
            AnalysisNode node = Graph.ReadPathRow(frame.Row, token);
            byte[] order = OrderKey(kind, frame, node);
            // With dropParent the index holds the kind, then the order key without its leading
            // 8-byte parent.
            byte[] prefix = dropParent ? [(byte)kind] : Join([(byte)kind], Number(frame.Parent));
            AnalysisIndexRange found = index.FindRange(Join([(byte)kind], dropParent ? order.AsSpan(8).ToArray() : order), token);
            if (found.Count == 0) return null;
            // An exact key must appear at most once.
            if (found.Count != 1) throw Invalid();
            AnalysisIndexRange range = index.PrefixRange(prefix, token);
            return new AnalysisTablePosition(frame.Parent, Rank(index, prefix, range, found.First, descending, token), range.Count);
        }

        internal async Task<ImmutableArray<ulong>> CaptureRangeAsync(DeviceIoScheduler io, AnalysisIoDevices device,
            AnalysisSortedIndexReader index, byte[] prefix, ulong first, ulong last, bool descending, Action<CancellationToken> validate,
            CancellationToken cancellation)
        {
            var ids = ImmutableArray.CreateBuilder<ulong>();
            ulong position = first;
            // Each I/O call revalidates, reopens the range and captures up to 512 ids; position
            // carries over between calls, so no row is taken twice.
            while (position <= last)
                await AnalysisIo.Run(io, device, token =>
                {
                    validate(token);
                    AnalysisIndexRange range = index.PrefixRange(prefix, token);
                    // The range is re-read on every call, so a range that has shrunk below last
                    // fails the capture.
                    if (last >= range.Count) throw new ArgumentOutOfRangeException(nameof(last));
                    // At most 512 rows are captured per I/O call.
                    for (int rows = 0; rows < 512 && position <= last; rows++, position++)
                    {
                        token.ThrowIfCancellationRequested();
                        ids.Add(ReadFrame(index.Read(Position(index, prefix, range, position, descending, token), token).Value, token).Id);
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            return ids.ToImmutable();
        }

        internal ImmutableArray<AnalysisHierarchyBucket> ReadBuckets(ulong parent, CancellationToken token)
        {
            AnalysisIndexRange range = BucketIndex!.PrefixRange(Number(parent), token);
            // A parent has at most its directory allocation and its shared bucket.
            if (range.Count > 2) throw Invalid();
            var buckets = ImmutableArray.CreateBuilder<AnalysisHierarchyBucket>();
            for (ulong at = 0; at < range.Count; at++) buckets.Add(ReadBucket(BucketIndex.Read(range.First + at, token).Value, token));
            return buckets.ToImmutable();
        }

        internal AnalysisHierarchyBucket ReadBucket(ulong row, CancellationToken token) => DecodeBucket(_buckets!.Read(row, token));

        /// <summary>Geometry items of a range, optionally re-parented under an Other scope key.</summary>
        internal AnalysisDatasetPage<AnalysisTreeItem> ReadGeometry(AnalysisIndexRange range, ulong offset, int maximum, string? parentKey,
            CancellationToken token)
        {
            if (offset > range.Count) throw new ArgumentOutOfRangeException(nameof(offset));
            var items = ImmutableArray.CreateBuilder<AnalysisTreeItem>(); long bytes = 0;
            while (offset + (ulong)items.Count < range.Count && items.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                AnalysisTreeItem item = GeometryItem(Geometry!.Read(range.First + offset + (ulong)items.Count, token).Value, token);
                // Estimated size: 640 plus two bytes per character of the key, name and name
                // evidence.
                long cost = 640L + item.Key.Length * 2L + item.Name.Length * 2L + (item.NameEvidence?.Length ?? 0) * 2L;
                if (!Fits(cost, ref bytes)) break;
                // With parentKey set, each item is re-parented under that key.
                items.Add(parentKey is null ? item : item with { ParentKey = parentKey });
            }
            return new AnalysisDatasetPage<AnalysisTreeItem>(offset, range.Count, items.ToImmutable());
        }

        /// <summary>
        /// With BucketToken set, the rest of the value is a bucket row; otherwise the value is a
        /// hierarchy row.
        /// </summary>
        internal AnalysisTreeItem GeometryItem(ulong value, CancellationToken token)
            => (value & AnalysisGeometryOrder.BucketToken) != 0
                ? AnalysisGeometryOrder.Bucket(ReadBucket(value & ~AnalysisGeometryOrder.BucketToken, token), Metric)
                : AnalysisIndexedChart.Row(Decode(value, token, out _), Metric);

        /// <summary>True when the path lies below the scope; scope 0 holds every path.</summary>
        internal bool Below(ulong path, ulong scope, CancellationToken token)
        {
            // The walk starts at the path's parent, so a path equal to the scope is not below it.
            if (scope == 0) return true;
            ulong id = Graph.ReadPath(path, token).ParentId;
            for (int depth = 0; id != 0; depth++)
            {
                if (id == scope) return true;
                // Ancestor chains longer than the walk's depth limit throw.
                if (depth > 257) throw Invalid();
                id = Graph.ReadPath(id, token).ParentId;
            }
            return false;
        }

        /// <summary>
        /// A mark that no longer resolves comes first, then one hidden by the filter, then one
        /// visible outside the scope. At most 512 marks or 20 ms per call.
        /// </summary>
        internal bool Classify(AnalysisMarkCounter counter, Func<ulong, bool> inScope, CancellationToken token)
        {
            int rows = 0; var timer = Stopwatch.StartNew();
            // The time check follows each mark, so one call can run past 20 ms by a single lookup.
            while (rows++ < 512 && counter.Next(out ulong path))
            {
                token.ThrowIfCancellationRequested();
                ulong? row = FindRow(path, token);
                // Checks run in order: no row, then hidden, then scope.
                counter.Count(row is null ? AnalysisMarkPlace.NoLongerPath
                    : !ReadFrame(row.Value, token).Visible ? AnalysisMarkPlace.Filtered
                    : inScope(path) ? AnalysisMarkPlace.InScope : AnalysisMarkPlace.VisibleOutsideScope);
                if (timer.ElapsedMilliseconds >= 20) break;
            }
            return true;
        }

        internal State Retain()
        {
            var graph = Graph.Retain();
            State? retained = null;
            try
            {
                // Shares the sealed rows, buckets and four indexes by retaining each; walk inputs
                // and the workspace are not carried over, and every index must already be set.
                retained = new State(graph, Metric, Compatible, Bases)
                {
                    Finished = true, _started = true, Filtered = Filtered, ScopeTotals = ScopeTotals, ScopeLogical = ScopeLogical,
                    ScopeUnmeasured = ScopeUnmeasured, ScopeLogicalUnmeasured = ScopeLogicalUnmeasured
                };
                retained._rows = _rows!.Retain(); retained._buckets = _buckets!.Retain();
                retained.Ids = Ids!.Retain(); retained.Order = Order!.Retain();
                retained.Geometry = Geometry!.Retain(); retained.BucketIndex = BucketIndex!.Retain();
                return retained;
            }
            catch { if (retained is not null) retained.Dispose(); else graph.Dispose(); throw; }
        }

        /// <summary>Every resource is closed even when an earlier one throws; the first failure is rethrown.</summary>
        public void Dispose()
        {
            Exception? failure = null;
            // Walk inputs and writers are usually null by now; the graph is released last.
            foreach (IDisposable? resource in new IDisposable?[] { Ids, Order, Geometry, BucketIndex, Placements, Unmeasured,
                _rowWriter, _bucketWriter, _rows, _buckets, Workspace, Graph })
            {
                try { resource?.Dispose(); }
                catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
            }
            // Rethrows the first exception with its stack, or an AggregateException nesting every
            // failure.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Collects matching included files below the examined paths in bounded batches, walking each
    /// folder's visible children.
    /// </summary>
    private sealed class FileCapture
    {
        private readonly State _state;
        private readonly int _maximum;
        /// <summary>
        /// Order-index ranges, each with its next position, so the walk runs depth first and can
        /// pause between batches.
        /// </summary>
        private readonly Stack<(AnalysisIndexRange Range, ulong Next)> _ranges = new();
        private readonly IEnumerator<ulong>? _rows;
        private bool _rowsDone;
        /// <summary>
        /// Collected file ids; the set also drops a file that is reached twice.
        /// </summary>
        private readonly HashSet<ulong> _ids = [];
        internal bool Complete => (_rows is null || _rowsDone) && _ranges.Count == 0;

        /// <summary>Examines the visible children of the given parents, then the given hierarchy rows.</summary>
        internal FileCapture(State state, IEnumerable<ulong> childrenOf, int maximum, IEnumerator<ulong>? rows = null)
        {
            _state = state; _maximum = maximum; _rows = rows;
            // Sort kind 0 keyed by a parent lists that parent's visible children, since hidden
            // rows have no order keys.
            foreach (ulong parent in childrenOf) _ranges.Push((state.Order!.PrefixRange(Join([0], Number(parent))), 0));
        }

        internal bool Batch(CancellationToken token)
        {
            var timer = Stopwatch.StartNew();
            // At most 512 steps or 20 ms per batch; Batch always returns true, and Complete tells
            // when the capture is done.
            for (int steps = 0; !Complete && steps < 512 && timer.ElapsedMilliseconds < 20; steps++)
            {
                token.ThrowIfCancellationRequested();
                ulong row;
                if (_ranges.Count != 0)
                {
                    var (range, next) = _ranges.Pop();
                    // An exhausted range is dropped by not pushing it back.
                    if (next == range.Count) continue;
                    // The advanced cursor goes back before the row is handled, so a directory's
                    // range lands on top and is walked first.
                    _ranges.Push((range, next + 1));
                    row = _state.Order!.Read(range.First + next, token).Value;
                }
                else if (_rows!.MoveNext()) row = _rows.Current;
                else { _rowsDone = true; continue; }
                AnalysisHierarchyRow value = _state.Decode(row, token, out AnalysisNode node);
                // Directories are not collected; their visible children are walked instead.
                if (node.Kind == AnalysisKind.Directory) { _ranges.Push((_state.Order!.PrefixRange(Join([0], Number(node.Id)), token), 0)); continue; }
                // Excluded files are skipped, and so are non-matching files in a filtered view.
                if (node is not { Kind: AnalysisKind.File, IncludedByPolicy: true } || _state.Filtered && !value.IsMatch) continue;
                // Only a new id counts toward the limit; going one past the maximum throws.
                if (_ids.Add(node.Id) && _ids.Count > _maximum)
                    throw new InvalidOperationException($"Refine this captured selection to at most {_maximum:N0} real paths, or choose a smaller folder.");
            }
            return true;
        }

        internal AnalysisSelection Selection(AnalysisDatasetDescriptor descriptor, AnalysisFilterSummary? filter, string scope)
        {
            SessionIdentity identity = descriptor.Identity;
            // Ids are sorted, so the selection does not depend on batch order.
            return new AnalysisSelection(identity.SessionId, identity.Epoch, identity.Revision, _ids.Order().ToImmutableArray())
            { Kind = AnalysisSelectionKind.Files, ScopeSummary = scope, FilterSummary = filter?.Request.Summary ?? "" };
        }
    }
}
