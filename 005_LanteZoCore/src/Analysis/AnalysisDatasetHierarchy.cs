using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Immutable indexed folder hierarchy of one captured dataset under one metric: every path's
/// subtree totals, its ordered children, its directory-allocation and shared buckets, and the chart
/// geometry. Charges come from the object charge index placements; without them (file size and
/// file counts of a complete report) each included file is its own charge.
/// </summary>
public sealed partial class AnalysisDatasetHierarchy : IAsyncDisposable
{
    /// <summary>At most two builds run at once across all instances.</summary>
    private static readonly SemaphoreSlim Builds = new(2, 2);
    private const int SortCount = 5;
    private const uint RowMagic = 0x3148_5344;
    private const uint BucketMagic = 0x3142_5344;
    private readonly AnalysisOwnedDatasetIo<State> _owned;
    private readonly DeviceIoScheduler _io;
    private readonly AnalysisIoDevices _device;

    public AnalysisDatasetDescriptor Descriptor { get; }
    public AnalysisMetric Metric { get; }
    /// <summary>Exact captured view predicate. Null means the complete report.</summary>
    public AnalysisFilterSummary? Filter { get; }
    public AnalysisTotals Totals { get; }
    public AnalysisLogicalTotals LogicalTotals { get; }
    public bool HasUnmeasuredEvidence { get; }
    public bool HasUnmeasuredLogicalEvidence { get; }
    internal AnalysisReportBases? MeasurementBases { get; }

    private AnalysisDatasetHierarchy(State state, AnalysisDatasetDescriptor descriptor, AnalysisFilterSummary? filter,
        DeviceIoScheduler io, AnalysisIoDevices device)
    {
        Descriptor = descriptor; Metric = state.Metric; Filter = filter; Totals = state.ScopeTotals;
        LogicalTotals = state.ScopeLogical; HasUnmeasuredEvidence = state.ScopeUnmeasured;
        HasUnmeasuredLogicalEvidence = state.ScopeLogicalUnmeasured; MeasurementBases = state.Bases;
        _io = io; _device = device; _owned = new(state, io, device);
    }

    /// <summary>
    /// Builds the hierarchy. Placements are the charge index's parent-keyed charges; null means each
    /// included file is charged at its own path (file size or file counts). Unmeasured cohorts mark
    /// the paths whose object or allocation evidence stayed unmeasured.
    /// </summary>
    internal static async Task<AnalysisDatasetHierarchy> BuildAsync(AnalysisIndexedGraphReader source,
        AnalysisDatasetDescriptor descriptor, AnalysisMetric metric, IEnumerable<AnalysisSortInput>? placements,
        bool compatibleBasis, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation,
        AnalysisIndexedFilter? query = null, IEnumerable<AnalysisSortInput>? unmeasured = null,
        AnalysisReportBases? bases = null)
    {
        if (!Enum.IsDefined(metric)) throw new ArgumentOutOfRangeException(nameof(metric));
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not take.
        await Builds.WaitAsync(cancellation).ConfigureAwait(false);
        State? state = null;
        try
        {
            state = await AnalysisIo.Run(io, device, _ => State.Create(source, metric, compatibleBasis, bases), cancellation).ConfigureAwait(false);
            if (placements is not null)
                state.Placements = await SortAsync(state, placements, 10_000_000, io, device, cancellation).ConfigureAwait(false);
            if (unmeasured is not null)
                state.Unmeasured = await SortAsync(state, unmeasured, 20_000_000, io, device, cancellation).ConfigureAwait(false);
            while (!state.Finished)
                await AnalysisIo.Run(io, device, token => Batch(() => state.Step(query, token), () => state.Finished, token), cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(io, device, token => { state.Seal(token); return true; }, cancellation).ConfigureAwait(false);
            state.Ids = await SortAsync(state, state.IdEntries(cancellation), 10_000_000, io, device, cancellation).ConfigureAwait(false);
            state.Order = await SortAsync(state, state.OrderEntries(cancellation), 50_000_010, io, device, cancellation).ConfigureAwait(false);
            state.Geometry = await SortAsync(state, state.GeometryEntries(cancellation), 30_000_000, io, device, cancellation).ConfigureAwait(false);
            state.BucketIndex = await SortAsync(state, state.BucketEntries(cancellation), 20_000_000, io, device, cancellation).ConfigureAwait(false);
            await AnalysisIo.Run(io, device, _ => { state.CloseBuildInputs(); return true; }, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            var result = new AnalysisDatasetHierarchy(state, descriptor,
                query is null || query.IsUnfiltered ? null : query.Summary, io, device);
            // The result owns the state now, so the finally does not release it.
            state = null;
            return result;
        }
        finally
        {
            try { if (state is not null) await AnalysisIo.ReleaseScratchAsync(io, device, state).ConfigureAwait(false); }
            finally { Builds.Release(); }
        }
    }

    /// <summary>Sorts entries into a scratch index and hands its reader to the state.</summary>
    private static async Task<AnalysisSortedIndexReader> SortAsync(State state, IEnumerable<AnalysisSortInput> entries,
        int maximum, DeviceIoScheduler io, AnalysisIoDevices device, CancellationToken cancellation)
    {
        using IEnumerator<AnalysisSortInput> rows = entries.GetEnumerator();
        AnalysisSortedIndex index = await AnalysisExternalSort.BuildSparseAsync(state.Workspace!, io, device, rows,
            cancellation, maximumRecords: maximum).ConfigureAwait(false);
        try { return await AnalysisIo.Run(io, device, _ => index.Acquire(), cancellation).ConfigureAwait(false); }
        finally { await AnalysisIo.ReleaseScratchAsync(io, device, index).ConfigureAwait(false); }
    }

    /// <summary>
    /// At most 512 steps, about 256 KiB of estimated reads, or 20 ms per scheduled slice. The timer
    /// is checked after a step, so every slice makes progress.
    /// </summary>
    private static bool Batch(Func<long> step, Func<bool> finished, CancellationToken token)
    {
        int steps = 0; long bytes = 0; var elapsed = Stopwatch.StartNew();
        while (!finished() && steps++ < 512 && bytes < 256L * 1024)
        { token.ThrowIfCancellationRequested(); bytes += step(); if (elapsed.ElapsedMilliseconds >= 20) break; }
        return true;
    }

    private Task<T> ReadAsync<T>(Func<State, CancellationToken, T> read, CancellationToken cancellation) => _owned.RunAsync(read, cancellation);

    /// <summary>Reads one captured path's row.</summary>
    public Task<AnalysisHierarchyRow> ReadAsync(ulong path, CancellationToken cancellation = default)
        => ReadAsync((state, token) => state.ReadRow(path, token, out _), cancellation);

    /// <summary>Reads one ordered block of a parent's visible child rows. Parent 0 lists the roots.</summary>
    public Task<AnalysisDatasetPage<AnalysisHierarchyRow>> ReadChildrenAsync(ulong parent, AnalysisHierarchySort sort,
        ulong offset = 0, int maximum = 128, CancellationToken cancellation = default, bool descending = true)
    {
        int kind = SortKind(sort); ValidateMaximum(maximum);
        return ReadAsync((state, token) =>
        {
            state.Graph.RequireParent(parent, token);
            return state.ReadOrdered(state.Order!, Join([(byte)kind], Number(parent)), offset, maximum, descending, token);
        }, cancellation);
    }

    /// <summary>
    /// Returns the rank of a captured path among its parent's ordered visible children, or null
    /// when the path is hidden or no longer a captured path.
    /// </summary>
    public Task<AnalysisTablePosition?> LocateChildAsync(ulong path, AnalysisHierarchySort sort = AnalysisHierarchySort.Metric,
        bool descending = true, CancellationToken cancellation = default)
    {
        int kind = SortKind(sort);
        return ReadAsync((state, token) => state.Locate(path, kind, state.Order!, false, _ => true, descending, token), cancellation);
    }

    /// <summary>Reads the directory-allocation and shared buckets charged at a parent.</summary>
    public Task<ImmutableArray<AnalysisHierarchyBucket>> ReadBucketsAsync(ulong parent, CancellationToken cancellation = default)
        => ReadAsync((state, token) => { state.Graph.RequireParent(parent, token); return state.ReadBuckets(parent, token); }, cancellation);

    /// <summary>Reads every captured path row in path order, visible or not, for an entire-result export.</summary>
    public Task<AnalysisDatasetPage<AnalysisHierarchyRow>> ReadNamespaceRowsAsync(ulong offset = 0, int maximum = 256,
        CancellationToken cancellation = default)
    {
        ValidateMaximum(maximum);
        return ReadAsync((state, token) =>
        {
            ulong total = state.Ids!.Count;
            if (offset > total) throw new ArgumentOutOfRangeException(nameof(offset));
            var rows = ImmutableArray.CreateBuilder<AnalysisHierarchyRow>(); long bytes = 0;
            while (offset + (ulong)rows.Count < total && rows.Count < maximum)
            {
                token.ThrowIfCancellationRequested();
                var row = state.Decode(state.Ids.Read(offset + (ulong)rows.Count + 1, token).Value, token, out _);
                if (!Fits(RowCost(row), ref bytes)) break;
                rows.Add(row);
            }
            return new AnalysisDatasetPage<AnalysisHierarchyRow>(offset, total, rows.ToImmutable());
        }, cancellation);
    }

    /// <summary>Reads a parent's chart geometry: visible children and buckets, largest first.</summary>
    public Task<AnalysisDatasetPage<AnalysisTreeItem>> ReadGeometryAsync(ulong parent, ulong offset = 0, int maximum = 128,
        CancellationToken cancellation = default)
    {
        ValidateMaximum(maximum);
        return ReadAsync((state, token) =>
        {
            state.Graph.RequireParent(parent, token);
            AnalysisIndexRange range = state.Geometry!.PrefixRange(Number(parent), token);
            return state.ReadGeometry(range, offset, maximum, null, token);
        }, cancellation);
    }

    /// <summary>Classifies marked paths against this hierarchy's visibility and the scope below a parent.</summary>
    public async Task<AnalysisSelectionVisibility> ClassifyMarksAsync(ImmutableHashSet<ulong> marks, ulong scope = 0,
        CancellationToken cancellation = default)
    {
        using var counter = new AnalysisMarkCounter(marks);
        cancellation.ThrowIfCancellationRequested();
        using var _ = AnalysisExplorerAdmission.Acquire();
        return await _owned.UseAsync(async state =>
        {
            await AnalysisIo.Run(_io, _device, token => { state.Graph.RequireParent(scope, token); return true; }, cancellation).ConfigureAwait(false);
            while (!counter.Complete)
                await AnalysisIo.Run(_io, _device, token => state.Classify(counter, id => state.Below(id, scope, token), token), cancellation).ConfigureAwait(false);
            return counter.Result(Descriptor.Identity);
        }).ConfigureAwait(false);
    }

    /// <summary>Captures the matching included files below a scope, up to the caller's path limit.</summary>
    public async Task<AnalysisSelection> CaptureMatchingFilesAsync(ulong scope = 0, int maximumPaths = 100_000,
        CancellationToken cancellation = default)
    {
        if (maximumPaths is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(maximumPaths));
        cancellation.ThrowIfCancellationRequested();
        using var _ = AnalysisExplorerAdmission.Acquire();
        return await _owned.UseAsync(async state =>
        {
            var capture = await AnalysisIo.Run(_io, _device, token =>
            {
                state.Graph.RequireParent(scope, token);
                return new FileCapture(state, [scope], maximumPaths);
            }, cancellation).ConfigureAwait(false);
            while (!capture.Complete)
                await AnalysisIo.Run(_io, _device, token => capture.Batch(token), cancellation).ConfigureAwait(false);
            return capture.Selection(Descriptor, Filter, scope == 0 ? "Matching files in all captured locations" : "Matching files below the captured folder");
        }).ConfigureAwait(false);
    }

    /// <summary>Captures a contiguous, inclusive, zero-based range of a parent's ordered child rows.</summary>
    public async Task<AnalysisCapturedTableRange> CaptureTableRangeAsync(ulong parent, ulong first, ulong last,
        AnalysisHierarchySort sort = AnalysisHierarchySort.Metric, bool descending = true, CancellationToken cancellation = default)
    {
        if (first > last || last - first >= 100_000) throw new ArgumentOutOfRangeException(nameof(first));
        int kind = SortKind(sort);
        using var _ = AnalysisExplorerAdmission.Acquire();
        return await _owned.UseAsync(async state =>
        {
            var ids = await state.CaptureRangeAsync(_io, _device, state.Order!, Join([(byte)kind], Number(parent)), first, last, descending,
                token => state.Graph.RequireParent(parent, token), cancellation).ConfigureAwait(false);
            var identity = Descriptor.Identity;
            return new AnalysisCapturedTableRange(new AnalysisSelection(identity.SessionId, identity.Epoch, identity.Revision, ids)
            { ScopeSummary = "Captured folder table rows" }, first, last, 0);
        }).ConfigureAwait(false);
    }

    /// <summary>Creates the captured Other scope of a parent: its geometry after the first skipped entries.</summary>
    public async Task<Subset> CreateSubsetAsync(ulong parent, int skipped, CancellationToken cancellation = default)
    {
        using var admission = AnalysisExplorerAdmission.Acquire();
        return await _owned.UseAsync(state => Subset.BuildAsync(state, Descriptor, Filter, _io, _device, parent, skipped, cancellation)).ConfigureAwait(false);
    }

    /// <summary>Returns an independently disposable hierarchy over the same retained state.</summary>
    public Task<AnalysisDatasetHierarchy> RetainAsync(CancellationToken cancellation = default)
        => ReadAsync((state, _) =>
        {
            State retained = state.Retain();
            // If wrapping fails, the retained state is closed on the worker so it is not leaked.
            try { return new AnalysisDatasetHierarchy(retained, Descriptor, Filter, _io, _device); }
            catch { AnalysisIo.CloseOnWorker(retained); throw; }
        }, cancellation);

    /// <summary>Ranks the captured folders by their subtree totals for the largest-folders recipe.</summary>
    internal async Task<AnalysisRecipePreview> PreviewLargestFoldersAsync(AnalysisRecipePreviews preview, CancellationToken cancellation)
    {
        if (!Totals.CompatibleBasis)
        {
            preview.ExplainIncompatibleFolderTotals();
            return preview.Finish(Descriptor.Identity, Descriptor.Coverage);
        }
        return await _owned.UseAsync(async state =>
        {
            ulong next = 1;
            while (next <= state.Ids!.Count)
                await AnalysisIo.Run(_io, _device, token =>
                {
                    int rows = 0; var time = Stopwatch.StartNew();
                    while (next <= state.Ids.Count && rows++ < 512 && time.ElapsedMilliseconds < 20)
                    {
                        token.ThrowIfCancellationRequested();
                        AnalysisHierarchyRow row = state.Decode(state.Ids.Read(next++, token).Value, token, out AnalysisNode node);
                        if (!preview.IncludesFolder(node) || !preview.CanRankFolder(node)) continue;
                        preview.AddFolder(node, Active(row.Totals, Metric), row.Totals.Missing.Count != 0 || row.NamespaceIncomplete,
                            row.HasChargesElsewhere);
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            return preview.Finish(Descriptor.Identity, Descriptor.Coverage);
        }).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    /// <summary>
    /// The hierarchy orders by the first five sorts. Sorts of other tables are refused.
    /// </summary>
    private static int SortKind(AnalysisHierarchySort sort)
        => (int)sort is >= 0 and < SortCount ? (int)sort : throw new ArgumentOutOfRangeException(nameof(sort));

    private static void ValidateMaximum(int maximum)
    { if (maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(maximum)); }

    /// <summary>
    /// The first row of a page always fits. A single row over the 256 KiB page budget can never be
    /// returned, so it is rejected as corrupt instead of paging forever.
    /// </summary>
    private static bool Fits(long cost, ref long bytes)
    {
        if (cost > 262_144L) throw Invalid();
        if (cost > 262_144L - bytes) return false;
        bytes += cost; return true;
    }

    private static long RowCost(AnalysisHierarchyRow row) => 512 + row.Path.Name.Length * 2L + row.Path.RawName.Length +
        row.Path.RootId.Length * 2L + (row.Path.ObjectId?.Length ?? 0) * 2L + (row.Path.ObservedIdentity?.Length ?? 0) * 2L;

    /// <summary>On disk charges unverified identities too; every other metric counts known amounts only.</summary>
    private static UInt128 Active(AnalysisTotals totals, AnalysisMetric metric)
        => !totals.CompatibleBasis ? 0 : metric == AnalysisMetric.OnDisk ? checked(totals.Known + totals.IdentityUnverified) : totals.Known;

    private static byte[] Number(ulong value) { var bytes = new byte[sizeof(ulong)]; BinaryPrimitives.WriteUInt64BigEndian(bytes, value); return bytes; }
    private static byte[] Join(params byte[][] parts)
    { var value = new byte[parts.Sum(part => part.Length)]; int at = 0; foreach (var part in parts) { part.CopyTo(value, at); at += part.Length; } return value; }
    private static void Write128(Span<byte> bytes, UInt128 value)
    { BinaryPrimitives.WriteUInt64BigEndian(bytes, (ulong)(value >> 64)); BinaryPrimitives.WriteUInt64BigEndian(bytes[8..], (ulong)value); }
    private static UInt128 Read128(ReadOnlySpan<byte> bytes)
        => ((UInt128)BinaryPrimitives.ReadUInt64BigEndian(bytes) << 64) | BinaryPrimitives.ReadUInt64BigEndian(bytes[8..]);
    private static InvalidDataException Invalid() => new("Invalid captured hierarchy structure.");
}
