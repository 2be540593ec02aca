/*
 * Builds and serves a table of per-object charge rows derived from an indexed analysis graph.
 * BuildAsync drives the nested State machine in small time- and byte-bounded slices on the I/O
 * scheduler. The machine groups object cohorts by identity key, collects their included file
 * aliases and, for OnDisk, storage facts and then directory facts, and appends one encoded Row per
 * emitted charge to a scratch vector. After Seal, the rows are externally sorted into a sparse
 * index keyed by parent, so ReadChargesAsync can page one parent's children while
 * ReadAllChargesAsync pages rows by position. On success the State is handed to the owned-dataset
 * wrapper, which all later reads and builders go through; on failure its scratch is released.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Collections.Immutable;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Instances come only from BuildAsync, which hands over a finished, sealed and indexed State;
/// DisposeAsync passes disposal on to the owned wrapper.
/// </summary>
public sealed class AnalysisObjectChargeIndex : IAsyncDisposable
{
    /// <summary>
    /// Holds the built State; every query and builder below reaches the state through UseAsync or
    /// RunAsync on this wrapper rather than touching it directly.
    /// </summary>
    private readonly AnalysisOwnedDatasetIo<State> _owned;
    private readonly DeviceIoScheduler _io;
    private readonly AnalysisIoDevices _device;
    /// <summary>
    /// Passes the State both as its graph and as itself, together with the fixed Descriptor, Metric
    /// and Totals of this index.
    /// </summary>
    internal Task<AnalysisComparisonEntities> IndexComparisonEntitiesAsync(CancellationToken cancellation) =>
        _owned.UseAsync(state => AnalysisComparisonEntities.BuildAsync(state.Graph, Descriptor, Metric, Totals, state, _io, _device, cancellation));
    internal Task<AnalysisDatasetGrouping> BuildGroupingAsync(AnalysisGroupingDimension dimension, CancellationToken cancellation) =>
        _owned.UseAsync(source => AnalysisDatasetGrouping.BuildAsync(source, Descriptor, Metric, Totals, dimension, _io, _device, cancellation));

    public AnalysisDatasetDescriptor Descriptor { get; }
    public AnalysisMetric Metric { get; }
    /// <summary>
    /// Computed once in the constructor from the finished State and not recomputed afterwards.
    /// </summary>
    public AnalysisTotals Totals { get; }

    /// <summary>
    /// Base estimated cost, in bytes, charged for any graph item; PathBytes, FactBytes and Step
    /// results add string sizes on top of it.
    /// </summary>
    private const long ItemBytes = 1024;
    /// <summary>
    /// Upper bound on the summed estimated cost of one returned page; a single charge above it is
    /// treated as corrupt data.
    /// </summary>
    private const long PageByteLimit = 256 * 1024;
    /// <summary>
    /// Shared cap for the per-group component buffer, the build-wide basis buffer and the
    /// per-object filter fact buffer.
    /// </summary>
    private const long BufferByteLimit = 2 * 1024 * 1024;
    /// <summary>
    /// Most distinct component ids one group, or one filtered object, may hold before the build
    /// fails with IOException.
    /// </summary>
    private const int ComponentLimit = 256;
    /// <summary>
    /// Decode rejects rows whose object row or alias count is above this.
    /// </summary>
    private const ulong ItemLimit = 10_000_000;
    /// <summary>
    /// Most parent steps allowed in one ancestor walk; a longer chain is reported as invalid data,
    /// which also ends walks over cyclic parent links.
    /// </summary>
    private const int DepthLimit = 257;
    /// <summary>
    /// Written as the first four bytes of every encoded row and checked by Decode to reject data
    /// that is not a row.
    /// </summary>
    private const uint RowMagic = 843272001;
    /// <summary>
    /// Size of the optional reference-statistics tail that follows the fixed 72-byte row.
    /// </summary>
    private const int StatisticsBytes = 64;
    /// <summary>
    /// Graph index numbers passed to ReadIndex and Find: the first for object-to-path aliases, the
    /// second for facts.
    /// </summary>
    private const int AliasIndex = 2;
    private const int FactIndex = 3;

    /// <summary>
    /// Reached only after the State is sealed and indexed, so Totals here reflects the final sums
    /// of the whole build.
    /// </summary>
    private AnalysisObjectChargeIndex(State state, AnalysisDatasetDescriptor descriptor, DeviceIoScheduler io, AnalysisIoDevices device)
    {
        Descriptor = descriptor;
        Metric = state.Metric;
        Totals = state.Totals();
        _owned = new AnalysisOwnedDatasetIo<State>(state, io, device);
        _io = io;
        _device = device;
    }

    /// <summary>
    /// The unmeasured-cohort stream is supplied only for UniqueFileSize and OnDisk, and report
    /// bases only for OnDisk; other metrics get null for both.
    /// </summary>
    public Task<AnalysisDatasetHierarchy> BuildHierarchyAsync(CancellationToken cancellation = default) =>
        _owned.UseAsync(state => AnalysisDatasetHierarchy.BuildAsync(
            state.Graph, Descriptor, Metric, state.PlacementEntries(cancellation),
            Totals.CompatibleBasis, _io, _device, cancellation, state.Query,
            Metric is AnalysisMetric.UniqueFileSize or AnalysisMetric.OnDisk
                ? state.UnmeasuredCohorts(cancellation) : null,
            Metric == AnalysisMetric.OnDisk ? state.ReportBases() : null));

    internal static async Task<AnalysisObjectChargeIndex> BuildAsync(
        AnalysisIndexedGraphReader source,
        AnalysisDatasetDescriptor descriptor,
        AnalysisMetric metric,
        DeviceIoScheduler io,
        AnalysisIoDevices device,
        CancellationToken cancellation,
        AnalysisIndexedFilter? query = null)
    {
        // Holds one of the two slots in Builds for the whole build; the outer finally returns it
        // even on failure or cancellation.
        await Builds.WaitAsync(cancellation).ConfigureAwait(false);
        State? state = null;
        try
        {
            // Creating the State retains the graph and borrows scratch space, so it runs on the
            // I/O scheduler like every later step.
            state = await AnalysisIo.Run(io, device, _ => State.Create(source, metric, query), cancellation).ConfigureAwait(false);
            while (!state.Finished)
            {
                // Each scheduled slice runs up to 512 Steps and stops early once the returned byte
                // estimates reach 256 KiB or 20 ms pass; the outer loop keeps scheduling slices
                // until the machine reaches Done.
                await AnalysisIo.Run(io, device, token =>
                {
                    const int rowQuantum = 512;
                    const long byteQuantum = 256 * 1024;
                    const int timeQuantumMs = 20;
                    int items = 0;
                    long bytes = 0;
                    var timer = Stopwatch.StartNew();
                    // The post-increment compares items before it grows, so steps with items 0
                    // through 511 pass and exactly rowQuantum steps can run.
                    while (!state.Finished && items++ < rowQuantum && bytes < byteQuantum)
                    {
                        token.ThrowIfCancellationRequested();
                        bytes += state.Step(token);
                        // Checked after the step, so each slice makes at least one step of
                        // progress even on a slow device.
                        if (timer.ElapsedMilliseconds >= timeQuantumMs) break;
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            await AnalysisIo.Run(io, device, token =>
            {
                // Seal throws unless the machine reached Done, and swaps the writer for the
                // read-only row view that Entries reads.
                state.Seal(token);
                return true;
            }, cancellation).ConfigureAwait(false);
            {
                using var entries = state.Entries(cancellation).GetEnumerator();
                // Sorts Entries into a sparse index in the scratch workspace; the index's own
                // scratch is released even if acquiring it into the State fails.
                var index = await AnalysisExternalSort.BuildSparseAsync(state.Workspace!, io, device, entries, cancellation).ConfigureAwait(false);
                try { await AnalysisIo.Run(io, device, _ => { state.Index = index.Acquire(); return true; }, cancellation).ConfigureAwait(false); }
                finally { await AnalysisIo.ReleaseScratchAsync(io, device, index).ConfigureAwait(false); }
            }
            // The workspace is disposed only after the sort that used it; clearing the field keeps
            // State.Dispose from disposing it a second time.
            await AnalysisIo.Run(io, device, _ =>
            {
                state.Workspace!.Dispose();
                state.Workspace = null;
                return true;
            }, cancellation).ConfigureAwait(false);
            var result = new AnalysisObjectChargeIndex(state, descriptor, io, device);
            // Ownership has moved into the result, so nulling the local stops the finally block
            // from releasing the State's scratch.
            state = null;
            return result;
        }
        finally
        {
            try
            {
                // Only a failed or cancelled build still holds state here; its scratch is released
                // before the build slot is returned.
                if (state is not null)
                    await AnalysisIo.ReleaseScratchAsync(io, device, state).ConfigureAwait(false);
            }
            finally { Builds.Release(); }
        }
    }

    public Task<AnalysisDatasetPage<AnalysisObjectCharge>> ReadChargesAsync(
        ulong parent, ulong offset = 0, int maximum = 256, CancellationToken cancellation = default) =>
        _owned.RunAsync((state, token) =>
        {
            // Page size must be between 1 and 512.
            if (maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(parent));
            // The parent is checked against the graph before any index lookup.
            state.Graph.RequireParent(parent, token);
            // With incompatible measurement bases no charges are exposed: only offset 0 is
            // accepted, and the page is empty with a total of 0.
            if (!Totals.CompatibleBasis)
            {
                if (offset != 0) throw new ArgumentOutOfRangeException(nameof(offset));
                return new AnalysisDatasetPage<AnalysisObjectCharge>(0, 0, ImmutableArray<AnalysisObjectCharge>.Empty);
            }
            // Keys from Entries begin with the parent's 8-byte big-endian id, so this prefix range
            // holds exactly that parent's rows: known before unknown, larger measurement first,
            // then by id.
            var range = state.Index!.PrefixRange(Key(parent), token);
            // An offset equal to the range count is allowed and yields an empty page.
            if (offset > range.Count) throw new ArgumentOutOfRangeException(nameof(offset));
            var page = ImmutableArray.CreateBuilder<AnalysisObjectCharge>();
            long pageBytes = 0;
            // Stops at maximum items or at the end of the range; the byte budget below can close
            // the page sooner.
            while (offset + (ulong)page.Count < range.Count && page.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                // The index entry's value is the row number stored by Entries, which Read decodes
                // and resolves against the graph.
                var charge = state.Read(state.Index.Read(range.First + offset + (ulong)page.Count, token).Value, token, out var itemBytes);
                // A charge larger than the whole budget could never fit, so it is treated as
                // invalid instead of producing endless empty pages; otherwise the page closes at
                // the first charge that would overflow it. Example: three charges estimated at 100
                // KiB each give a page of two, since the third would bring the total to 300 KiB.
                if (itemBytes > PageByteLimit) throw Invalid();
                if (itemBytes > PageByteLimit - pageBytes) break;
                page.Add(charge);
                pageBytes += itemBytes;
            }
            // The total is the full range count, so callers advance by the page length, not by
            // maximum.
            return new AnalysisDatasetPage<AnalysisObjectCharge>(offset, range.Count, page.ToImmutable());
        }, cancellation);

    public Task<AnalysisDatasetPage<AnalysisObjectCharge>> ReadAllChargesAsync(
        ulong offset = 0, int maximum = 256, CancellationToken cancellation = default) =>
        _owned.RunAsync((state, token) =>
        {
            // Reads rows in build order by position, with the same zero-total rule when bases are
            // incompatible.
            var total = Totals.CompatibleBasis ? state.Count : 0;
            if (offset > total || maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(offset));
            var page = ImmutableArray.CreateBuilder<AnalysisObjectCharge>();
            long pageBytes = 0;
            while ((ulong)(long)offset + (ulong)page.Count < total && page.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                // Rows are numbered from 1, hence the +1 on the zero-based offset.
                var charge = state.Read(offset + (ulong)page.Count + 1UL, token, out var itemBytes);
                if (itemBytes > PageByteLimit) throw Invalid();
                if (itemBytes > PageByteLimit - pageBytes) break;
                page.Add(charge);
                pageBytes += itemBytes;
            }
            return new AnalysisDatasetPage<AnalysisObjectCharge>(offset, total, page.ToImmutable());
        }, cancellation);

    /// <summary>
    /// A charge counts toward chart area only with compatible bases and a known measurement; under
    /// UniqueFileSize it must also lack the identity-unverified flag.
    /// </summary>
    public bool ContributesChartArea(AnalysisObjectCharge charge) =>
        Totals.CompatibleBasis && charge.Measurement.IsKnown
        && (Metric != AnalysisMetric.UniqueFileSize || !charge.IdentityUnverified);

    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    /// <summary>
    /// Big-endian, so bytewise key order in the sorted index equals numeric order.
    /// </summary>
    private static byte[] Key(ulong value)
    {
        var key = new byte[sizeof(ulong)];
        BinaryPrimitives.WriteUInt64BigEndian(key, value);
        return key;
    }

    /// <summary>
    /// The leading byte 2 keeps these text-id keys apart from UnmeasuredPathKey's byte-3 keys when
    /// both feed the same sort in UnmeasuredCohorts.
    /// </summary>
    internal static byte[] MissingObjectFactsKey(string id) =>
        [2, .. AnalysisGraphKeys.Text(id)];

    internal static byte[] UnmeasuredPathKey(ulong id) => [3, .. Key(id)];

    /// <summary>
    /// Layout: 4-byte magic; six little-endian ulongs (id, parent, path, object row, fact row,
    /// alias count) at bytes 4 to 51; a 16-byte big-endian measurement at 52; the state byte at 68;
    /// flags at 69; two zero bytes; then the optional 64-byte statistics tail. An unknown
    /// measurement is stored as 0.
    /// </summary>
    private static byte[] Encode(Row row)
    {
        var bytes = new byte[row.ReferenceLogical is null ? 72 : 72 + StatisticsBytes];
        BinaryPrimitives.WriteUInt32LittleEndian(bytes, RowMagic);
        var values = new[] { row.Id, row.Parent, row.Path, row.Object, row.Fact, row.Aliases };
        for (var i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(4 + i * sizeof(ulong)), values[i]);
        Write128(bytes.AsSpan(52), row.Measurement.Value ?? 0);
        bytes[68] = (byte)row.Measurement.State;
        bytes[69] = row.Flags;
        if (row.ReferenceLogical is not null)
            AnalysisPathStatistics.Write(bytes.AsSpan(72), row.ReferenceLogical);
        return bytes;
    }

    private static Row Decode(byte[] bytes)
    {
        // Rejects a wrong length, a wrong magic, a state byte above 5, flags outside the three low
        // bits, or non-zero padding.
        if ((bytes.Length != 72 && bytes.Length != 72 + StatisticsBytes) ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != RowMagic ||
            bytes[68] > 5 || bytes[69] > 7 ||
            bytes[70] != 0 || bytes[71] != 0) throw Invalid();
        var values = new ulong[6];
        for (var i = 0; i < values.Length; i++)
            values[i] = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(4 + i * sizeof(ulong)));
        var size = Read128(bytes.AsSpan(52));
        var state = (MeasurementState)bytes[68];
        // Id and path are never 0, and a non-known measurement must carry size 0.
        if (values[0] == 0 || values[2] == 0 || values[3] > ItemLimit ||
            values[5] > ItemLimit ||
            (state != MeasurementState.Known && size != 0)) throw Invalid();
        // Flag value 4 marks rows with no object, whose parent equals their path and whose alias
        // count is 0. Otherwise object and alias count are non-zero, bit value 1 is set exactly
        // when the alias count exceeds 1, and bit value 2 requires an alias count of 1. Example:
        // flags 1 with 3 aliases decodes, while flags 1 with 1 alias throws.
        var missing = (bytes[69] & 4) != 0;
        var directory = (bytes[69] & 1) != 0;
        var unverified = (bytes[69] & 2) != 0;
        if (missing
            ? values[3] != 0 || values[5] != 0 || directory || values[1] != values[2]
            : values[3] == 0 || values[5] == 0 || directory != (values[5] > 1) ||
              unverified && values[5] != 1)
            throw Invalid();
        var reference = bytes.Length == 72 ? null
            : AnalysisPathStatistics.Read(bytes.AsSpan(72), values[5]);
        // The statistics tail is valid only on rows with bit value 1 set and a non-zero file
        // total.
        if (reference is not null && (!directory || reference.Files == 0)) throw Invalid();
        return new Row(
            values[0], values[1], values[2], values[3], values[4], values[5],
            state == MeasurementState.Known ? AnalysisMeasurement.Known(size) : AnalysisMeasurement.Missing(state),
            bytes[69], reference);
    }

    /// <summary>
    /// Estimated memory for a path: the base cost, plus two bytes per UTF-16 char of Name, plus
    /// RawName's length.
    /// </summary>
    private static long PathBytes(AnalysisNode node) =>
        ItemBytes + node.Name.Length * 2L + node.RawName.Length;

    /// <summary>
    /// The same estimate for a fact, adding 32 bytes of overhead per include entry.
    /// </summary>
    private static long FactBytes(StorageFact fact) =>
        ItemBytes + fact.Id.Length * 2L + (fact.ObjectId?.Length ?? 0) * 2L +
        fact.ComponentId.Length * 2L + fact.BasisId.Length * 2L + fact.Method.Length * 2L +
        fact.Includes.Sum(static entry => 32L + entry.Length * 2L);

    /// <summary>
    /// Process-wide: at most two BuildAsync calls run at once across all instances.
    /// </summary>
    private static readonly SemaphoreSlim Builds = new(2, 2);

    /// <summary>
    /// Build stages in the order Step visits them; the Match stages run only when a query filter is
    /// set, and Done ends the build.
    /// </summary>
    private enum Stage
    {
        Objects, Aliases, AliasAncestors, CommonAncestor, Facts, Emit, UnknownAliases,
        Directories, DirectoryOwner, MatchObjects, MatchFacts, MatchAliases, MatchAncestors,
        MatchEvaluate, Done
    }

    /// <summary>
    /// Mutable build cursor and results. Each Step call does one bounded unit of work and returns
    /// its estimated byte cost for BuildAsync's slice budget.
    /// </summary>
    internal sealed class State : IAnalysisScratchOwned, IDisposable
    {
        private readonly AnalysisIndexedGraphReader _graph;
        /// <summary>
        /// BuildAsync disposes and clears Workspace after the sort, and sets Index from the sorted
        /// result.
        /// </summary>
        internal AnalysisScratchWorkspace? Workspace;
        internal AnalysisSortedIndexReader? Index;
        internal readonly AnalysisMetric Metric;
        private AnalysisScratchVector? _writer;
        private AnalysisScratchVectorCheckpoint? _rows;
        /// <summary>
        /// _object is the 1-based next cohort to read. _identity, _first, _representative, _parent,
        /// _paths and _roots describe the current group of cohorts sharing one identity key and are
        /// cleared by Reset, while _count persists across groups.
        /// </summary>
        private Stage _stage = Stage.Objects;
        private ulong _object = 1, _objectRow = 0, _representativeObject = 0, _currentPaths = 0,
            _alias, _fact, _directoryAt, _count, _paths, _parent, _representative;
        private readonly AnalysisPathStatistics _referenceLogical = new();
        private AnalysisIndexRange _aliases, _facts, _directories;
        private AnalysisObject? _current, _first;
        private AnalysisNode? _directory;
        private readonly Dictionary<string, Component> _components = new(StringComparer.Ordinal);
        private Component? _pendingDirectory;
        private byte[]? _identity;
        private string? _version;
        private bool _changed, _conflictingComponents, _directoryEmission;
        private uint _roots;
        /// <summary>
        /// One set per graph root, holding the basis ids of components emitted for groups that
        /// touched that root; Totals compares these sets.
        /// </summary>
        private readonly HashSet<string>[] _bases;
        private long _componentBytes, _basisBytes;
        private readonly HashSet<ulong> _ancestors = [];
        private ulong _walk;
        private int _steps, _emit;
        private Component[] _selected = [];
        private AnalysisMeasurement? _override;
        private readonly Dictionary<MeasurementState, ulong> _missing = [];
        /// <summary>
        /// Sums of emitted measurements for rows with and without an identity; _missing counts rows
        /// for each non-known state.
        /// </summary>
        private System.UInt128 _known, _unverified;
        internal AnalysisIndexedFilter? Query;
        /// <summary>
        /// _groupFirst is the first cohort of the current group, so matching can re-read the
        /// group's cohorts.
        /// </summary>
        private ulong _groupFirst, _matchObject, _matchObjRow, _matchAlias, _matchFact;
        private AnalysisIndexRange _matchAliases, _matchFacts;
        private AnalysisObject? _matchObj;
        private AnalysisNode? _matchNode;
        private readonly Dictionary<string, StorageFact> _queryFacts = new(StringComparer.Ordinal);
        private AnalysisMeasurement _queryAllocation;
        private long _queryFactBytes;
        private bool _eligible, _contextPass, _emitForPath;

        private State(AnalysisIndexedGraphReader graph, AnalysisScratchWorkspace workspace, AnalysisScratchVector writer, AnalysisMetric metric)
        {
            _graph = graph;
            Workspace = workspace;
            _writer = writer;
            Metric = metric;
            // One basis set per root, aligned with the root indices used in the _roots bitmask.
            _bases = graph.Header.Roots.Select(_ => new HashSet<string>(StringComparer.Ordinal)).ToArray();
        }

        internal static State Create(AnalysisIndexedGraphReader source, AnalysisMetric metric, AnalysisIndexedFilter? query)
        {
            // On failure, each acquired resource is disposed in reverse order; on success, the
            // retained graph is released later by Dispose.
            var graph = source.Retain();
            AnalysisScratchWorkspace? workspace = null; AnalysisScratchArena? arena = null;
            AnalysisScratchVector? writer = null;
            try
            {
                workspace = graph.BorrowWorkspace();
                arena = workspace.CreateArena();
                writer = new AnalysisScratchVector(arena, 10_000_000, 2029758, true);
                // The arena now belongs to the writer, so the catch path disposes it only if the
                // writer was never created.
                arena = null;
                return new State(graph, workspace, writer, metric) { Query = query };
            }
            catch
            {
                try { writer?.Dispose(); arena?.Dispose(); }
                finally { try { workspace?.Dispose(); } finally { graph.Dispose(); } }
                throw;
            }
        }

        /// <summary>
        /// Yields one sort input per stored row: the comparison entity key paired with the row
        /// number, plus a size hint from the path, key and version text. Rows without an object
        /// pass null detail to EntityKey.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> ComparisonEntries(CancellationToken token)
        {
            for (ulong row = 1; row <= Count; row++)
            {
                token.ThrowIfCancellationRequested();
                var value = Decode(_rows!.Read(row, token));
                var pathRow = _graph.PathRow(value.Path, token);
                var node = _graph.ReadPathRow(pathRow, token);
                var detail = value.Object is 0 ? null : _graph.ReadObject(value.Object, token);
                var key = AnalysisComparisonEntities.EntityKey(Metric, node, pathRow, detail);
                yield return new AnalysisSortInput(new(key, row),
                    checked((int)(PathBytes(node) + key.Length + ItemBytes + (detail?.VersionEvidence?.Length ?? 0) * 2L)));
            }
        }

        internal bool Finished => _stage == Stage.Done;
        internal ulong Count => _rows!.Count;
        internal AnalysisIndexedGraphReader Graph => _graph;

        /// <summary>
        /// Dispatches on _stage; every case either handles one item or changes stage and returns at
        /// least 1, so a slice never stalls at zero progress.
        /// </summary>
        internal long Step(CancellationToken token)
        {
            switch (_stage)
            {
                case Stage.Objects:
                    // When all cohorts are read, an open group is emitted first; its completion
                    // returns here and, with no group open, StartDirectories moves on.
                    if (_object > _graph.ObjectCohortCount)
                    {
                        if (_first is not null) PrepareEmission(); else StartDirectories(token);
                        return 1;
                    }
                    var cohort = _graph.ReadObjectCohort(_object, token);
                    // A new identity key closes the group. _object is not advanced here, so after
                    // the group is emitted and Reset clears _identity, this same cohort starts the
                    // next group. A group with no included file is dropped instead.
                    if (_identity is not null && !_identity.AsSpan().SequenceEqual(cohort.Key)) {
                        if (_first is not null) { PrepareEmission(); return cohort.Key.Length; }
                        Reset();
                    }
                    if (_identity is null) _groupFirst = _object;
                    _identity = cohort.Key;
                    _object++;
                    _current = _graph.ReadObject(cohort.Value, token);
                    _objectRow = cohort.Value;
                    _currentPaths = 0;
                    _aliases = _graph.Aliases(_current.Id, token);
                    _alias = 0; _stage = Stage.Aliases;
                    return ItemBytes + cohort.Key.Length + (_current.VersionEvidence?.Length ?? 0) * 2L;
                case Stage.Aliases:
                    if (_alias == _aliases.Count)
                    {
                        // Facts are gathered only for OnDisk, and only for objects that
                        // contributed at least one included file path.
                        if (Metric is not AnalysisMetric.OnDisk || _currentPaths == 0)
                            _stage = Stage.Objects;
                        else
                        {
                            _facts = _graph.Find(FactIndex, AnalysisGraphKeys.FactOwner(_current!.Id, null), false, token);
                            _fact = 0;
                            _stage = Stage.Facts;
                        }
                        return 1;
                    }
                    var path = _graph.ReadPathRowRecord(_graph.ReadIndex(AliasIndex, _aliases.First + _alias++, token).Value, token);
                    var node = path.Node;
                    // Aliases that are missing, not files or excluded by policy contribute
                    // nothing, but still cost bytes.
                    if (node is null || node.Kind is not AnalysisKind.File || !node.IncludedByPolicy) return node is null ? ItemBytes : PathBytes(node);
                    if (_first is null)
                    {
                        _first = _current!;
                        _representative = path.Node!.Id;
                        _representativeObject = _objectRow;
                    }
                    // A difference in logical length or version evidence between objects of one
                    // group marks it changed; PrepareEmission then reports the measurement as
                    // Changed for UniqueFileSize and OnDisk.
                    _changed |= _first.LogicalLength != _current!.LogicalLength;
                    if (_current.VersionEvidence is { } version)
                        { if (_version is null) _version = version; else _changed |= _version != version; }
                    // With a query, counts and reference statistics are taken at match time
                    // instead, for matching paths only.
                    if (Query is null) _count = checked(_count + 1);
                    if (Query is null) _referenceLogical.Add(_current!.LogicalLength);
                    _paths = checked(_paths + 1);
                    _currentPaths++;
                    // Bitmask of roots touched by the group, later used to credit basis ids to
                    // those roots.
                    _roots |= 1U << path.RootIndex;
                    // The first path sets _parent; a path under a different parent, for a verified
                    // identity, starts a walk that lifts _parent to the nearest common ancestor.
                    if (_paths == 1) _parent = path.Node!.ParentId;
                    else if (_parent != 0 && _parent != path.Node!.ParentId && _first.VerifiedIdentity is not null)
                    {
                        // Seeding 0 into the set gives the common-ancestor walk a stop at the top
                        // of the tree.
                        _ancestors.Clear(); _ancestors.Add(0); _walk = path.Node!.ParentId; _steps = 0;
                        _stage = Stage.AliasAncestors;
                    }
                    return PathBytes(path.Node!);
                case Stage.AliasAncestors:
                    // Collects the new path's ancestor ids; revisiting an id or exceeding
                    // DepthLimit means a cycle or a corrupt tree.
                    if (_walk is 0) { _steps = 0; _stage = Stage.CommonAncestor; return 1; }
                    if (++_steps > DepthLimit || !_ancestors.Add(_walk))
                        throw Invalid();
                    var aliasParent = _graph.ReadPath(_walk, token);
                    _walk = aliasParent.ParentId;
                    return PathBytes(aliasParent);
                case Stage.CommonAncestor:
                    // Climbs from _parent until it meets the collected chain. Example: paths under
                    // a/b and a/c give _parent b and a chain of c, a and their ancestors; b's
                    // parent a is in the chain, so _parent becomes a.
                    if (_ancestors.Contains(_parent)) { _stage = Stage.Aliases; return 1; }
                    if (++_steps > DepthLimit)
                        throw Invalid();
                    var parent = _graph.ReadPath(_parent, token);
                    _parent = parent.ParentId;
                    return PathBytes(parent);
                case Stage.Facts:
                    // Each fact owned by the object becomes a component; duplicate component ids
                    // are checked in AddComponent.
                    if (_fact == _facts.Count) { _stage = Stage.Objects; return 1; }
                    var factRow = _graph.ReadIndex(FactIndex, _facts.First + _fact++, token).Value;
                    var detail = _graph.ReadFact(factRow, token);
                    AddComponent(new Component(detail, factRow));
                    return FactBytes(detail);
                case Stage.Emit:
                    // After the last row, filtered groups continue through the filter, directory
                    // groups return to the directory scan, unverified identity groups go on to
                    // per-alias emission, and the rest start the next cohort.
                    if (_emit == EmissionCount)
                    {
                        if (Query is not null) { FinishFilteredEmission(); }
                        else if (_directoryEmission) { Reset(); _stage = _pendingDirectory is null ? Stage.Directories : Stage.DirectoryOwner; }
                        else if (_first!.VerifiedIdentity is null) _stage = Stage.UnknownAliases;
                        else { Reset(); _stage = Stage.Objects; }
                        return 1;
                    }
                    Emit(token);
                    // Flat cost per emitted row.
                    return 128;
                case Stage.UnknownAliases:
                    // Unverified identity rows are emitted once per included alias of the current
                    // object, each with its own path and parent.
                    if (_alias == _aliases.Count) { Reset(); _stage = Stage.Objects; return 1; }
                    var alias = _graph.ReadPathRow(_graph.ReadIndex(AliasIndex, _aliases.First + _alias++, token).Value, token);
                    if (alias is { Kind: AnalysisKind.File, IncludedByPolicy: true })
                    {
                        _representative = alias.Id; _parent = alias.ParentId; _emit = 0;
                        _stage = Stage.Emit;
                    }
                    return PathBytes(alias);
                case Stage.Directories:
                    // When facts run out, any open directory group is emitted before Done.
                    if (_directoryAt == _directories.Count)
                    {
                        if (_directory is not null) PrepareEmission();
                        else _stage = Stage.Done;
                        return 1;
                    }
                    var deviceRow = _graph.ReadIndex(FactIndex, _directories.First + _directoryAt++, token).Value;
                    var device = _graph.ReadFact(deviceRow, token);
                    // Facts arrive grouped by directory id; a new id starts a new group, and the
                    // fact is kept as pending until the open group, if any, is emitted.
                    if (_directory?.Id != device.DirectoryId)
                    {
                        _pendingDirectory = new Component(device, deviceRow);
                        if (_directory is not null) PrepareEmission(); else _stage = Stage.DirectoryOwner;
                    }
                    else if (_directory.IncludedByPolicy) AddComponent(new Component(device, deviceRow));
                    return FactBytes(device);
                case Stage.DirectoryOwner:
                    // Resolves the pending fact's directory, which becomes both the representative
                    // path and the parent; its root index sets a single-bit root mask.
                    var owner = _pendingDirectory ?? throw Invalid();
                    _pendingDirectory = null;
                    _directory = _graph.ReadPath(owner.Fact.DirectoryId!.Value, token);
                    if (_directory.IncludedByPolicy)
                    {
                        _representative = _parent = _directory.Id;
                        var rootIndex = -1;
                        for (var index = 0; index < _graph.Header.Roots.Length; index++)
                            if (_graph.Header.Roots[index].Id == _directory.RootId) { rootIndex = index; break; }
                        // A directory whose root is not among the header's roots is corrupt.
                        if (rootIndex < 0) throw Invalid();
                        _roots = 1U << rootIndex;
                        AddComponent(owner);
                    }
                    _stage = Stage.Directories;
                    return PathBytes(_directory);
                case Stage.MatchObjects:
                case Stage.MatchFacts:
                case Stage.MatchAliases:
                case Stage.MatchAncestors:
                case Stage.MatchEvaluate:
                    return MatchStep(token);
                default:
                    throw Invalid();
            }
        }

        /// <summary>
        /// Directory charges exist only for OnDisk; other metrics finish here. The [1] prefix
        /// selects the fact range that the Directories stage reads as facts carrying a directory
        /// id.
        /// </summary>
        private void StartDirectories(CancellationToken token)
        {
            Reset();
            if (Metric != AnalysisMetric.OnDisk) { _stage = Stage.Done; return; }
            _directories = _graph.Find(FactIndex, [1], true, token);
            _stage = Stage.Directories;
        }

        /// <summary>
        /// Keeps the first fact per component id; a later one with a different basis, measurement,
        /// method or include set (order ignored) only marks the group conflicting, which
        /// PrepareEmission rejects for OnDisk.
        /// </summary>
        private void AddComponent(Component component)
        {
            var value = component.Fact;
            if (_components.TryGetValue(value.ComponentId, out var previous))
            {
                _conflictingComponents |= previous.Fact.BasisId != value.BasisId ||
                    previous.Fact.Measurement != value.Measurement || previous.Fact.Method != value.Method ||
                    !previous.Fact.Includes.Order(StringComparer.Ordinal).SequenceEqual(value.Includes.Order(StringComparer.Ordinal));
                return;
            }
            var bytes = FactBytes(value);
            if (_components.Count >= ComponentLimit || bytes > BufferByteLimit - _componentBytes)
                throw new IOException("The analysis charge component buffer limit was reached.");
            _components.Add(value.ComponentId, component);
            _componentBytes += bytes;
        }

        /// <summary>
        /// OnDisk without an override emits one row per selected component; every other case emits
        /// one row.
        /// </summary>
        private int EmissionCount =>
            _override is null && Metric is AnalysisMetric.OnDisk ? _selected.Length : 1;

        private void PrepareEmission()
        {
            // Excluded directories are dropped without any rows.
            _directoryEmission = _directory is not null;
            if (_directoryEmission && !_directory!.IncludedByPolicy)
            {
                Reset();
                _stage = _pendingDirectory is null ? Stage.Directories : Stage.DirectoryOwner;
                return;
            }
            _override = _changed && Metric is AnalysisMetric.UniqueFileSize or AnalysisMetric.OnDisk
                ? AnalysisMeasurement.Missing(MeasurementState.Changed) : null;
            if (Metric is AnalysisMetric.OnDisk && _override is null)
            {
                if (_conflictingComponents) throw new InvalidDataException("Conflicting component observations.");
                // SelectComponents picks facts; mapping them back through _components recovers
                // each fact's row, so Emit can store it.
                _selected = AnalysisAggregate.SelectComponents(_components.Values.Select(c => c.Fact).ToArray())
                    .Select(value => _components[value.ComponentId]).ToArray();
                // With no usable component the group is reported as Unsupported rather than
                // skipped.
                if (_selected.Length is 0)
                    _override = AnalysisMeasurement.Missing(MeasurementState.Unsupported);
            }
            if (Query is not null) { BeginMatching(); return; }
            BeginEmission();
        }

        private void BeginEmission()
        {
            // Basis ids are recorded for each touched root. The budget covers the whole build,
            // since _basisBytes is never reset, and each new id costs 64 bytes plus its text.
            if (Metric is AnalysisMetric.OnDisk && _override is null)
                foreach (var component in _selected)
                    for (var index = 0; index < _bases.Length; index++)
                        if ((_roots & (1U << index)) != 0 && !_bases[index].Contains(component.Fact.BasisId))
                        {
                            var cost = 64L + component.Fact.BasisId.Length * 2L;
                            if (cost > BufferByteLimit - _basisBytes)
                                throw new IOException("The analysis charge measurement-basis buffer limit was reached.");
                            _bases[index].Add(component.Fact.BasisId);
                            _basisBytes += cost;
                        }
            _emit = 0;
            // Unverified identity groups without a query skip the group row and go straight to
            // per-alias emission.
            if (Query is null && !_directoryEmission && _first!.VerifiedIdentity is null)
            { _alias = 0; _stage = Stage.UnknownAliases; }
            else _stage = Stage.Emit;
        }

        private void Emit(CancellationToken token)
        {
            // Files and FileSize never depend on identity; other metrics need an observed identity
            // for a directory and a verified one for a file group.
            var missingIdentity = Metric is not (AnalysisMetric.FileSize or AnalysisMetric.Files) &&
                (_directoryEmission ? _directory!.ObservedIdentity is null : _first!.VerifiedIdentity is null);
            // Example: OnDisk, no override and two selected components measuring 4096 and 8192
            // write two rows, one per component, each carrying that component's fact row.
            var measurement = Metric is AnalysisMetric.Files ? AnalysisMeasurement.Known(1)
                : Metric is AnalysisMetric.FileSize ? (_matchObj ?? _first)!.LogicalLength
                : _override ?? (Metric is AnalysisMetric.OnDisk ? _selected[_emit].Fact.Measurement : _first!.LogicalLength);
            var component = _override is null && Metric is AnalysisMetric.OnDisk ? _selected[_emit].Row : 0;
            // Bit value 1 marks a group row with identity shared by several paths, 2 a missing
            // identity, and 4 a directory row; Decode enforces the same combinations.
            var flags = (byte)(((_emitForPath || _directoryEmission || missingIdentity || _paths <= 1) ? 0 : 1) |
                (missingIdentity ? 2 : 0) | (_directoryEmission ? 4 : 0));
            // Ids come from the writer's accepted count plus one. Per-path emissions under a query
            // use the matched node and object, and only the first row of a multi-path group
            // carries the reference statistics.
            _writer!.Append(Encode(new Row(
                _writer.AcceptedCount + 1, _emitForPath ? _matchNode!.ParentId : _parent,
                _emitForPath ? _matchNode!.Id : _representative,
                _directoryEmission ? 0 : _emitForPath ? _matchObjRow : _representativeObject,
                component, _directoryEmission ? 0 : _emitForPath || missingIdentity ? 1 : _paths,
                measurement, flags,
                flags is 1 or 3 && _emit == 0 ? _referenceLogical.Export() : null)), token);
            _emit++;
            var value = measurement.Value;
            if (value is not null)
            {
                // Checked UInt128 sums throw OverflowException instead of wrapping; the discarded
                // addition also checks that the combined known and unverified total fits.
                if (missingIdentity) _unverified = checked(_unverified + value.GetValueOrDefault());
                else _known = checked(_known + value.GetValueOrDefault());
                _ = checked(_known + _unverified);
            }
            else _missing[measurement.State] = checked(_missing.GetValueOrDefault(measurement.State) + 1);
        }

        /// <summary>
        /// Clears only per-group state; cursors, sums, counts and basis sets survive. A pending
        /// directory fact sends the machine to DirectoryOwner.
        /// </summary>
        private void Reset()
        {
            _identity = null; _first = _current = null; _version = null;
            _directory = null; _roots = 0; _paths = _parent = _representative = 0; _changed = _conflictingComponents = _directoryEmission = false;
            _components.Clear(); _componentBytes = 0;
            _selected = []; _override = null; _ancestors.Clear(); _referenceLogical.Clear();
            if (_pendingDirectory is not null) _stage = Stage.DirectoryOwner;
        }

        /// <summary>
        /// Bases are compatible when the metric is not OnDisk, when at most one root has bases, or
        /// when all populated roots hold the same set. Example: root sets {A} and {A, B} are
        /// incompatible, so both sums are reported as 0 while _count and the missing counts are
        /// kept.
        /// </summary>
        internal AnalysisTotals Totals()
        {
            var populatedRoots = _bases.Where(static values => values.Count != 0).ToArray();
            var compatible = Metric is not AnalysisMetric.OnDisk || populatedRoots.Length < 2
                || populatedRoots.Skip(1).All(values => values.SetEquals(populatedRoots[0]));
            return new AnalysisTotals(
                compatible ? _known : 0, compatible ? _unverified : 0, _count,
                _missing.ToImmutableDictionary(),
                compatible);
        }

        internal AnalysisReportBases ReportBases() =>
            AnalysisReportBases.Capture(_bases.SelectMany(static values => values));

        /// <summary>
        /// Must run after Done and before Entries, PlacementEntries, ComparisonEntries or Read,
        /// which all read _rows.
        /// </summary>
        internal void Seal(CancellationToken token)
        {
            if (!Finished) throw Invalid();
            _writer!.Flush(token);
            _rows = _writer.CaptureCommitted();
            _writer.Dispose();
            _writer = null;
        }

        /// <summary>
        /// Sort key: the 8-byte parent; a byte of 0 for known or 1 for any other state; 16 bytes of
        /// UInt128.MaxValue minus the measurement, so larger values sort first; then the row id.
        /// Example: under parent 7, known 30, known 10 and a missing row sort in that order.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> Entries(CancellationToken token)
        {
            for (ulong row = 1; row <= _rows!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                var value = Decode(_rows.Read(row, token));
                var key = new byte[sizeof(ulong) * 2 + 1 + 16];
                Key(value.Parent).CopyTo(key, 0);
                key[sizeof(ulong)] = value.Measurement.IsKnown ? (byte)0 : (byte)1;
                Write128(key.AsSpan(sizeof(ulong) + 1), System.UInt128.MaxValue - (value.Measurement.Value ?? 0));
                Key(value.Id).CopyTo(key.AsSpan(sizeof(ulong) + 1 + 16));
                yield return new AnalysisSortInput(new(key, row), value.ReferenceLogical is null ? 128 : 1024);
            }
        }

        /// <summary>
        /// Rows with bit value 1 or 4 are placed under their parent, others under their own path.
        /// The key carries every field the hierarchy needs (parent, id, path, alias count,
        /// measurement, state, flags and statistics from byte 50), so no row lookup is required;
        /// the value is the row id.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> PlacementEntries(CancellationToken token)
        {
            for (ulong row = 1; row <= _rows!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                var value = Decode(_rows.Read(row, token));
                var parent = (value.Flags & 5) != 0 ? value.Parent : value.Path;
                var key = new byte[value.ReferenceLogical is null ? 32 + 16 + 2 : 32 + 16 + 2 + StatisticsBytes];
                Key(parent).CopyTo(key, 0);
                Key(value.Id).CopyTo(key, 8);
                Key(value.Path).CopyTo(key, 16);
                Key(value.Aliases).CopyTo(key, 24);
                Write128(key.AsSpan(32), value.Measurement.Value ?? 0);
                key[48] = (byte)value.Measurement.State;
                key[49] = value.Flags;
                if (value.ReferenceLogical is not null)
                    AnalysisPathStatistics.Write(key.AsSpan(50), value.ReferenceLogical);
                yield return new AnalysisSortInput(new(key, value.Id), value.ReferenceLogical is null ? 256 : 1024);
            }
        }

        /// <summary>
        /// Rows with no object or with a known measurement still yield an entry, with a null key,
        /// so the cost accounting covers every row. Unknown measurements group by verified
        /// identity, or by path when identity is unverified. For OnDisk, facts with an object and
        /// an unknown measurement follow, keyed by object id.
        /// </summary>
        internal IEnumerable<AnalysisSortInput> UnmeasuredCohorts(CancellationToken token)
        {
            if (Metric is not (AnalysisMetric.UniqueFileSize or AnalysisMetric.OnDisk)) yield break;
            for (ulong row = 1; row <= _rows!.Count; row++)
            {
                token.ThrowIfCancellationRequested();
                var value = Decode(_rows.Read(row, token));
                if (value.Object is 0 || value.Measurement.IsKnown)
                {
                    yield return new(null, value.ReferenceLogical is null ? 128 : 1024);
                    continue;
                }
                var match = _graph.ReadObject(value.Object, token);
                var key = match.VerifiedIdentity is null ? UnmeasuredPathKey(value.Path) : AnalysisGraphKeys.ObjectIdentity(match);
                yield return new(new(key, row), checked(1024 + key.Length + match.Id.Length * 2 + (match.VersionEvidence?.Length ?? 0) * 2));
            }
            if (Metric is not AnalysisMetric.OnDisk) yield break;
            for (ulong row = 1; row <= _graph.Count(2); row++)
            {
                token.ThrowIfCancellationRequested();
                var fact = _graph.ReadFact(row, token);
                yield return new(fact.ObjectId is null || fact.Measurement.IsKnown
                    ? null : new(MissingObjectFactsKey(fact.ObjectId), row),
                    checked((int)FactBytes(fact)));
            }
        }

        /// <summary>
        /// Resolves the row's object and fact from the graph; the cost is a fixed 768 plus
        /// estimates of the resolved text, used by the page byte budget.
        /// </summary>
        internal AnalysisObjectCharge Read(ulong row, CancellationToken token, out long cost)
        {
            var value = Decode(_rows!.Read(row, token));
            var detail = value.Object is 0 ? null : _graph.ReadObject(value.Object, token);
            var fact = value.Fact is 0 ? null : _graph.ReadFact(value.Fact, token);
            cost = 768L +
                (detail is null ? 0 : 512L + detail.Id.Length * 2L +
                    (detail.VerifiedIdentity?.Length ?? 0) * 2L + (detail.VersionEvidence?.Length ?? 0) * 2L) +
                (fact is null ? 0 : FactBytes(fact));
            return new AnalysisObjectCharge(value.Id, value.Parent, value.Path, detail?.Id, fact?.ComponentId,
                fact?.BasisId, value.Measurement, value.Aliases, (value.Flags & 1) != 0,
                (value.Flags & 2) != 0, (value.Flags & 4) != 0);
        }

        /// <summary>
        /// Nested finally blocks release the workspace and the retained graph even when an earlier
        /// dispose throws.
        /// </summary>
        public void Dispose()
        {
            try { Index?.Dispose(); _writer?.Dispose(); _rows?.Dispose(); }
            finally { try { Workspace?.Dispose(); } finally { _graph.Dispose(); } }
        }

        /// <summary>
        /// Directory groups are matched against the directory itself, and only for namespace-only
        /// queries; otherwise they are dropped. File groups restart at their first cohort.
        /// </summary>
        private void BeginMatching()
        {
            _eligible = _contextPass = _emitForPath = false;
            _matchObj = null;
            _matchNode = null;
            _queryFacts.Clear();
            _queryFactBytes = 0;
            if (_directoryEmission)
            {
                if (!Query!.NamespaceOnly)
                {
                    FinishQueryGroup();
                    return;
                }
                _matchNode = _directory!;
                Query!.Begin(_directory!);
                _stage = Stage.MatchAncestors;
                return;
            }
            _matchObject = _groupFirst;
            _stage = Stage.MatchObjects;
        }

        private long MatchStep(CancellationToken token)
        {
            var filter = Query ?? throw Invalid();
            switch (_stage)
            {
                case Stage.MatchObjects:
                    // _object still points at the next group's first cohort, so reaching it ends
                    // the pass. A finished context pass emits the group row. Groups with no match,
                    // Files or FileSize, or an unverified identity end here, because their rows
                    // were emitted per path. A verified group with several paths first gets a
                    // context pass over all its paths, and a single path emits directly.
                    if (_matchObject == _object)
                    {
                        if (_contextPass) BeginEmission();
                        else if (!_eligible || Metric is AnalysisMetric.Files or AnalysisMetric.FileSize || _first!.VerifiedIdentity is null)
                            FinishQueryGroup();
                        else if (_paths > 1)
                        {
                            _contextPass = true;
                            _matchObject = _groupFirst;
                        }
                        else BeginEmission();
                        return 1;
                    }
                    var key = _graph.ReadObjectCohort(_matchObject++, token);
                    _matchObjRow = key.Value;
                    _matchObj = _graph.ReadObject(key.Value, token);
                    _matchAliases = _graph.Aliases(_matchObj.Id, token);
                    _matchAlias = 0;
                    _queryFacts.Clear(); _queryFactBytes = 0;
                    _queryAllocation = AnalysisMeasurement.Missing(MeasurementState.Unsupported);
                    // Allocation facts are gathered only on the first pass and only when the
                    // filter needs them; otherwise the allocation stays Unsupported.
                    if (!_contextPass && filter.NeedsAllocation)
                    {
                        _matchFacts = _graph.Find(FactIndex, AnalysisGraphKeys.FactOwner(_matchObj.Id, null), false, token);
                        _matchFact = 0;
                        _stage = Stage.MatchFacts;
                    }
                    else _stage = Stage.MatchAliases;
                    return ItemBytes + (_matchObj.VerifiedIdentity?.Length ?? 0) * 2L + (_matchObj.VersionEvidence?.Length ?? 0) * 2L;
                case Stage.MatchFacts:
                    if (_matchFact == _matchFacts.Count)
                    {
                        _queryAllocation = AnalysisAggregate.CompatibleAllocation(_queryFacts.Values);
                        _stage = Stage.MatchAliases;
                        return 1;
                    }
                    var fact = _graph.ReadFact(_graph.ReadIndex(FactIndex, _matchFacts.First + _matchFact++, token).Value, token);
                    var cost = FactBytes(fact);
                    // Unlike AddComponent, a conflicting duplicate here fails the build at once.
                    if (_queryFacts.TryGetValue(fact.ComponentId, out var previous))
                    {
                        if (previous.BasisId != fact.BasisId || previous.Measurement != fact.Measurement || previous.Method != fact.Method ||
                            !previous.Includes.Order(StringComparer.Ordinal).SequenceEqual(fact.Includes.Order(StringComparer.Ordinal)))
                            throw Invalid();
                    }
                    else if (_queryFacts.Count >= ComponentLimit || cost > BufferByteLimit - _queryFactBytes)
                        throw new IOException("The filter allocation buffer limit was reached.");
                    else { _queryFacts.Add(fact.ComponentId, fact); _queryFactBytes += cost; }
                    return cost;
                case Stage.MatchAliases:
                    if (_matchAlias == _matchAliases.Count) { _stage = Stage.MatchObjects; return 1; }
                    _matchNode = _graph.ReadPathRow(_graph.ReadIndex(AliasIndex, _matchAliases.First + _matchAlias++, token).Value, token);
                    if (_matchNode is not { Kind: AnalysisKind.File, IncludedByPolicy: true })
                        return PathBytes(_matchNode!);
                    // The context pass only reports included file paths to the filter, without
                    // evaluating them.
                    if (_contextPass)
                    {
                        filter.Context(_matchNode.Id, token);
                        return PathBytes(_matchNode);
                    }
                    filter.Begin(_matchNode);
                    _stage = Stage.MatchAncestors;
                    return PathBytes(_matchNode);
                case Stage.MatchAncestors:
                    // The filter walks ancestors one step per call and reports its own cost.
                    if (filter.Walking) return filter.Walk(_graph, token);
                    _stage = Stage.MatchEvaluate;
                    return 1;
                case Stage.MatchEvaluate:
                    var result = filter.Evaluate(_matchObj!, _queryAllocation, ActiveState(), _graph.Header.Freshness);
                    // A directory group is emitted only on a True result.
                    if (_directoryEmission)
                    {
                        if (result == AnalysisTruth.True) BeginEmission(); else FinishQueryGroup();
                        return filter.EvaluationBytes;
                    }
                    filter.Record(_matchNode!.Id, result, token);
                    // Non-matching paths are recorded and then skipped.
                    if (!filter.Matches(_matchNode.Id, token))
                    {
                        _stage = Stage.MatchAliases;
                        return filter.EvaluationBytes;
                    }
                    _count = checked(_count + 1);
                    _eligible = true;
                    _referenceLogical.Add(_matchObj!.LogicalLength);
                    // Files, FileSize and unverified identity emit a row for each matching path
                    // right away; the others only note eligibility and emit one group row later.
                    if (Metric is AnalysisMetric.Files or AnalysisMetric.FileSize || _first!.VerifiedIdentity is null)
                    { _emitForPath = true; BeginEmission(); }
                    else _stage = Stage.MatchAliases;
                    return filter.EvaluationBytes;
                default: throw Invalid();
            }
        }

        /// <summary>
        /// The state the filter sees: Files is always Known; FileSize uses the matched object's
        /// state; an override supplies its own state; UniqueFileSize is Known only with a known
        /// length and a verified identity; OnDisk takes the worst-ranked selected component.
        /// </summary>
        private MeasurementState ActiveState()
        {
            if (Metric is AnalysisMetric.Files) return MeasurementState.Known;
            if (Metric is AnalysisMetric.FileSize) return _matchObj!.LogicalLength.State;
            if (_override is { } measurement) return measurement.State;
            if (Metric is AnalysisMetric.UniqueFileSize)
                return _first!.LogicalLength.IsKnown
                    ? _first.VerifiedIdentity is not null ? MeasurementState.Known : MeasurementState.Unsupported
                    : _first.LogicalLength.State;
            var state = MeasurementState.Known;
            foreach (var component in _selected)
                if (Rank(component.Fact.Measurement.State) > Rank(state))
                    state = component.Fact.Measurement.State;
            return state;
        }

        /// <summary>
        /// A higher rank is worse. Example: components Known and Pending give Pending, and Pending
        /// and Failed give Failed.
        /// </summary>
        private static int Rank(MeasurementState state) => state switch {
            MeasurementState.Changed => 5,
            MeasurementState.Failed => 4,
            MeasurementState.Pending => 3,
            MeasurementState.Excluded => 2,
            MeasurementState.Unsupported => 1,
            _ => 0
        };

        private void FinishFilteredEmission()
        {
            // After a per-path emission, matching resumes at the next alias.
            if (_emitForPath)
            {
                _emitForPath = false;
                _stage = Stage.MatchAliases;
                return;
            }
            FinishQueryGroup();
        }

        private void FinishQueryGroup()
        {
            // Read before Reset clears it, to choose between the directory scan and the object
            // scan.
            var directory = _directoryEmission;
            Reset();
            _queryFacts.Clear(); _queryFactBytes = 0;
            _matchNode = null; _matchObj = null;
            _stage = directory ? _pendingDirectory is null ? Stage.Directories : Stage.DirectoryOwner : Stage.Objects;
        }
    }

    /// <summary>
    /// Row is the fact's row number, stored in the encoded row's fact field.
    /// </summary>
    private sealed record Component(StorageFact Fact, ulong Row);
    private sealed record Row(ulong Id, ulong Parent, ulong Path, ulong Object, ulong Fact, ulong Aliases, AnalysisMeasurement Measurement, byte Flags, AnalysisLogicalTotals? ReferenceLogical = null);

    /// <summary>
    /// High half first, both big-endian, so byte order matches numeric order in sort keys.
    /// </summary>
    private static void Write128(Span<byte> bytes, System.UInt128 value)
    {
        BinaryPrimitives.WriteUInt64BigEndian(bytes, (ulong)(value >> 64));
        BinaryPrimitives.WriteUInt64BigEndian(bytes[sizeof(ulong)..], (ulong)value);
    }

    private static System.UInt128 Read128(ReadOnlySpan<byte> bytes) =>
        ((System.UInt128)BinaryPrimitives.ReadUInt64BigEndian(bytes) << 64) |
        BinaryPrimitives.ReadUInt64BigEndian(bytes[sizeof(ulong)..]);

    /// <summary>
    /// Shared exception for any structural inconsistency found while building or decoding.
    /// </summary>
    private static InvalidDataException Invalid() => new("Invalid object charge structure.");
}
