/*
 * Collects the distinct path ids of a captured group in small resumable batches and exposes a
 * narrowed "Other" scope of a grouping as a Subset with its own totals and read operations. A
 * MemberCapture either walks the member and reference placement collections in order (no key, or
 * "scope") or walks one group's prefix range in a sorted index, decoding each stored placement and
 * checking it against the group hash. Subset copies counts and totals out of a SubsetState when it
 * is built, then gives that state to an owned I/O wrapper, and every later read runs through that
 * wrapper. Creating a subset holds an explorer admission until the new subset is returned.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable
{
    sealed record Event(
        AnalysisGroupDefinition Definition,
        AnalysisGroupKind Kind,
        EventKind EventKind,
        ulong Path,
        AnalysisMeasurement Logical,
        AnalysisObjectCharge? Charge = null,
        bool SharedElsewhere = false
    );
    /// <summary>
    /// Decoded from stored bytes by DecodePlacement. A Path of 0 is treated as invalid data when
    /// members are captured.
    /// </summary>
    sealed record Placement(
        byte[] GroupHash,
        ulong Path,
        ulong Event,
        UInt128 Known,
        UInt128 Unverified,
        ImmutableDictionary<MeasurementState, ulong> Missing,
        bool SharedElsewhere,
        bool Reference
    );
    /// <summary>
    /// Resumable cursor over placement records: _collection and _position keep its place between
    /// Batch calls, so callers repeat Batch until Complete is true.
    /// </summary>
    sealed class MemberCapture
    {
        readonly AnalysisScratchVectorCheckpoint[] _placements;
        readonly AnalysisSortedIndexReader? _order;
        readonly AnalysisIndexRange _range;
        readonly byte[]? _hash;
        readonly int _maximum;
        readonly State _state;
        readonly bool _filesOnly;
        /// <summary>
        /// Index into _placements of the collection being read. _position counts the entries
        /// already consumed in that collection or in _range.
        /// </summary>
        int _collection;
        ulong _position;

        internal string Label { get; }
        internal readonly HashSet<ulong> Ids = [];
        internal bool Complete => _collection == _placements.Length;

        internal MemberCapture(State state, string? key, int maximum, CancellationToken token, bool filesOnly = false)
        {
            _maximum = maximum;
            _state = state;
            _filesOnly = filesOnly;
            // With no group key, both collections are walked without a hash check or an up-front
            // size check; only the distinct-id limit in Batch applies.
            if (key is null || key == "scope")
            {
                _placements = new[] { state.MemberPlacements, state.ReferencePlacements };
                Label = "All captured groups";
                return;
            }
            AnalysisDatasetGroup definition = state.Group(key, token);
            // Any kind other than Custom reads from the reference order and placements; Custom
            // groups read from the member ones.
            bool filesOnlyGroup = definition.Kind != AnalysisGroupKind.Custom;
            // Skipped in files-only mode, because non-file members are dropped later and the
            // captured count can end up below Members.
            if (!filesOnly && definition.Members > (ulong)maximum) throw Limit();
            _hash = Hash(key);
            _order = filesOnlyGroup ? state.ReferenceOrder : state.MemberOrder;
            _placements = new[] { filesOnlyGroup ? state.ReferencePlacements : state.MemberPlacements };
            // The prefix is the group hash followed by one zero byte. The range length must equal
            // the group's Members count, or the stored data is rejected.
            _range = _order.PrefixRange(Join(_hash, [0]), token);
            if (_range.Count != definition.Members) throw Invalid();
            Label = definition.Definition.Label;
        }

        /// <summary>
        /// Work per call is bounded: it stops after 512 loop passes, once the estimated reservation
        /// reaches 262,144, or after 20 ms. Moving on to the next collection also uses up one pass.
        /// </summary>
        internal void Batch(CancellationToken token)
        {
            var timer = Stopwatch.StartNew();
            long reservation = 0;
            for (int examined = 0;
                !Complete && examined < 512 && reservation < 262_144L;
                examined++)
            {
                token.ThrowIfCancellationRequested();
                AnalysisScratchVectorCheckpoint current = _placements[_collection];
                ulong total = _order is null ? current.Count : _range.Count;
                if (_position == total) { _collection++; _position = 0; continue; }
                // Without an index, item numbers start at 1 because of the pre-increment (position
                // 0 reads item 1). With an index, the entry at First + position gives the item
                // number.
                ulong item = _order is null ? ++_position : _order.Read(_range.First + _position++, token).Value;
                byte[] bytes = current.Read(item, token);
                // Cost estimate per record: a 100-byte record adds 100 * 3 + 256 = 556.
                reservation += bytes.Length * 3L + 256L;
                Placement placement = DecodePlacement(bytes);
                if (placement.Path == 0 || _hash is not null && !placement.GroupHash.AsSpan().SequenceEqual(_hash))
                    throw Invalid();
                if (_filesOnly)
                {
                    AnalysisNode node = _state.Graph.ReadPath(placement.Path, token);
                    reservation += AnalysisIndexedFilter.Cost(node);
                    // Nodes that are not files, or that the policy excludes, are skipped without
                    // being added and do not count toward the maximum.
                    if (node.Kind != AnalysisKind.File || !node.IncludedByPolicy) continue;
                }
                // Duplicate paths are ignored. The limit fails only when the number of distinct
                // ids goes above _maximum.
                if (Ids.Add(placement.Path) && Ids.Count > _maximum) throw Limit();
                if (timer.ElapsedMilliseconds >= 20) break;
            }
        }

        InvalidOperationException Limit() => new(
            $"Refine this captured selection to at most {_maximum:N0} real paths, or choose a smaller group.");
    }
    public sealed partial class Subset : IAsyncDisposable
    {
        /// <summary>
        /// Holds the SubsetState. Every read below reaches the state only through RunAsync or
        /// UseAsync on this wrapper.
        /// </summary>
        readonly AnalysisOwnedDatasetIo<SubsetState> _owned;
        readonly DeviceIoScheduler _io;
        readonly AnalysisIoDevices _device;
        public AnalysisDatasetDescriptor Descriptor { get; }
        public AnalysisMetric Metric { get; }
        public AnalysisGroupingDimension Dimension { get; }
        public AnalysisFilterSummary Filter { get; }
        public string? ParentKey { get; }
        public int Skipped { get; }
        public string ScopeKey => AnalysisTree.OtherKey(ParentKey ?? "scope", Skipped);
        public ulong Rows { get; }
        public ulong GeometryCount { get; }
        public ulong MemberPaths { get; }
        public ulong ChargeCount { get; }
        public AnalysisTotals Totals { get; }
        public AnalysisLogicalTotals LogicalTotals { get; }
        public AnalysisDatasetGroup? ScopeGroup { get; }
        public bool Unknown { get; }
        internal AnalysisReportBases MeasurementBases { get; }
        Subset(SubsetState state, AnalysisDatasetDescriptor descriptor, AnalysisFilterSummary filter,
            DeviceIoScheduler io, AnalysisIoDevices device)
        {
            Descriptor = descriptor; Metric = state.Snapshot.Metric; Dimension = state.Snapshot.Dimension;
            Filter = filter; ParentKey = state.ParentKey; Skipped = state.Skipped; Rows = state.Rows;
            // Skipped entries are left out: 10 geometry entries with 3 skipped gives 7.
            GeometryCount = state.Geometry.Count - (ulong)Skipped;
            MemberPaths = state.MemberCount; ChargeCount = state.ChargeCount;
            Totals = state.Amount.Export(state.Snapshot.Totals.CompatibleBasis, state.Logical.Files); LogicalTotals = state.Logical.ExportLogical();
            Unknown = state.Unknown;
            MeasurementBases = state.Snapshot.MeasurementBases;
            // Copy of the parent group carrying this subset's totals and counts. Shared figures
            // are kept only when the state is shared; otherwise they become a zeroed record on the
            // subset's compatible basis. ReferenceLogical is replaced only for a
            // SharedAcrossGroups parent.
            ScopeGroup = state.Parent is null ? null : state.Parent with {
                Totals = Totals, Logical = LogicalTotals, Members = MemberPaths, Charges = ChargeCount,
                Shared = state.Shared ? state.Parent.Shared : new(0, 0, 0, ImmutableDictionary<MeasurementState, ulong>.Empty, Totals.CompatibleBasis),
                SharedCharges = state.Shared ? state.Parent.SharedCharges : 0,
                ReferenceLogical = state.Parent.Kind == AnalysisGroupKind.SharedAcrossGroups ? LogicalTotals : state.Parent.ReferenceLogical };
            _io = io; _device = device;
            // Created last, after every property has been copied from the state.
            _owned = new(state, io, device);
        }
        internal static async Task<Subset> CreateAsync(AnalysisDatasetGrouping owner, string? parent,
            int skipped, CancellationToken cancellation)
        {
            using var admission = AnalysisExplorerAdmission.Acquire();
            // The admission is held until the new subset has been returned.
            return await owner._owned.UseAsync(state => CreateAsync(state, parent, skipped, owner.Descriptor,
                owner.Filter, owner._io, owner._device, cancellation)).ConfigureAwait(false);
        }
        public async Task<Subset> CreateSiblingAsync(string? parent, int skipped,
            CancellationToken cancellation = default)
        {
            using var admission = AnalysisExplorerAdmission.Acquire();
            // Built from the snapshot this subset came from, so siblings share one base grouping
            // and are not nested inside this subset.
            return await _owned.UseAsync(state => CreateAsync(state.Snapshot, parent, skipped, Descriptor, Filter,
                _io, _device, cancellation)).ConfigureAwait(false);
        }
        public Task<AnalysisDatasetGrouping> OpenSnapshotAsync(CancellationToken cancellation = default) =>
            _owned.RunAsync((state, _) =>
            {
                // Retains the snapshot state for the new grouping. If construction throws, the
                // retained state is closed on the worker before the exception is rethrown.
                State retained = state.Snapshot.Retain();
                try { return new AnalysisDatasetGrouping(retained, Descriptor, _io, _device, Filter); }
                catch { AnalysisIo.CloseOnWorker(retained); throw; }
            }, cancellation);
        public Task<AnalysisDatasetPage<AnalysisTreeItem>> ReadGeometryAsync(ulong offset = 0, int maximum = 128,
            CancellationToken cancellation = default) => _owned.RunAsync((state, token) => state.ReadGeometry(offset, maximum, token), cancellation);
        public Task<AnalysisDatasetPage<AnalysisTreeItem>> ReadChildGeometryAsync(string groupKey, ulong offset = 0,
            int maximum = 128, CancellationToken cancellation = default) => _owned.RunAsync((state, token) =>
        {
            // Child geometry exists only in an overview scope. The key must name an existing group
            // before its geometry is read from the snapshot.
            if (!state.Overview) throw new InvalidOperationException("This Other scope has no child accounting groups.");
            state.RequireGroup(groupKey, token);
            return state.Snapshot.ReadGeometry(groupKey, offset, maximum, token);
        }, cancellation);
        public Task<AnalysisDatasetGroup> ReadGroupAsync(string groupKey,
            CancellationToken cancellation = default) => _owned.RunAsync((state, token) =>
            {
                AnalysisDatasetGroup group = state.RequireGroup(groupKey, token);
                // The group key is still checked outside an overview, but the scope's own group is
                // returned in its place.
                return state.Overview ? group : ScopeGroup!;
            }, cancellation);
        public Task<AnalysisDatasetPage<AnalysisDatasetGroup>> ReadGroupsAsync(ulong offset = 0, int maximum = 128,
            AnalysisTableSort sort = AnalysisTableSort.ActiveMetric, bool descending = true,
            CancellationToken cancellation = default) => _owned.RunAsync((state, token) =>
        {
            if (!state.Overview) throw new InvalidOperationException("This Other scope contains group members, not group categories.");
            // Each row is read from the snapshot summaries and paired with a cost estimate: a
            // 200-byte summary costs 200 * 3 + 1024 = 1624.
            return state.ReadTable(sort, offset, maximum, descending, (source, ct) =>
            {
                byte[] bytes = state.Snapshot.Summaries.Read(source, ct);
                return (DecodeSummary(bytes), bytes.Length * 3L + 1024);
            }, token);
        }, cancellation);
    }
}
