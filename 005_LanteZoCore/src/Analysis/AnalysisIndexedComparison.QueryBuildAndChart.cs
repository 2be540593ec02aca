/*
 * Builds filtered comparison queries and serves chart projections for a comparison of a previous
 * and a current side, along with the fixed binary layouts they share. BuildQueryAsync admits one
 * build at a time through a static flag. It creates a filter for each side it needs, feeds the
 * query work steps into a query state in short batches on the IO scheduler, seals the state and
 * builds the ordering reader, then hands the state to a Query. If anything fails before that
 * handoff, the state's scratch is released. Row records use a validated 40-byte layout, and pair
 * and identity keys use big-endian or length-prefixed layouts. Chart wraps a read lease, a
 * hierarchy and owned chart state to answer root, projection and row lookups, and closes once.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

internal sealed partial class AnalysisIndexedComparison : IAsyncDisposable
{
    /// <summary>
    /// Strict UTF-8 without a byte order mark: with throwOnInvalid set, an unpaired surrogate
    /// throws instead of being replaced, so two different strings cannot encode to the same key or
    /// hash input.
    /// </summary>
    private static readonly UTF8Encoding BasisUtf8 = new(false, true);

    private async Task<Query> BuildQueryAsync(State source, ReadLease lease,
        AnalysisComparisonView view, AnalysisRootDisplayIds oldIds,
        AnalysisRootDisplayIds newIds, CancellationToken cancellation)
    {
        var state = new QueryState(source);
        var transferred = false;
        // The check sits before the try, so a rejected caller throws without running the finally
        // and leaves the flag set for the build that already holds it.
        if (Interlocked.CompareExchange(ref s_queryBuild, 1, 0) != 0)
            throw new InvalidOperationException("The comparison query builder is in use. Keep the applied view and retry.");
        try
        {
            // Either always reads the previous side; Any reads it only when previous-only rows
            // exist, and the current side follows the same rule with current rows.
            var needsPrevious = view.QuerySide is AnalysisComparisonSide.Previous
                or AnalysisComparisonSide.Either
                || (view.QuerySide == AnalysisComparisonSide.Any && source.HasPreviousOnlyRows);
            var needsCurrent = view.QuerySide is AnalysisComparisonSide.Current
                or AnalysisComparisonSide.Either
                || (view.QuerySide == AnalysisComparisonSide.Any && source.HasCurrentRows);
            // When neither side qualifies (Any with no previous-only rows and no current rows),
            // the current side is still filtered so the work always has at least one filter.
            if (!needsPrevious && !needsCurrent) needsCurrent = true;
            if (needsPrevious)
                state.PreviousFilter = await AnalysisIndexedFilter.CreateAsync(
                    source.Previous.Graph, new AnalysisFilterRequest(
                    view.Query, view.CaseSensitive) { RootDisplayIds = oldIds },
                    _io, _devices, cancellation).ConfigureAwait(false);
            if (needsCurrent)
                state.CurrentFilter = await AnalysisIndexedFilter.CreateAsync(
                    source.Current.Graph, new AnalysisFilterRequest(
                    view.Query, view.CaseSensitive) { RootDisplayIds = newIds },
                    _io, _devices, cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(_io, _devices, _ => { state.Initialize(); return true; }, cancellation).ConfigureAwait(false);
            var work = new QueryWork(source, state.PreviousFilter, state.CurrentFilter, view, state);
            using (var steps = work.Steps(cancellation).GetEnumerator())
            {
                var finished = false;
                // Each Run call is one IO turn. The enumerator and the finished flag live outside
                // the lambda, so the next turn resumes where the previous one stopped.
                while (!finished)
                    await AnalysisIo.Run(_io, _devices, token =>
                    {
                        var count = 0;
                        long step = 0;
                        var watch = Stopwatch.StartNew();
                        // count++ tests before incrementing, so a turn takes at most 512 steps,
                        // stops once the steps' Bytes reach 262,144, or stops after 20 ms; a
                        // single step larger than the byte budget still runs and then ends the
                        // turn.
                        while (count++ < 512 && step < 262_144)
                        {
                            token.ThrowIfCancellationRequested();
                            if (!steps.MoveNext()) { finished = true; break; }
                            var input = steps.Current;
                            step += input.Bytes;
                            // A step without an entry still counts toward the byte budget but
                            // appends nothing.
                            if (input.Entry is { } entry) state.Append(entry, token);
                            if (watch.ElapsedMilliseconds >= 20) break;
                        }
                        return true;
                    }, cancellation).ConfigureAwait(false);
            }
            // Seal must come after the last Append and before Entries is enumerated to build the
            // ordering reader.
            await AnalysisIo.Run(_io, _devices, token => { state.Seal(token); return true; },
                cancellation).ConfigureAwait(false);
            using (var entries = state.Entries(cancellation).GetEnumerator())
                state.Order = await BuildReaderAsync(state.Workspace, entries, 20_000_000,
                    _io, _devices, cancellation).ConfigureAwait(false);
            // Build inputs are closed only after the reader exists. The cancellation check that
            // follows means a cancel arriving during this step still discards the state instead of
            // returning a query.
            await AnalysisIo.Run(_io, _devices, _ => { state.CloseBuildInputs(); return true; }, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            var query = new Query(this, state, lease, view);
            // From here the Query owns the state, so the finally must not release its scratch.
            transferred = true;
            return query;
        }
        finally
        {
            try
            {
                if (!transferred) await AnalysisIo.ReleaseScratchAsync(_io, _devices, state).ConfigureAwait(false);
            }
            finally { Interlocked.Exchange(ref s_queryBuild, 0); }
        }
    }

    /// <summary>
    /// Layout: bytes 0-7 hold Previous and 8-15 hold Current, both little-endian; 16 holds Change,
    /// 17 Evidence, 18 the delta-present flag, 19 the negative flag and 20 Reason; 21-23 stay zero;
    /// 24-39 hold the magnitude as a little-endian UInt128, zero when there is no delta.
    /// </summary>
    static byte[] EncodeRow(RowData row)
    {
        var bytes = new byte[40];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, row.Previous);
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(8), row.Current);
        bytes[16] = (byte)row.Change;
        bytes[17] = (byte)row.Evidence;
        bytes[18] = (byte)(row.Delta is not null ? 1 : 0);
        bytes[19] = (byte)(row.Delta?.Negative == true ? 1 : 0);
        bytes[20] = row.Reason;
        BinaryPrimitives.WriteUInt128LittleEndian(bytes.AsSpan(24), row.Delta?.Magnitude ?? 0);
        return bytes;
    }

    static RowData DecodeRow(byte[] bytes)
    {
        // Accepts only what EncodeRow can write: defined enum values, 0/1 flags, a reason of at
        // most 6 (the highest case Explanation names) and zero padding. Anything else is treated
        // as invalid data.
        if (bytes.Length != 40 ||
            !Enum.IsDefined(typeof(AnalysisChange), (AnalysisChange)bytes[16]) ||
            !Enum.IsDefined(typeof(AnalysisComparisonEvidence), (AnalysisComparisonEvidence)bytes[17]) ||
            bytes[18] > 1 || bytes[19] > 1 || bytes[20] > 6 ||
            bytes[21] != 0 || bytes[22] != 0 || bytes[23] != 0)
            throw AnalysisIndexedGraph.Invalid();
        var previous = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        var current = BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(8));
        var magnitude = BinaryPrimitives.ReadUInt128LittleEndian(bytes.AsSpan(24));
        // A row must name at least one side. Without a delta, the sign flag and magnitude must
        // both be zero, so each valid record has exactly one encoding.
        if ((previous | current) == 0 ||
            (bytes[18] == 0 && (bytes[19] != 0 || magnitude != 0)))
            throw AnalysisIndexedGraph.Invalid();
        // A delta is rebuilt only when byte 18 is 1, pairing the sign flag with the magnitude.
        return new RowData(previous, current, (AnalysisChange)bytes[16],
            (AnalysisComparisonEvidence)bytes[17],
            bytes[18] == 1 ? new AnalysisDelta(bytes[19] == 1, magnitude) : null,
            bytes[20]);
    }

    /// <summary>
    /// Reasons 1 to 6 have fixed text that takes precedence over Change; reason 0 or any other
    /// value falls through to text chosen by the change kind.
    /// </summary>
    static string Explanation(RowData row) => row.Reason switch
    {
        1 => "The measurements, scope, coverage freshness or policy do not support this difference.",
        2 => "Alias groups split, merge or match ambiguously. No zero baseline or identity continuity was inferred.",
        3 => "The earlier alias group has an ambiguous current relationship.",
        4 => "The other inventory did not establish complete comparable coverage here. Missing is unknown, not zero.",
        5 => "Absent from the earlier complete captured policy scope. New observation, not a creation-date assertion.",
        6 => "Absent from the current complete captured policy scope. This historical row has no live target.",
        _ => row.Change switch
        {
            AnalysisChange.Replaced => "A different observed object occupies this path. This is a path-value difference, not continuity of the old file.",
            AnalysisChange.Growing or AnalysisChange.Shrinking => "Observed metric difference; reported allocation is not a promise of consumed or reclaimable physical space.",
            AnalysisChange.Attribution => "Aliases or their common-parent accounting changed with the same observed amount. No storage growth or unchanged-content proof is inferred.",
            AnalysisChange.Moved =>
                "Observed path movement with compatible source identity and version evidence; still no content or current action authority.",
            AnalysisChange.MetadataChanged => "Observed paths or metadata changed. Identity continuity is not established by matching size and timestamps.",
            _ => "No observed metadata change. File contents were not compared.",
        },
    };

    /// <summary>
    /// Big-endian order makes byte-wise comparison of the 16 bytes match numeric order of (first,
    /// second). For example, (1, 255) encodes as 00..01 00..FF and sorts before (2, 0), which
    /// encodes as 00..02 00..00.
    /// </summary>
    static byte[] Pair(ulong first, ulong second)
    {
        var result = new byte[16];
        BinaryPrimitives.WriteUInt64BigEndian(result, first);
        BinaryPrimitives.WriteUInt64BigEndian(result.AsSpan(8), second);
        return result;
    }
    /// <summary>
    /// Any other length is rejected rather than partly read; Second applies the same check.
    /// </summary>
    static ulong First(byte[] pair)
    {
        if (pair.Length != 16) throw AnalysisIndexedGraph.Invalid();
        return BinaryPrimitives.ReadUInt64BigEndian(pair);
    }
    static ulong Second(byte[] pair)
    {
        if (pair.Length != 16) throw AnalysisIndexedGraph.Invalid();
        return BinaryPrimitives.ReadUInt64BigEndian(pair.AsSpan(8));
    }

    /// <summary>
    /// Returns null unless both the observed identity and the version evidence are present. Each
    /// part is preceded by its big-endian 4-byte length, so ("ab", "c") becomes 00 00 00 02 'a' 'b'
    /// 00 00 00 01 'c' and cannot collide with ("a", "bc").
    /// </summary>
    static byte[]? IdentityKey(AnalysisComparisonAccountingEntity entity)
    {
        if (entity.ObservedIdentity is null || entity.VersionEvidence is null) return null;
        var identity = BasisUtf8.GetBytes(entity.ObservedIdentity);
        var version = BasisUtf8.GetBytes(entity.VersionEvidence);
        var result = new byte[8 + identity.Length + version.Length];
        BinaryPrimitives.WriteInt32BigEndian(result, identity.Length);
        identity.CopyTo(result, 4);
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(4 + identity.Length), version.Length);
        version.CopyTo(result, 8 + identity.Length);
        return result;
    }

    /// <summary>
    /// The little-endian length goes in before the bytes, so consecutive appended strings cannot
    /// run together into the same hash input.
    /// </summary>
    static void Append(string value, ref HashWriter hash)
    {
        var bytes = BasisUtf8.GetBytes(value);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, bytes.Length);
        hash.hash.AppendData(length);
        hash.hash.AppendData(bytes);
    }

    /// <summary>
    /// A linear scan returns the first root whose Id matches; an unknown id throws as invalid data
    /// instead of returning a sentinel index.
    /// </summary>
    internal static int ValidRootIndex(ImmutableArray<RootBinding> roots, string id)
    {
        for (var index = 0; index < roots.Length; index++)
            if (roots[index].Id == id) return index;
        throw AnalysisIndexedGraph.Invalid();
    }

    internal sealed partial class Chart : IAsyncDisposable
    {
        private readonly AnalysisIndexedComparison _owner;
        private readonly ReadLease _source;
        private readonly AnalysisDatasetHierarchy _hierarchy;
        private readonly AnalysisOwnedDatasetIo<ChartState> _owned;
        /// <summary>
        /// One identity object per chart instance, passed to every projection this chart loads.
        /// </summary>
        private readonly object _projectionIdentity = new();
        private readonly object _gate = new();
        /// <summary>
        /// The close task, created once under _gate and shared by every later DisposeAsync.
        /// </summary>
        private Task? _closed;
        internal bool Previous { get; }
        /// <summary>
        /// The combined view across all roots (scope id 0) is allowed only when the totals share a
        /// compatible basis.
        /// </summary>
        internal bool CombinedAreaAvailable => _hierarchy.Totals.CompatibleBasis;
        internal AnalysisDatasetDescriptor Descriptor => _hierarchy.Descriptor;

        internal Chart(AnalysisIndexedComparison owner, ReadLease source,
            AnalysisDatasetHierarchy hierarchy, ChartState state, bool previous)
        {
            _owner = owner;
            _source = source;
            _hierarchy = hierarchy;
            _owned = new(state, owner._io, owner._devices);
            Previous = previous;
        }

        internal Task<ImmutableArray<(ulong Id, string Root)>> ReadRootsAsync(
            CancellationToken cancellation = default)
        {
            // Each root is read in its own IO call. Roots whose lookup returns null are skipped,
            // so the result can be shorter than Descriptor.Roots.
            return _owned.UseAsync(async state =>
            {
                using var admission = AnalysisExplorerAdmission.Acquire();
                var roots = ImmutableArray.CreateBuilder<(ulong Id, string Root)>();
                for (var index = 0; index < Descriptor.Roots.Length; index++)
                {
                    // Copies the index so the lambda captures this iteration's value rather than
                    // the shared loop variable.
                    var item = index;
                    var root = await AnalysisIo.Run(_owner._io, _owner._devices,
                        token => state.Root(item, token), cancellation).ConfigureAwait(false);
                    if (root is not null) roots.Add(root.Value);
                }

                return roots.ToImmutable();
            });
        }

        internal Task<AnalysisIndexedComparisonChartProjection> LoadAsync(
            string scope = "scope", CancellationToken cancellation = default)
        {
            return _owned.UseAsync(async state =>
            {
                using var admission = AnalysisExplorerAdmission.Acquire();
                AnalysisIndexedChart geometry;
                // Other-aggregation scopes may wrap further such scopes. Up to 256 levels are
                // unwrapped, their parsed values summed with overflow checking, and the chart is
                // built over a subset of the innermost path.
                if (AnalysisTree.Other(scope, out var parsed, out var childScope))
                {
                    var nested = 0;
                    while (AnalysisTree.Other(childScope, out var child, out var remainder))
                    {
                        if (nested++ >= 256)
                            throw new InvalidDataException("Display aggregation nesting limit.");
                        parsed = checked(parsed + child);
                        childScope = remainder;
                    }

                    await using var subset = await _hierarchy.CreateSubsetAsync(
                        PathId(childScope), parsed, cancellation).ConfigureAwait(false);
                    geometry = await AnalysisIndexedChart.BuildAsync(subset, cancellation)
                        .ConfigureAwait(false);
                }
                else
                {
                    var scopeId = PathId(scope);
                    // Scope id 0 is refused when the roots' allocation bases differ, and the user
                    // is asked to pick a single location.
                    if (scopeId == 0 && !CombinedAreaAvailable)
                        throw new InvalidOperationException(
                            "These locations report different allocation components. Choose one recorded location to explore On disk.");
                    geometry = await AnalysisIndexedChart.BuildAsync(
                        _hierarchy, scopeId, cancellation).ConfigureAwait(false);
                }
                var items = geometry.Items.ToBuilder();
                // The keys are copied first because values are replaced in the builder while
                // batches walk them. The next index persists across IO turns.
                var keys = items.Keys.ToArray();
                var next = 0;
                while (next < keys.Length)
                    await AnalysisIo.Run(_owner._io, _owner._devices, token =>
                    {
                        var count = 0;
                        var watch = Stopwatch.StartNew();
                        // Batches of at most 512 items or 20 ms, the same pattern as the query
                        // build but with no byte budget.
                        while (next < keys.Length && count++ < 512)
                        {
                            token.ThrowIfCancellationRequested();
                            var key = keys[next++];
                            var item = items[key];
                            // Items whose evidence carries no change are marked Unknown.
                            items[key] = item with
                            {
                                ComparisonChange = state.Evidence(item, token).Change ?? AnalysisChange.Unknown
                            };
                            if (watch.ElapsedMilliseconds >= 20) break;
                        }

                        return true;
                    }, cancellation).ConfigureAwait(false);
                cancellation.ThrowIfCancellationRequested();
                return new AnalysisIndexedComparisonChartProjection(
                    geometry.WithItems(items.ToImmutable()), _projectionIdentity,
                    _owner.ChartContext with { PreviousSide = Previous });
            });
        }

        internal Task<AnalysisIndexedComparisonRow?> RowForAsync(AnalysisTreeItem item,
            CancellationToken cancellation = default)
        {
            return _owned.UseAsync(async state =>
            {
                var id = await AnalysisIo.Run(_owner._io, _owner._devices,
                    token => state.Evidence(item, token).Row, cancellation)
                    .ConfigureAwait(false);
                // A row id of 0 means the item has no comparison row. Otherwise the row is read
                // through the source lease on the IO scheduler.
                return id == 0 ? null : await _source.UseAsync(source =>
                    AnalysisIo.Run(_owner._io, _owner._devices,
                        token => source.ReadRow(id, token, out _), cancellation)).ConfigureAwait(false);
            });
        }

        public ValueTask DisposeAsync()
        {
            // Under _gate, the first call starts the close and later or concurrent calls await the
            // same task, so the resources close once.
            lock (_gate)
            {
                return new ValueTask(_closed ??= CloseCoreAsync());
            }
        }

        private async Task CloseCoreAsync()
        {
            await CloseAsync(_owned, _hierarchy, _source).ConfigureAwait(false);
            // The static chart flag is cleared only after the close has finished.
            Interlocked.Exchange(ref s_chart, 0);
        }

        internal Task<ChartCapture> CaptureScopeAsync(
            AnalysisIndexedComparisonChartProjection projection,
            CancellationToken cancellation = default)
        {
            // Paths are read from the same side this chart shows, chosen by Previous.
            return CaptureAsync(projection, (id, token) => _source.ReadPathAsync(Previous, id, token), cancellation);
        }
    }
}
