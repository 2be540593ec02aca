/*
 * Captures the remainder of one parent's geometry, the entries after the first Skipped ones, as a
 * standalone scope with its own totals, sorted row index and bucket list. BuildAsync creates a
 * SubsetState on the IO device, streams the remaining geometry into a Selected index while summing
 * amounts, then filters the parent's ordered rows through Selected into a per-scope Order index.
 * After that, the Subset owns the state through _owned, and every read, capture and classification
 * runs against it. The state holds its own retained snapshot, released only when the state is
 * disposed, so the scope can reopen the hierarchy or build siblings from it.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisDatasetHierarchy
{
    /// <summary>
    /// The captured Other scope of a parent: the geometry entries after the first skipped ones (the
    /// rows shown beside it), with their totals, their own ordered table and their buckets.
    /// </summary>
    public sealed class Subset : IAsyncDisposable
    {
        private readonly AnalysisOwnedDatasetIo<SubsetState> _owned;
        private readonly DeviceIoScheduler _io;
        private readonly AnalysisIoDevices _device;
        public AnalysisDatasetDescriptor Descriptor { get; }
        public AnalysisMetric Metric { get; }
        public AnalysisFilterSummary? Filter { get; }
        /// <summary>Parent of the captured geometry, zero for the scan scope.</summary>
        public ulong ParentId { get; }
        public int Skipped { get; }
        /// <summary>
        /// The key is built from "scope" for the scan scope or the parent's key, plus Skipped, so
        /// two scopes of the same parent with different skip counts get distinct keys.
        /// </summary>
        public string ScopeKey => AnalysisTree.OtherKey(ParentId == 0 ? "scope" : AnalysisTree.Key(ParentId), Skipped);
        /// <summary>Geometry entries in this scope, buckets included.</summary>
        public ulong GeometryCount { get; }
        public AnalysisTotals Totals { get; }
        public AnalysisLogicalTotals LogicalTotals { get; }
        public bool HasUnmeasuredEvidence { get; }
        public bool HasUnmeasuredLogicalEvidence { get; }
        internal AnalysisReportBases? MeasurementBases { get; }

        private Subset(SubsetState state, AnalysisDatasetDescriptor descriptor, AnalysisFilterSummary? filter, DeviceIoScheduler io,
            AnalysisIoDevices device)
        {
            Descriptor = descriptor; Metric = state.Snapshot.Metric; Filter = filter; ParentId = state.ParentId; Skipped = state.Skipped;
            // Only entries past the skipped prefix count; for example, a parent with 40 geometry
            // entries and Skipped 10 gives 30.
            GeometryCount = state.Geometry.Count - (ulong)state.Skipped;
            // These totals are final here only because the Selected sort in BuildAsync has already
            // enumerated every entry, which is what fills Amount, Logical and the unmeasured
            // flags.
            Totals = state.Amount.Export(state.Snapshot.Compatible); LogicalTotals = state.Logical.Export();
            HasUnmeasuredEvidence = state.Unmeasured; HasUnmeasuredLogicalEvidence = state.LogicalUnmeasured;
            MeasurementBases = state.Snapshot.Bases;
            _io = io; _device = device; _owned = new(state, io, device);
        }

        internal static async Task<Subset> BuildAsync(State snapshot, AnalysisDatasetDescriptor descriptor, AnalysisFilterSummary? filter,
            DeviceIoScheduler io, AnalysisIoDevices device, ulong parent, int skipped, CancellationToken cancellation)
        {
            // Creation runs on the IO device and takes its own retain on the snapshot, so the
            // caller's hierarchy may be disposed independently afterwards.
            SubsetState? state = await AnalysisIo.Run(io, device, token => SubsetState.Create(snapshot, parent, skipped, token), cancellation).ConfigureAwait(false);
            try
            {
                // Selected must exist before the order reads it.
                state.Selected = await Sort(state.SelectedEntries(cancellation), 10_000_000).ConfigureAwait(false);
                // OrderEntries probes Selected for every parent row, so this sort must follow the
                // one above; it is allowed a larger record limit because it covers every sort
                // kind.
                state.Order = await Sort(state.OrderEntries(cancellation), 50_000_010).ConfigureAwait(false);
                // The workspace is only needed while the two sorts run, so it is released before
                // the subset takes over.
                await AnalysisIo.Run(io, device, _ => { state.Workspace?.Dispose(); state.Workspace = null; return true; }, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                // A cancellation that arrives after the sorts still lands in the finally and
                // releases the whole state.
                var subset = new Subset(state, descriptor, filter, io, device);
                // The subset owns the state now, so the finally does not release it.
                state = null;
                return subset;
            }
            finally { if (state is not null) await AnalysisIo.ReleaseScratchAsync(io, device, state).ConfigureAwait(false); }

            // Builds a sparse external sort in the state's workspace, then acquires a reader over
            // it; the finally releases the build's scratch even after a successful acquire, so
            // only the reader stays alive.
            async Task<AnalysisSortedIndexReader> Sort(IEnumerable<AnalysisSortInput> entries, int maximum)
            {
                using IEnumerator<AnalysisSortInput> rows = entries.GetEnumerator();
                AnalysisSortedIndex index = await AnalysisExternalSort.BuildSparseAsync(state!.Workspace!, io, device, rows, cancellation,
                    maximumRecords: maximum).ConfigureAwait(false);
                try { return await AnalysisIo.Run(io, device, _ => index.Acquire(), cancellation).ConfigureAwait(false); }
                finally { await AnalysisIo.ReleaseScratchAsync(io, device, index).ConfigureAwait(false); }
            }
        }

        /// <summary>Reads one ordered block of the rows in this scope.</summary>
        public Task<AnalysisDatasetPage<AnalysisHierarchyRow>> ReadChildrenAsync(AnalysisHierarchySort sort, ulong offset = 0,
            int maximum = 128, CancellationToken cancellation = default, bool descending = true)
        {
            int kind = SortKind(sort); ValidateMaximum(maximum);
            // Rows are read from the scope's own Order index under the one-byte sort-kind prefix,
            // so they are keyed without the parent and paging covers only this scope.
            return _owned.RunAsync((state, token) => state.Snapshot.ReadOrdered(state.Order, [(byte)kind], offset, maximum, descending, token), cancellation);
        }

        public Task<AnalysisTablePosition?> LocateChildAsync(ulong path, AnalysisHierarchySort sort = AnalysisHierarchySort.Metric,
            bool descending = true, CancellationToken cancellation = default)
        {
            int kind = SortKind(sort);
            // The predicate accepts only rows whose parent is this scope's parent, so a path
            // elsewhere in the hierarchy is not placed in this table.
            return _owned.RunAsync((state, token) => state.Snapshot.Locate(path, kind, state.Order, true, parent => parent == ParentId, descending, token), cancellation);
        }

        public async Task<AnalysisCapturedTableRange> CaptureTableRangeAsync(ulong first, ulong last,
            AnalysisHierarchySort sort = AnalysisHierarchySort.Metric, bool descending = true, CancellationToken cancellation = default)
        {
            // At most 100,000 rows per capture: first 0 and last 99,999 passes (difference
            // 99,999), while last 100,000 is rejected.
            if (first > last || last - first >= 100_000) throw new ArgumentOutOfRangeException(nameof(first));
            int kind = SortKind(sort);
            // The admission is held until the awaited capture below completes, not just while it
            // starts.
            using var _ = AnalysisExplorerAdmission.Acquire();
            return await _owned.UseAsync(async state =>
            {
                var ids = await state.Snapshot.CaptureRangeAsync(_io, _device, state.Order, [(byte)kind], first, last, descending,
                    token => token.ThrowIfCancellationRequested(), cancellation).ConfigureAwait(false);
                SessionIdentity identity = Descriptor.Identity;
                return new AnalysisCapturedTableRange(new AnalysisSelection(identity.SessionId, identity.Epoch, identity.Revision, ids)
                { ScopeSummary = "Captured Other small items rows" }, first, last, 0);
            }).ConfigureAwait(false);
        }

        public async Task<AnalysisSelection> CaptureMatchingFilesAsync(int maximumPaths = 100_000, CancellationToken cancellation = default)
        {
            if (maximumPaths is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(maximumPaths));
            using var _ = AnalysisExplorerAdmission.Acquire();
            return await _owned.UseAsync(async state =>
            {
                using IEnumerator<ulong> rows = state.SelectedRows(cancellation).GetEnumerator();
                // Paths come from the Selected index in stored order, and the capture pulls them
                // from the enumerator batch by batch.
                var capture = new FileCapture(state.Snapshot, [], maximumPaths, rows);
                while (!capture.Complete)
                    await AnalysisIo.Run(_io, _device, token => capture.Batch(token), cancellation).ConfigureAwait(false);
                return capture.Selection(Descriptor, Filter, "Matching files in Other small items");
            }).ConfigureAwait(false);
        }

        public async Task<AnalysisSelectionVisibility> ClassifyMarksAsync(ImmutableHashSet<ulong> marks, CancellationToken cancellation = default)
        {
            // The counter is filled across several IO runs and disposed only after its result has
            // been read.
            using var counter = new AnalysisMarkCounter(marks);
            using var _ = AnalysisExplorerAdmission.Acquire();
            return await _owned.UseAsync(async state =>
            {
                while (!counter.Complete)
                    await AnalysisIo.Run(_io, _device, token => state.Snapshot.Classify(counter, path => state.Contains(path, token), token), cancellation).ConfigureAwait(false);
                return counter.Result(Descriptor.Identity);
            }).ConfigureAwait(false);
        }

        /// <summary>Reads the buckets of the parent that fell into this scope.</summary>
        public Task<ImmutableArray<AnalysisHierarchyBucket>> ReadBucketsAsync(CancellationToken cancellation = default)
            => _owned.RunAsync((state, token) => state.Buckets.Select(row => state.Snapshot.ReadBucket(row, token)).ToImmutableArray(), cancellation);

        /// <summary>Reads any path row of the retained hierarchy.</summary>
        public Task<AnalysisHierarchyRow> ReadSnapshotRowAsync(ulong path, CancellationToken cancellation = default)
            => _owned.RunAsync((state, token) => state.Snapshot.ReadRow(path, token, out _), cancellation);

        /// <summary>Reads this scope's geometry, re-parented under its Other key.</summary>
        public Task<AnalysisDatasetPage<AnalysisTreeItem>> ReadGeometryAsync(ulong offset = 0, int maximum = 128,
            CancellationToken cancellation = default)
        {
            // The same maximum rule as the ordered reads applies here.
            ValidateMaximum(maximum);
            // The range starts after the skipped entries and its length is reduced by the same
            // amount; items are reported under ScopeKey rather than under the real parent.
            return _owned.RunAsync((state, token) => state.Snapshot.ReadGeometry(
                new AnalysisIndexRange(state.Geometry.First + (ulong)state.Skipped, state.Geometry.Count - (ulong)state.Skipped),
                offset, maximum, ScopeKey, token), cancellation);
        }

        /// <summary>Reads the first geometry block of any path of the retained hierarchy.</summary>
        public Task<AnalysisDatasetPage<AnalysisTreeItem>> ReadSnapshotGeometryAsync(ulong parent, int maximum = 128,
            CancellationToken cancellation = default)
        {
            // Unlike ReadGeometryAsync, this reads any parent from offset 0 with no re-keying, and
            // the parent is checked first.
            ValidateMaximum(maximum);
            return _owned.RunAsync((state, token) =>
            {
                state.Snapshot.Graph.RequireParent(parent, token);
                return state.Snapshot.ReadGeometry(state.Snapshot.Geometry!.PrefixRange(Number(parent), token), 0, maximum, null, token);
            }, cancellation);
        }

        /// <summary>Opens the whole retained hierarchy again, independently disposable.</summary>
        public Task<AnalysisDatasetHierarchy> OpenHierarchyAsync(CancellationToken cancellation = default)
            => _owned.RunAsync((state, _) =>
            {
                // The new hierarchy takes its own retain, so disposing it leaves this subset's
                // snapshot open; if construction throws, that retain is closed on the worker
                // instead.
                State retained = state.Snapshot.Retain();
                try { return new AnalysisDatasetHierarchy(retained, Descriptor, Filter, _io, _device); }
                catch { AnalysisIo.CloseOnWorker(retained); throw; }
            }, cancellation);

        /// <summary>Creates another Other scope from the same retained hierarchy.</summary>
        public async Task<Subset> CreateSiblingAsync(ulong parent, int skipped, CancellationToken cancellation = default)
        {
            using var admission = AnalysisExplorerAdmission.Acquire();
            // Built from this subset's snapshot, which Create retains again, so the sibling is
            // disposed independently of this subset.
            return await _owned.UseAsync(state => BuildAsync(state.Snapshot, Descriptor, Filter, _io, _device, parent, skipped, cancellation)).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposal goes through the owner, which releases the readers, any workspace and the
        /// retained snapshot.
        /// </summary>
        public ValueTask DisposeAsync() => _owned.DisposeAsync();
    }

    /// <summary>
    /// Mutable working state of one scope; BuildAsync fills Selected and Order in that order before
    /// a Subset wraps it, and Dispose releases everything it holds.
    /// </summary>
    internal sealed class SubsetState : IAnalysisScratchOwned
    {
        internal readonly State Snapshot;
        internal readonly ulong ParentId;
        internal readonly int Skipped;
        internal readonly AnalysisIndexRange Geometry;
        internal AnalysisScratchWorkspace? Workspace;
        /// <summary>
        /// Both are assigned in BuildAsync before any reader uses them; Dispose still tolerates
        /// null in case the build failed first.
        /// </summary>
        internal AnalysisSortedIndexReader Selected = null!, Order = null!;
        /// <summary>
        /// Bucket ids in geometry order, collected as a side effect of enumerating SelectedEntries.
        /// </summary>
        internal readonly List<ulong> Buckets = [];
        internal readonly Amount Amount = new();
        internal readonly AnalysisPathStatistics Logical = new();
        internal bool Unmeasured, LogicalUnmeasured;

        private SubsetState(State snapshot, ulong parent, int skipped, AnalysisIndexRange geometry)
        { Snapshot = snapshot; ParentId = parent; Skipped = skipped; Geometry = geometry; }

        internal static SubsetState Create(State source, ulong parent, int skipped, CancellationToken token)
        {
            // At least one entry is shown beside the Other scope; skipping every entry leaves an empty scope.
            if (skipped < 1) throw new ArgumentOutOfRangeException(nameof(skipped));
            source.Graph.RequireParent(parent, token);
            AnalysisIndexRange geometry = source.Geometry!.PrefixRange(Number(parent), token);
            // Skipped may equal the entry count, which leaves a scope with zero geometry entries.
            if ((ulong)skipped > geometry.Count) throw new ArgumentOutOfRangeException(nameof(skipped));
            // The retain is taken only after validation; from here until the state exists, a
            // failure disposes just the retain, and afterwards the state's Dispose releases it
            // together with the workspace.
            State retained = source.Retain();
            SubsetState? state = null;
            try
            {
                state = new SubsetState(retained, parent, skipped, geometry);
                state.Workspace = retained.Graph.BorrowWorkspace();
                return state;
            }
            catch { if (state is not null) state.Dispose(); else retained.Dispose(); throw; }
        }

        /// <summary>
        /// Rows and buckets after the skipped entries. Amounts and evidence are complete only after
        /// the sequence is fully enumerated.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> SelectedEntries(CancellationToken token)
        {
            // Positions are relative to the parent's prefix range, so a Skipped of 10 starts at
            // the eleventh entry.
            for (ulong at = (ulong)Skipped; at < Geometry.Count; at++)
            {
                token.ThrowIfCancellationRequested();
                ulong value = Snapshot.Geometry!.Read(Geometry.First + at, token).Value;
                // A set BucketToken bit marks a bucket rather than a path frame; clearing the bit
                // gives the bucket id.
                if ((value & AnalysisGeometryOrder.BucketToken) != 0)
                {
                    ulong bucket = value & ~AnalysisGeometryOrder.BucketToken;
                    AnalysisTotals totals = Snapshot.ReadBucket(bucket, token).Totals;
                    // Sums are checked, so an overflow throws rather than wrapping.
                    Amount.Known = checked(Amount.Known + totals.Known); Amount.Unverified = checked(Amount.Unverified + totals.IdentityUnverified);
                    foreach (var pair in totals.Missing) Amount.Missing[(int)pair.Key] = checked(Amount.Missing[(int)pair.Key] + pair.Value);
                    Buckets.Add(bucket);
                    // A bucket contributes a null sort entry, so it never appears in Selected, but
                    // its size figure is still passed along.
                    yield return new AnalysisSortInput(null, 512);
                    continue;
                }
                Frame frame = Snapshot.ReadFrame(value, token);
                Amount.Add(frame.Amount); Logical.Add(frame.ExportLogical());
                Unmeasured |= frame.Unmeasured; LogicalUnmeasured |= frame.LogicalUnmeasured;
                // Paths are keyed by their number, which lets OrderEntries and Contains test
                // membership with FindRange.
                yield return new AnalysisSortInput(new AnalysisSortEntry(Number(value), value), 512);
            }
        }

        /// <summary>The parent's ordered rows that fell into this scope, keyed without the parent.</summary>
        internal IEnumerable<AnalysisSortInput> OrderEntries(CancellationToken token)
        {
            // For each sort kind, the parent's block of the hierarchy order is scanned under the
            // key of that kind byte plus the parent number.
            for (int kind = 0; kind < SortCount; kind++)
            {
                AnalysisIndexRange range = Snapshot.Order!.PrefixRange(Join([(byte)kind], Number(ParentId)), token);
                for (ulong at = 0; at < range.Count; at++)
                {
                    token.ThrowIfCancellationRequested();
                    AnalysisSortEntry entry = Snapshot.Order.Read(range.First + at, token);
                    // Only rows captured in Selected, and so past the skipped prefix, keep a real
                    // entry; the others yield null with their size figure.
                    bool selected = Selected.FindRange(Number(entry.Value), token).Count != 0;
                    // The first nine key bytes, the kind byte and parent prefix, are dropped and
                    // the kind byte is put back, so entries are keyed by kind alone.
                    yield return new AnalysisSortInput(selected ? new AnalysisSortEntry(Join([(byte)kind], entry.Key.AsSpan(9).ToArray()), entry.Value) : null,
                        entry.Key.Length + 256);
                }
            }
        }

        internal IEnumerable<ulong> SelectedRows(CancellationToken token)
        {
            // The index is read from position 1 through Count inclusive.
            for (ulong at = 1; at <= Selected.Count; at++) { token.ThrowIfCancellationRequested(); yield return Selected.Read(at, token).Value; }
        }

        /// <summary>True when the path is one of this scope's rows or lies below one.</summary>
        internal bool Contains(ulong path, CancellationToken token)
        {
            ulong id = path;
            // Walks up the parent chain from the path until it reaches a direct child of ParentId
            // or the root.
            for (int depth = 0; ; depth++)
            {
                // More than 257 ancestor steps is treated as a corrupt chain and throws.
                if (depth > 257) throw Invalid();
                AnalysisNode node = Snapshot.Graph.ReadPath(id, token);
                if (node.ParentId == ParentId)
                    return Snapshot.FindRow(id, token) is { } row && Selected.FindRange(Number(row), token).Count != 0;
                // The ParentId check above comes first, so for the scan scope (ParentId zero),
                // top-level paths are matched before reaching the root means false.
                if (node.ParentId == 0) return false;
                id = node.ParentId;
            }
        }

        public void Dispose()
        {
            // The snapshot is disposed in the finally, so a failing reader or workspace dispose
            // still releases the retain.
            try { Order?.Dispose(); Selected?.Dispose(); Workspace?.Dispose(); }
            finally { Snapshot.Dispose(); }
        }
    }
}
