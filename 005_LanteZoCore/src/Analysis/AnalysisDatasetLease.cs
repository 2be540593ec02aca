/*
 * Wraps one indexed analysis dataset reader, together with its descriptor, a device I/O scheduler
 * and a device set. It serves paged lookups, reports, hierarchies, groupings, comparisons, recipe
 * previews, saves and exports. Graph reads go through the owned wrapper's UseAsync or RunAsync, so
 * the lease decides how long the reader stays usable, and DisposeAsync releases it. Long scans are
 * split into slices run by AnalysisIo.Run. Each slice stops after 512 items, about 262144
 * estimated bytes or 20 ms, and keeps its cursor and accumulators in captured locals so the next
 * slice resumes where the last one stopped. Save and export paths record whether publication may
 * have happened, so that a later failure is reported as an uncertain outcome.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Disposing the lease releases the reader it owns. Every lease made by RetainAsync is disposed on
/// its own.
/// </summary>
public sealed class AnalysisDatasetLease : IAsyncDisposable
{
    /// <summary>
    /// Holds the reader together with the scheduler and devices; each reader-using method borrows
    /// the reader through this wrapper.
    /// </summary>
    private readonly AnalysisOwnedDatasetIo<AnalysisIndexedGraphReader> _owned;
    private readonly DeviceIoScheduler _io;
    private readonly AnalysisIoDevices _device;
    /// <summary>
    /// Taken from the reader at construction and read live by ScratchReservedBytes, so the reported
    /// value follows the reader's current reservations.
    /// </summary>
    private readonly AnalysisScratchBudget _scratchReservations;

    /// <summary>
    /// Internal, so leases come from dataset-opening code or from RetainAsync, which passes a
    /// retained reader with the same descriptor, scheduler and devices.
    /// </summary>
    internal AnalysisDatasetLease(AnalysisIndexedGraphReader reader, AnalysisDatasetDescriptor descriptor, DeviceIoScheduler io, AnalysisIoDevices device)
    {
        Descriptor = descriptor;
        _io = io;
        _device = device;
        _owned = new(reader, io, device);
        _scratchReservations = reader.ScratchReservations;
    }

    public AnalysisDatasetDescriptor Descriptor { get; }
    /// <summary>
    /// Reads the budget on every access rather than caching a number.
    /// </summary>
    public long ScratchReservedBytes => _scratchReservations.ReservedBytes;
    /// <summary>
    /// Hands this lease, not the raw reader, to the report builder, so the report does its reads
    /// through the lease. By default it covers folder 0, no selected ids, the "Captured locations"
    /// label and a descending metric sort.
    /// </summary>
    public Task<AnalysisCapturedDatasetReport> CaptureReportAsync(AnalysisMetric metric, AnalysisReportFormat format, AnalysisReportScope scope,
        AnalysisFilterRequest filter, ulong folder = 0, ImmutableArray<ulong> selected = default, string scopeLabel = "Captured locations",
        AnalysisHierarchySort sort = AnalysisHierarchySort.Metric, bool descending = true, CancellationToken cancellation = default) =>
        AnalysisCapturedDatasetReport.CreateAsync(this, _io, _device, metric, format, scope, filter,
            folder, selected, scopeLabel, sort, descending, cancellation);
    /// <summary>
    /// Folder-view overload: passes the folder explorer with a null group explorer and fixes the
    /// table sort to ActiveMetric, leaving the caller's choice to the hierarchy sort.
    /// </summary>
    public Task<AnalysisCapturedViewReport> CaptureViewReportAsync(AnalysisDatasetExplorer folders, ulong parent, AnalysisReportFormat format,
        AnalysisHierarchySort sort = AnalysisHierarchySort.Metric, bool descending = true, CancellationToken cancellation = default)
        => AnalysisCapturedViewReport.CreateAsync(this, _io, _device, folders, null, parent, null, format, AnalysisTableSort.ActiveMetric, sort, descending, cancellation);
    /// <summary>
    /// Group-view overload: passes a null folder explorer with parent 0 and fixes the hierarchy
    /// sort to Metric, leaving the caller's choice to the table sort.
    /// </summary>
    public Task<AnalysisCapturedViewReport> CaptureViewReportAsync(AnalysisDatasetGroupExplorer groups, string group, AnalysisReportFormat format,
        AnalysisTableSort sort = AnalysisTableSort.ActiveMetric, bool descending = true, CancellationToken cancellation = default)
        => AnalysisCapturedViewReport.CreateAsync(this, _io, _device, null, groups, 0, group, format, sort, AnalysisHierarchySort.Metric, descending, cancellation);
    /// <summary>
    /// Totals the logical sizes and allocations of the given path ids. Ids with no path row add
    /// nothing, but the final count passed to Finish is still paths.Count.
    /// </summary>
    internal Task<AnalysisCleanupTotals> ReadCleanupTotalsAsync(ImmutableHashSet<ulong> paths, CancellationToken cancellation)
    {
        // Validation runs before the reader is borrowed, so rejected input never waits on the
        // owned wrapper.
        AnalysisCleanupTotalsBuilder.Validate(paths);
        return _owned.UseAsync(async reader =>
        {
            // Accumulates per-path and per-file totals across all slices of this call.
            var totals = new AnalysisCleanupTotalsBuilder();
            // Caches per object row so each object and its facts are read and weighed once per
            // call, even when several paths share it.
            var objects = new Dictionary<ulong, (AnalysisMeasurement Logical, bool Allocation)>();
            using IEnumerator<ulong> members = paths.GetEnumerator();
            // The enumerator lives outside the slice lambda, so each slice resumes the same
            // enumeration. A slice returns false only once MoveNext finds no more ids.
            var continuing = true;
            while (continuing)
                continuing = await AnalysisIo.Run(_io, _device, token =>
                {
                    // Estimated bytes touched in this slice, checked against the 262144 byte cap
                    // below.
                    long chunk = 0;
                    var time = Stopwatch.StartNew();
                    // Caps a slice at 512 ids. When the cap ends the loop, the slice returns true
                    // and the next slice's MoveNext decides whether anything is left.
                    for (int n = 0; n < 512; n++)
                    {
                        token.ThrowIfCancellationRequested();
                        // Returning false here ends the outer while loop; reaching the end of the
                        // set is the only way this scan finishes.
                        if (!members.MoveNext()) return false;
                        ulong id = members.Current;
                        // An id with no path row is skipped without error.
                        if (reader.FindPathRow(id, token) is { } at)
                        {
                            var path = reader.ReadPathRow(at, token);
                            // The path index must point at the row of the same id; a mismatch
                            // means the index and rows disagree, so the dataset is rejected as
                            // invalid.
                            if (path.Id != id) throw AnalysisIndexedGraph.Invalid();
                            chunk += AnalysisIndexedFilter.Cost(path);
                            // Only paths that CountPath accepts have their object looked up;
                            // ObjectId is asserted non-null for those.
                            if (totals.CountPath(path)) AddFile(path.ObjectId!);
                        }
                        // Ends the slice early once 262144 estimated bytes or 20 ms have been
                        // spent. For example, 300 paths costing 1000 bytes each stop the slice
                        // after the 263rd path.
                        if (chunk >= 262144 || time.ElapsedMilliseconds >= 20) break;
                    }
                    return true;
                    // Resolves an object id to its object row through index 1, reads and weighs
                    // the object once, then adds the cached logical length and allocation flag to
                    // the totals for this path.
                    void AddFile(string objectId)
                    {
                        var matches = reader.Find(1, AnalysisGraphKeys.Text(objectId), false, token);
                        // Exactly one index entry is required. Zero or several entries for an id
                        // that a path refers to makes the dataset invalid.
                        if (matches.Count != 1) throw AnalysisIndexedGraph.Invalid();
                        var objectAt = reader.ReadIndex(1, matches.First, token).Value;
                        if (!objects.TryGetValue(objectAt, out var cached))
                        {
                            var item = reader.ReadObject(objectAt, token);
                            // Object cost is 256 bytes plus 2 per character of identity and
                            // evidence. An identity of 40 characters and no evidence costs 256 +
                            // 80 = 336.
                            chunk += 256 + 2L * ((item.VerifiedIdentity?.Length ?? 0)
                                + (item.VersionEvidence?.Length ?? 0));
                            // Allocation is aggregated only for objects with a verified identity,
                            // and only when the header promises unique identities or index 6 holds
                            // exactly one object for this identity.
                            bool aggregate = item.VerifiedIdentity is not null
                                && (reader.Header.UniqueObjectIdentities || reader.Find(6,
                                    AnalysisGraphKeys.ObjectIdentity(item), false, token).Count == 1);
                            // The flag stored in the cache is the result of adding the object's
                            // facts, so a later path to the same object reuses that outcome
                            // without re-reading facts.
                            cached = (item.LogicalLength, aggregate ? BoundedFacts(objectId) : false);
                            objects.Add(objectAt, cached);
                        }
                        // Called once per counted path, including paths whose object was already
                        // cached.
                        totals.AddFile(cached.Logical, cached.Allocation, 1);
                    }
                    // Adds the object's facts to the allocation totals only when there is at least
                    // one fact, at most 256 facts, and their estimated size stays within 262144
                    // bytes. Otherwise it returns false and nothing is added.
                    bool BoundedFacts(string objectId)
                    {
                        var owned = reader.Find(3, AnalysisGraphKeys.FactOwner(objectId, null), false, token);
                        // No facts or more than 256 facts means no allocation. The list capacity
                        // below is never larger than 256.
                        if (owned.Count == 0 || owned.Count > 256) return false;
                        var facts = new List<StorageFact>((int)owned.Count);
                        long factBytes = 0;
                        for (ulong number = 0; number < owned.Count; number++)
                        {
                            token.ThrowIfCancellationRequested();
                            // Index 3 entries run consecutively from owned.First, so the n-th fact
                            // of this owner sits at position First + n.
                            var fact = reader.ReadFact(reader.ReadIndex(3,
                                owned.First + number, token)!.Value, token);
                            var cost = AnalysisDatasetLease.FactBytes(fact);
                            // Fact cost counts toward both the slice budget and this object's own
                            // 262144 byte cap.
                            chunk += cost;
                            factBytes += cost;
                            // Facts already read are discarded and the object is counted without
                            // allocation.
                            if (factBytes > 262144) return false;
                            facts.Add(fact);
                        }
                        // AddAllocation's result becomes the cached flag for this object.
                        return totals.AddAllocation(facts);
                    }
                }, cancellation).ConfigureAwait(false);
            // The last slice returns false instead of throwing, so cancellation is checked again
            // before totals are returned.
            cancellation.ThrowIfCancellationRequested();
            // Uses the dataset identity and the requested id count, which includes ids with no
            // path row.
            return totals.Finish(Descriptor.Identity, paths.Count);
        })!;
    }
    internal Task<AnalysisComparisonEntities> IndexComparisonEntitiesAsync(
        AnalysisMetric metric, CancellationToken cancellation = default)
    {
        // Enum.IsDefined rejects numeric values cast to the enum that name no member.
        if (!Enum.IsDefined(metric)) throw new ArgumentOutOfRangeException(nameof(metric));
        // Cancellation is checked before the reader is borrowed.
        cancellation.ThrowIfCancellationRequested();
        return _owned.UseAsync(source => AnalysisComparisonEntities.CreateAsync(
            source, Descriptor, metric, _io, _device, cancellation))!;
    }
    /// <summary>
    /// Matches this dataset's paths against an earlier lease's paths, with roots paired by MapRoots
    /// and optional structural root hints.
    /// </summary>
    internal Task<AnalysisComparisonPaths> MatchPathsAsync(AnalysisDatasetLease previous,
        IReadOnlyDictionary<string, string>? structuralRoots = null, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(previous);
        cancellation.ThrowIfCancellationRequested();
        var devices = _device;
        // Adds every device of the previous lease, so I/O through the scheduler covers the devices
        // of both datasets.
        foreach (string identity in previous._device.Keys) devices = devices.Include(identity);
        // Roots are mapped before either reader is borrowed, so a mapping failure holds no reader.
        var mapping = AnalysisComparison.MapRoots(previous.Descriptor.Roots, previous.Descriptor.Identity,
            Descriptor.Roots, Descriptor.Identity, structuralRoots);
        // Nesting the two UseAsync calls keeps both readers borrowed for the whole build.
        return _owned.UseAsync(current => previous._owned.UseAsync(old =>
            AnalysisComparisonPaths.BuildAsync(old!, current!, previous.Descriptor, Descriptor,
                mapping, _io, devices, cancellation)))!;
    }

    /// <summary>
    /// Returns a second lease over a retained reader with the same descriptor, scheduler and
    /// devices. The caller disposes it independently of this one.
    /// </summary>
    public Task<AnalysisDatasetLease> RetainAsync(CancellationToken cancellation = default)
        => _owned.RunAsync((reader, _) => new AnalysisDatasetLease(reader.Retain(), Descriptor, _io, _device), cancellation);

    /// <summary>
    /// Page position n reads path row n + 1, because rows are numbered from 1. Offset 0 with
    /// maximum 256 reads rows 1 to 256, subject to the byte cap in Page.
    /// </summary>
    public Task<AnalysisDatasetPage<AnalysisPathMetadata>> ReadPathsAsync(ulong offset,
        int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) => Page(offset, maximum, Descriptor.Paths,
            n => AnalysisPathMetadata.From(reader.ReadPathRow(n + 1, token)), PathBytes, token), cancellation);
    /// <summary>
    /// Reads by path id, not by row number.
    /// </summary>
    public Task<AnalysisPathMetadata?> ReadPathAsync(ulong id, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) => AnalysisPathMetadata.From(reader.ReadPath(id, token)), cancellation);
    /// <summary>
    /// Returns null when the id has no path row, and checks that the row found carries the
    /// requested id.
    /// </summary>
    internal Task<AnalysisPathMetadata?> FindPathAsync(ulong id, CancellationToken cancellation)
        => _owned.RunAsync((reader, token) =>
        {
            if (reader.FindPathRow(id, token) is not { } at) return null;
            var path = reader.ReadPathRow(at, token);
            if (path.Id != id) throw new InvalidDataException("The recorded path index points to a different entry.");
            return AnalysisPathMetadata.From(path);
        }, cancellation);
    /// <summary>
    /// Object cost is 256 bytes plus 2 per character of id, verified identity and version evidence.
    /// </summary>
    public Task<AnalysisDatasetPage<AnalysisObjectMetadata>> ReadObjectsAsync(ulong offset,
        int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) => Page(offset, maximum, Descriptor.Objects,
            n => AnalysisObjectMetadata.From(reader.ReadObject(n + 1, token)), o =>
                256 + o.Id.Length * 2 + (o.VerifiedIdentity?.Length ?? 0) * 2 +
                    (o.VersionEvidence?.Length ?? 0) * 2, token), cancellation);
    /// <summary>
    /// Returns null for an unknown object id. Several index entries for one id are treated as
    /// corrupt data.
    /// </summary>
    public Task<AnalysisObjectMetadata?> ReadObjectAsync(string objectId, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) =>
        {
            var find = reader.Find(AnalysisIndexedGraphRevision.ObjectIds, AnalysisGraphKeys.Text(objectId), false, token);
            if (find.Count == 0) return null;
            if (find.Count != 1) throw new InvalidDataException("The object index is ambiguous.");
            return AnalysisObjectMetadata.From(reader.ReadObject(reader.ReadIndex(AnalysisIndexedGraphRevision.ObjectIds,
                find.First, token)!.Value, token));
        }, cancellation);
    /// <summary>
    /// Fact row n + 1 serves page position n, as with paths.
    /// </summary>
    public Task<AnalysisDatasetPage<StorageFact>> ReadFactsAsync(ulong offset,
        int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) => Page(offset, maximum, Descriptor.Facts,
            n => reader.ReadFact(n + 1, token), FactBytes, token), cancellation);
    /// <summary>
    /// Pages only over the sampled issues recorded in the descriptor, not the full issue count.
    /// </summary>
    public Task<AnalysisDatasetPage<AnalysisIssue>> ReadIssuesAsync(ulong offset,
        int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) => Page(offset, maximum, Descriptor.SampledIssues,
            n => reader.ReadIssue(n + 1, token), IssueBytes, token), cancellation);
    /// <summary>
    /// Lists the children of one parent under one root, in the order of the Children index.
    /// </summary>
    public Task<AnalysisDatasetPage<AnalysisPathMetadata>> ReadChildrenAsync(int rootOrdinal,
        ulong parent, ulong offset, int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) =>
        {
            // The unsigned cast rejects negative ordinals as well as those past the end: -1
            // becomes 4294967295.
            if ((uint)rootOrdinal >= (uint)Descriptor.Roots.Length) throw new ArgumentOutOfRangeException(nameof(rootOrdinal));
            // The parent is checked before its child range is looked up.
            reader.RequireParent(parent, token);
            var range = reader.Children(rootOrdinal, parent, token);
            // Each page position maps to a Children index entry, which holds the row number of the
            // child path.
            return Page(offset, maximum, range.Count, n => AnalysisPathMetadata.From(reader.ReadPathRow(
                reader.ReadIndex(AnalysisIndexedGraphRevision.Children, range.First + n, token)!.Value, token)), PathBytes, token);
        }, cancellation);
    public Task<AnalysisDatasetPage<AnalysisPathMetadata>> ReadAliasesAsync(string objectId,
        ulong offset, int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) =>
        {
            // Index 2 maps an object id to the paths that refer to it.
            var range = reader.Aliases(objectId, token);
            return Page(offset, maximum, range.Count, n => AnalysisPathMetadata.From(reader.ReadPathRow(
                reader.ReadIndex(2, range.First + n, token)!.Value, token)), PathBytes, token);
        }, cancellation);
    public Task<AnalysisDatasetPage<StorageFact>> ReadObjectFactsAsync(string objectId, ulong offset,
        int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) =>
        {
            // A null node id in the owner key selects facts owned by the object.
            var range = reader.Find(AnalysisIndexedGraphRevision.FactOwners, AnalysisGraphKeys.FactOwner(objectId, null), false, token);
            return Page(offset, maximum, range.Count, n => reader.ReadFact(reader.ReadIndex(AnalysisIndexedGraphRevision.FactOwners,
                range.First + n, token)!.Value, token), FactBytes, token);
        }, cancellation);
    public Task<AnalysisDatasetPage<AnalysisIssue>> ReadPathIssuesAsync(ulong node, ulong offset,
        int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) =>
        {
            // If reading the node's path row throws, no issue lookup is made.
            reader.PathRow(node, token);
            // The issue owner key is built from the node and the descriptor's roots.
            var range = reader.Find(AnalysisIndexedGraphRevision.IssueOwners, AnalysisGraphKeys.IssueOwner(node, null, Descriptor.Roots), false, token);
            return Page(offset, maximum, range.Count, n => reader.ReadIssue(reader.ReadIndex(AnalysisIndexedGraphRevision.IssueOwners,
                range.First + n, token)!.Value, token), IssueBytes, token);
        }, cancellation);
    public Task<AnalysisDatasetPage<StorageFact>> ReadDirectoryFactsAsync(ulong node, ulong offset,
        int maximum = 256, CancellationToken cancellation = default)
        => _owned.RunAsync((reader, token) =>
        {
            // If reading the node's path row throws, no fact lookup is made.
            reader.PathRow(node, token);
            // A null object id with a node id selects facts owned by the directory row.
            var range = reader.Find(AnalysisIndexedGraphRevision.FactOwners, AnalysisGraphKeys.FactOwner(null, node), false, token);
            return Page(offset, maximum, range.Count, n => reader.ReadFact(reader.ReadIndex(AnalysisIndexedGraphRevision.FactOwners,
                range.First + n, token)!.Value, token), FactBytes, token);
        }, cancellation);

    /// <summary>
    /// Builds one page of at most maximum items and at most 262144 estimated bytes, starting at
    /// offset, reading items through read and weighing them through cost.
    /// </summary>
    private static AnalysisDatasetPage<T> Page<T>(ulong offset, int maximum, ulong total, Func<ulong, T> read,
        Func<T, long> cost, CancellationToken cancellation)
    {
        // Page size must be between 1 and 512.
        if (maximum is < 1 or > 512) throw new ArgumentOutOfRangeException(nameof(maximum));
        // An offset equal to total is allowed and yields an empty page.
        if (offset > total) throw new ArgumentOutOfRangeException(nameof(offset));
        ImmutableArray<T>.Builder builder = ImmutableArray.CreateBuilder<T>();
        // The running byte total of the page; it never exceeds 262144.
        long bytes = 0;
        // Stops at the end of the range or at the item limit; the byte check inside may stop it
        // sooner.
        while (offset + (ulong)builder.Count < total && builder.Count < maximum)
        {
            cancellation.ThrowIfCancellationRequested();
            var value = read(offset + (ulong)builder.Count);
            long itemBytes = cost(value);
            // An item outside 0 to 262144 bytes could never fit a page, so it is rejected instead
            // of stalling paging.
            if (itemBytes is < 0 or > 262144)
                throw new InvalidDataException("The dataset row exceeds the bounded page payload.");
            // Same test as bytes + itemBytes > 262144. Because any single item fits an empty page,
            // every non-empty range returns at least one item. Items of 100000 bytes each give
            // pages of two, since the third exceeds the remaining 62144.
            if (itemBytes > 262144 - bytes) break;
            builder.Add(value);
            bytes += itemBytes;
        }
        // The page records its starting offset and the total, so the next offset is offset plus
        // the item count.
        return new AnalysisDatasetPage<T>(offset, total, builder.ToImmutable());
    }
    /// <summary>
    /// 320 bytes plus 2 per character of name, root id, object id and observed identity, plus 1 per
    /// raw name element. A name of 5 characters, an empty raw name, a 3-character root and no
    /// object cost 320 + 10 + 6 = 336.
    /// </summary>
    private static long PathBytes(AnalysisPathMetadata p) =>
        320 + p.Name.Length * 2 + p.RawName.Length + p.RootId.Length * 2
        + (p.ObjectId?.Length ?? 0) * 2 + (p.ObservedIdentity?.Length ?? 0) * 2;
    /// <summary>
    /// 384 bytes plus 2 per character of the id fields and method, plus 32 bytes and 2 per
    /// character for each Includes entry. Also used by the cleanup and recipe fact readers.
    /// </summary>
    internal static long FactBytes(StorageFact f) => 384 + f.Id.Length * 2 + (f.ObjectId?.Length ?? 0) * 2
        + f.ComponentId.Length * 2 + f.BasisId.Length * 2 + f.Method.Length * 2 + f.Includes.Sum(s => 32L + s.Length * 2);
    /// <summary>
    /// 128 bytes plus 2 per character of code and root id.
    /// </summary>
    private static long IssueBytes(AnalysisIssue i) => 128 + i.Code.Length * 2 + (i.RootId?.Length ?? 0) * 2;

    /// <summary>
    /// Disposal goes through the owned wrapper.
    /// </summary>
    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    /// <summary>
    /// Groups the dataset's object charges for one metric along one dimension, optionally filtered.
    /// </summary>
    public Task<AnalysisDatasetGrouping> BuildGroupingAsync(AnalysisMetric metric, AnalysisGroupingDimension dimension,
        AnalysisFilterRequest? request = null, CancellationToken cancellation = default)
    {
        if (!Enum.IsDefined(metric)) throw new ArgumentOutOfRangeException(nameof(metric));
        // None is defined in the enum but is not a grouping dimension.
        if (!Enum.IsDefined(dimension) || dimension == AnalysisGroupingDimension.None) throw new ArgumentOutOfRangeException(nameof(dimension));
        // The explorer admission is taken before any reader work and held until the grouping
        // finishes.
        var admission = AnalysisExplorerAdmission.Acquire();
        // If creating the task throws, the admission is released here. Otherwise the local
        // function owns it and releases it when the grouping finishes.
        try { return GroupAsync(); }
        catch { admission.Dispose(); throw; }

        // The using block releases the admission after the awaited grouping completes or fails.
        async Task<AnalysisDatasetGrouping> GroupAsync()
        {
            using (admission)
                return await _owned.UseAsync(async reader =>
                {
                    // A null request becomes a filter request with an empty expression. The query
                    // is disposed when the lambda exits.
                    using var query = await AnalysisIndexedFilter.CreateAsync(reader, request ?? new AnalysisFilterRequest(""),
                        _io, _device, cancellation, false).ConfigureAwait(false);
                    // The charge index is built over only the filtered paths.
                    var charges = await AnalysisObjectChargeIndex.BuildAsync(reader, Descriptor, metric, _io, _device, cancellation, query).ConfigureAwait(false);
                    // The charge index is disposed whether or not grouping succeeds.
                    try { return await charges.BuildGroupingAsync(dimension, cancellation).ConfigureAwait(false); }
                    finally { await charges.DisposeAsync(); }
                }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Filtered hierarchy: it always goes through a charge index built for the metric and the
    /// filter query.
    /// </summary>
    public Task<AnalysisDatasetHierarchy> BuildHierarchyAsync(AnalysisMetric metric, AnalysisFilterRequest request,
        CancellationToken cancellation = default)
    {
        if (!Enum.IsDefined(metric)) throw new ArgumentOutOfRangeException(nameof(metric));
        return _owned.UseAsync(async source =>
        {
            using var query = await AnalysisIndexedFilter.CreateAsync(source, request, _io, _device, cancellation, false).ConfigureAwait(false);
            var charges = await AnalysisObjectChargeIndex.BuildAsync(source, Descriptor, metric, _io, _device, cancellation, query).ConfigureAwait(false);
            // The charge index is disposed after the hierarchy is built, successfully or not.
            try { return await charges.BuildHierarchyAsync(cancellation).ConfigureAwait(false); }
            finally { await charges.DisposeAsync(); }
        })!;
    }
    /// <summary>
    /// Unfiltered hierarchy, with no charge index for the default metric and for Files.
    /// </summary>
    public Task<AnalysisDatasetHierarchy> BuildHierarchyAsync(AnalysisMetric metric, CancellationToken cancellation = default)
    {
        if (!Enum.IsDefined(metric)) throw new ArgumentOutOfRangeException(nameof(metric));
        return _owned.UseAsync(async source =>
        {
            // The default metric and Files are built straight from the dataset rows with no
            // filter.
            if (metric is default(AnalysisMetric) or AnalysisMetric.Files)
                return await AnalysisDatasetHierarchy.BuildAsync(source, Descriptor, metric, null, true, _io, _device, cancellation).ConfigureAwait(false);
            // Other metrics first build a charge index and derive the hierarchy from it.
            var charges = await AnalysisObjectChargeIndex.BuildAsync(source, Descriptor, metric, _io, _device, cancellation).ConfigureAwait(false);
            try { return await charges.BuildHierarchyAsync(cancellation).ConfigureAwait(false); }
            finally { await charges.DisposeAsync(); }
        })!;
    }
    /// <summary>
    /// Writes the dataset as a new private inventory. Validation runs synchronously, so invalid
    /// arguments throw before a task is returned.
    /// </summary>
    public Task<AnalysisInventoryReceipt> SaveNewAsync(string name, Guid inventoryId,
        string destinationDevice, Func<AnalysisPrivateDirectory> createDirectory,
        CancellationToken cancellation = default)
    {
        AnalysisPrivateInventoryStore.ValidateName(name);
        ArgumentNullException.ThrowIfNull(createDirectory);
        // An empty Guid is not accepted as an inventory identity.
        if (inventoryId == Guid.Empty) throw new ArgumentException("A generated inventory identity is required.", nameof(inventoryId));
        // The write also schedules I/O on the destination device.
        var devices = _device.Include(destinationDevice);
        return SaveAsync();

        // Records whether the writer reported publication, so that any later failure is reported
        // as an uncertain outcome.
        async Task<AnalysisInventoryReceipt> SaveAsync()
        {
            // Set by the writer's callback once publication starts or happens; after that, a
            // failure no longer means nothing was written.
            bool published = false;
            try
            {
                return await _owned.UseAsync(async reader =>
                {
                    try
                    {
                        // The callback passed last is what marks publication for the outer
                        // handler.
                        return await AnalysisInventoryFormat.WriteDatasetAsync(
                            reader, _io, devices, createDirectory, name, inventoryId,
                            () => published = true, cancellation).ConfigureAwait(false);
                    }
                    catch (AnalysisPublicationUncertainException) { published = true; throw; }
                }).ConfigureAwait(false);
            }
            catch (Exception exception) when (published && exception is not AnalysisPublicationUncertainException)
            {
                // Wraps failures after publication in an uncertainty exception naming the
                // inventory. Exceptions that were already uncertainties pass through unchanged.
                throw new AnalysisPublicationUncertainException(name, exception);
            }
        }
    }

    /// <summary>
    /// Writes the dataset as a named inventory together with a saved-catalog entry for the given
    /// view. As an async method, its validation errors are carried by the returned task.
    /// </summary>
    public async Task<AnalysisInventoryReceipt> SaveNamedAsync(string name, Guid inventoryId,
        AnalysisSavedView view, string destinationDevice, Func<AnalysisPrivateDirectory> createDirectory,
        CancellationToken cancellation = default)
    {
        AnalysisPrivateInventoryStore.ValidateName(name);
        AnalysisSavedCatalog.ValidateView(view);
        ArgumentNullException.ThrowIfNull(createDirectory);
        if (inventoryId == Guid.Empty) throw new ArgumentException("A generated inventory identity is required.", nameof(inventoryId));
        // The saved view is tied to this dataset's descriptor before any reader is borrowed.
        var saved = AnalysisSavedCatalog.ViewForInventory(Descriptor, view);
        // The destination device joins the lease's devices for all I/O of this save.
        var devices = _device.Include(destinationDevice);
        bool published = false;
        try
        {
            return await _owned.UseAsync(async reader =>
            {
                // The borrowed reader's header must describe the same dataset as the descriptor,
                // or the catalog entry would point at the wrong data.
                if (reader.Header.Identity != Descriptor.Identity)
                    throw new InvalidDataException("The inventory descriptor does not match its retained revision.");
                // Opens the private store and begins the named catalog write on the I/O scheduler,
                // using the header's coverage and taint.
                var writing = await AnalysisIo.Run(_io, devices, token => NamedInventoryWrite.Create(
                    createDirectory(), name, inventoryId, reader.Header.Coverage, reader.Header.Taint, saved, token), cancellation).ConfigureAwait(false);
                AnalysisInventoryReceipt? receipt = null;
                try
                {
                    try
                    {
                        // The dataset is written into the directory that the named write lends,
                        // then recorded in the catalog below.
                        receipt = await AnalysisInventoryFormat.WriteDatasetAsync(reader, _io, devices, writing.BorrowDirectory,
                            name, inventoryId, () => published = true, cancellation).ConfigureAwait(false);
                    }
                    catch (AnalysisPublicationUncertainException) { published = true; throw; }
                    // The dataset has been written by now, so a catalog failure is wrapped in
                    // AnalysisCatalogUpdateException carrying the receipt rather than passing as a
                    // plain failure.
                    try { await AnalysisIo.Run(_io, devices, token => { writing.Complete(receipt, token); return true; }, cancellation).ConfigureAwait(false); }
                    catch (Exception exception) when (exception is not AnalysisCatalogUpdateException) { throw new AnalysisCatalogUpdateException(receipt, exception); }
                    // The receipt is returned only after the catalog entry is complete.
                    return receipt;
                }
                finally { await AnalysisIo.ReleaseScratchAsync(_io, devices, writing).ConfigureAwait(false); }
            }).ConfigureAwait(false);
        }
        catch (Exception exception) when (published && exception is not AnalysisCatalogUpdateException
            && exception is not AnalysisPublicationUncertainException)
        {
            // Catalog-update and uncertainty exceptions are excluded from this filter, so they
            // keep their own type. Any other failure after publication becomes an uncertainty.
            throw new AnalysisPublicationUncertainException(name, exception);
        }
    }

    /// <summary>
    /// Pairs an opened private inventory store with the named catalog write started on it.
    /// Disposing releases the write and then closes the store.
    /// </summary>
    sealed class NamedInventoryWrite(AnalysisPrivateInventoryStore store, AnalysisSavedCatalog.NamedWrite writing) : IAnalysisScratchOwned
    {
        /// <summary>
        /// Creates the store and starts the named write. If starting fails, the store is closed on
        /// a worker before the exception propagates, so nothing is left open.
        /// </summary>
        internal static NamedInventoryWrite Create(AnalysisPrivateDirectory directory, string name,
            Guid inventory, NamespaceCoverage coverage, AnalysisTaint taint, AnalysisSavedView view,
            CancellationToken cancellation)
        {
            var store = new AnalysisPrivateInventoryStore(directory);
            try { return new NamedInventoryWrite(store,
                new AnalysisSavedCatalog(store).BeginNamedWrite(name, inventory, coverage,
                    taint, view, cancellation)); }
            catch { AnalysisIo.CloseOnWorker(store); throw; }
        }
        /// <summary>
        /// Hands out the write's directory for the dataset writer to fill.
        /// </summary>
        internal AnalysisPrivateDirectory BorrowDirectory() => writing.BorrowDirectory();
        /// <summary>
        /// Finishes the catalog entry with the dataset receipt.
        /// </summary>
        internal void Complete(AnalysisInventoryReceipt receipt, CancellationToken cancellation) =>
            writing.Complete(receipt, cancellation);
        /// <summary>
        /// The store is closed on a worker even when disposing the write throws.
        /// </summary>
        public void Dispose()
        {
            try { writing.Dispose(); }
            finally { AnalysisIo.CloseOnWorker(store); }
        }
    }

    /// <summary>
    /// Summarizes the dataset for one defined metric.
    /// </summary>
    public Task<AnalysisDatasetSummary> SummarizeAsync(AnalysisMetric metric, CancellationToken cancellation = default)
    {
        if (!Enum.IsDefined(metric)) throw new ArgumentOutOfRangeException(nameof(metric));
        return _owned.UseAsync(reader => AnalysisDatasetSummarizer.RunAsync(reader, metric, _io, _device, cancellation))!;
    }

    /// <summary>
    /// Collects up to maximum files and folders that have qualifying sampled issues, folders first,
    /// each with its chain of ancestors.
    /// </summary>
    public Task<AnalysisDatasetUnreadItems> ReadUnreadItemsAsync(int maximum, CancellationToken cancellation = default)
    {
        // Accepts 1 to 1000 items.
        if (maximum is < 1 or > 1000) throw new ArgumentOutOfRangeException(nameof(maximum));
        return _owned.UseAsync(async reader =>
        {
            // Node ids already taken, so each node appears once, with its first qualifying issue.
            var seen = new HashSet<ulong>();
            var folders = new List<(AnalysisNode Node, AnalysisIssue Issue)>();
            var files = new List<(AnalysisNode Node, AnalysisIssue Issue)>();
            int total = 0;
            // Sampled issue rows are numbered from 1.
            ulong next = 1;
            while (next <= Descriptor.SampledIssues)
                await AnalysisIo.Run(_io, _device, token =>
                {
                    var time = Stopwatch.StartNew();
                    int n = 0;
                    // Each slice handles at most 512 issues in under 20 ms, and the cursor carries
                    // over to the next slice.
                    while (next <= Descriptor.SampledIssues && n++ < 512 && time.ElapsedMilliseconds < 20)
                    {
                        token.ThrowIfCancellationRequested();
                        var issue = reader.ReadIssue(next++, token);
                        // Skips issues that do not qualify, have no node, carry a boundary code,
                        // or belong to a node already taken. A node is marked seen before its kind
                        // is checked.
                        if (!AnalysisRecipePreviews.QualifyingIssue(issue) || issue.NodeId is not { } id ||
                            AnalysisCoverage.BoundaryKind(issue.Code) is not null || !seen.Add(id)) continue;
                        var node = reader.ReadPath(id, token);
                        // Only files and directories count toward the total.
                        if (node.Kind is not (AnalysisKind.File or AnalysisKind.Directory)) continue;
                        total++;
                        var list = node.Kind == AnalysisKind.Directory ? folders : files;
                        // Items are kept while fewer than maximum are held in all, and folders are
                        // still kept while fewer than maximum folders are held. With maximum 2 and
                        // issues for file A, file B and folder C, all three are kept, and the
                        // later take returns C then A.
                        if (folders.Count + files.Count < maximum ||
                            node.Kind == AnalysisKind.Directory && folders.Count < maximum)
                            list.Add((node, issue));
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            // Folders come before files, and the list is cut to maximum.
            var nodes = folders.Concat(files).Take(maximum).ToArray();
            // Capacity equals the number of nodes, and exactly one item is added per node, so
            // MoveToImmutable below finds a full builder.
            var items = ImmutableArray.CreateBuilder<AnalysisDatasetUnreadItem>(nodes.Length);
            int at = 0;
            while (at < nodes.Length)
            {
                await AnalysisIo.Run(_io, _device, token =>
                {
                    var time = Stopwatch.StartNew();
                    // This pass is bounded by time only; the index at carries into the next slice.
                    while (at < nodes.Length && time.ElapsedMilliseconds < 20)
                    {
                        var (node, issue) = nodes[at++];
                        var ancestors = ImmutableArray.CreateBuilder<AnalysisNode>();
                        // Walks up from the parent until a zero parent id, listing nearest
                        // ancestors first. It stops once more than 256 are collected, so at most
                        // 257 are kept.
                        for (ulong current = node.ParentId; current != 0 && ancestors.Count <= 256; )
                        {
                            token.ThrowIfCancellationRequested();
                            var parent = reader.ReadPath(current, token);
                            ancestors.Add(parent);
                            current = parent.ParentId;
                        }
                        items.Add(new AnalysisDatasetUnreadItem(node, ancestors.ToImmutable(), issue));
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            // The flag is true when the dataset recorded more issues than it sampled, so the total
            // covers only the sample.
            return new AnalysisDatasetUnreadItems(items.MoveToImmutable(), total,
                Descriptor.Issues > Descriptor.SampledIssues);
        })!;
    }

    /// <summary>
    /// Estimates duplicates for the selected node ids, reading each node and its object in bounded
    /// slices.
    /// </summary>
    internal async Task<AnalysisDuplicateEstimate> EstimateDuplicatesAsync(AnalysisSelection selection, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The admission is held for the whole estimate and released when the method exits.
        using var admission = AnalysisExplorerAdmission.Acquire();
        var estimate = new AnalysisDuplicateEstimates(Descriptor.Roots, Descriptor.Identity, selection);
        // Ids are processed in ascending order.
        var ids = selection.NodeIds.Order().ToArray();
        int next = 0;
        return await _owned.UseAsync(async reader =>
        {
            while (next < ids.Length)
                await AnalysisIo.Run(_io, _device, token =>
                {
                    var time = Stopwatch.StartNew();
                    long bytes = 0;
                    int n = 0;
                    // A slice ends after 512 ids, 262144 estimated bytes or 20 ms; next carries
                    // across slices.
                    while (next < ids.Length && n++ < 512 && bytes < 262144 && time.ElapsedMilliseconds < 20)
                    {
                        token.ThrowIfCancellationRequested();
                        var id = ids[next++];
                        // An id without a path row is still passed to the estimate, with a null
                        // node.
                        var node = reader.FindPathRow(id, token) is { } at ? reader.ReadPathRow(at, token) : null;
                        // A node's object must resolve to exactly one object row or the read
                        // throws.
                        var object_ = node?.ObjectId is { } objectId ? ReadRequiredObservedObject(reader, objectId, token) : null;
                        if (node is not null) bytes += AnalysisIndexedFilter.Cost(node);
                        // Object cost is 256 bytes plus 2 per character of identity and evidence,
                        // the same weight as the cleanup scan.
                        if (object_ is not null) bytes += 256 + (object_.VerifiedIdentity?.Length ?? 0) * 2 + (object_.VersionEvidence?.Length ?? 0) * 2;
                        estimate.Add(id, node, object_);
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // The estimate is stamped with the dataset's identity, origin and coverage.
            return estimate.Finish(Descriptor.Identity, Descriptor.Origin, Descriptor.Coverage);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Exports the dataset as a new inventory to an external destination, scheduling I/O on the
    /// lease's devices and every destination device.
    /// </summary>
    public async Task<AnalysisExportReceipt> ExportInventoryNewAsync(string name, Guid inventoryId,
        AnalysisIoDevices destinationDevices, Func<AnalysisExportDestination> createDestination,
        CancellationToken cancellation = default)
    {
        AnalysisPrivateInventoryStore.ValidateName(name);
        ArgumentNullException.ThrowIfNull(createDestination);
        if (inventoryId == Guid.Empty) throw new ArgumentException("A generated inventory identity is required.", nameof(inventoryId));
        // The destination devices are checked for null before their keys are read.
        ArgumentNullException.ThrowIfNull(destinationDevices);
        var devices = _device;
        foreach (string identity in destinationDevices.Keys) devices = devices.Include(identity);
        // Becomes true once export returns a receipt or reports an uncertain outcome.
        bool published = false;
        try
        {
            return await _owned.UseAsync(async reader =>
            {
                try
                {
                    var receipt = await AnalysisInventoryFormat.ExportDatasetNewAsync(reader, inventoryId,
                        _io, devices, name, createDestination, cancellation).ConfigureAwait(false);
                    // Any exception raised after the export has returned is then wrapped as an
                    // export uncertainty.
                    published = true;
                    return receipt;
                }
                catch (AnalysisExportUncertainException)
                {
                    // An uncertain export also counts as possibly published before being rethrown
                    // unchanged.
                    published = true;
                    throw;
                }
            }).ConfigureAwait(false);
        }
        catch (Exception exception) when (published && exception is not AnalysisExportUncertainException)
        {
            // The inventory name goes into the wrapping exception; the original failure becomes
            // its inner exception.
            throw new AnalysisExportUncertainException(name, exception);
        }
    }

    /// <summary>
    /// Uses the scheduler and devices the caller supplies, not the lease's own, and caps the
    /// prepared write at maximumBytes.
    /// </summary>
    internal Task<AnalysisPrivateInventoryStore.DatasetWrite> PreparePrivateNewAsync(
        DeviceIoScheduler io, AnalysisIoDevices devices, Func<AnalysisPrivateDirectory> directory,
        string name, Guid id, long maximumBytes, CancellationToken cancellation)
        => _owned.UseAsync(reader => AnalysisInventoryFormat.PrepareDatasetNewAsync(
            reader, io, devices, directory, name, id, maximumBytes, cancellation))!;
    /// <summary>
    /// The lease's device set with the destination device added.
    /// </summary>
    internal AnalysisIoDevices ReplacementDevices(string destination) => _device.Include(destination);
    /// <summary>
    /// Prepares a replacement write with caller-supplied scheduler and devices, without the byte
    /// cap of the new-write variant.
    /// </summary>
    internal Task<AnalysisPrivateInventoryStore.DatasetWrite> PreparePrivateReplacementAsync(
        DeviceIoScheduler io, AnalysisIoDevices devices, Func<AnalysisPrivateDirectory> directory,
        string name, Guid id, CancellationToken cancellation)
        => _owned.UseAsync(reader => AnalysisInventoryFormat.PrepareDatasetReplacementAsync(
            reader, io, devices, directory, name, id, cancellation))!;

    /// <summary>
    /// Compares this dataset with an earlier lease for one metric: it matches paths, indexes
    /// entities on both sides, then builds the indexed comparison.
    /// </summary>
    internal Task<AnalysisIndexedComparison> CompareIndexedAsync(AnalysisDatasetLease previous,
        AnalysisMetric metric, IReadOnlyDictionary<string, string>? structuralRoots = null,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(previous);
        if (!Enum.IsDefined(metric)) throw new ArgumentOutOfRangeException(nameof(metric));
        cancellation.ThrowIfCancellationRequested();
        var devices = _device;
        // The comparison schedules I/O across the devices of both leases.
        foreach (string identity in previous._device.Keys) devices = devices.Include(identity);
        var mapping = AnalysisComparison.MapRoots(previous.Descriptor.Roots, previous.Descriptor.Identity,
            Descriptor.Roots, Descriptor.Identity, structuralRoots);
        return _owned.UseAsync(current => previous._owned.UseAsync(async old =>
        {
            // These start null so that the cleanup can tell which steps completed.
            AnalysisComparisonPaths? paths = null;
            AnalysisComparisonEntities? previousEntities = null, currentEntities = null;
            // Set only once the comparison holds the three parts; until then this method owns
            // them.
            bool transferred = false;
            try
            {
                // Paths, previous entities and current entities are built in that order; a failure
                // leaves the later ones null.
                paths = await AnalysisComparisonPaths.BuildAsync(old!, current!,
                    previous.Descriptor, Descriptor, mapping, _io, devices, cancellation).ConfigureAwait(false);
                previousEntities = await AnalysisComparisonEntities.CreateAsync(old!, previous.Descriptor,
                    metric, _io, devices, cancellation).ConfigureAwait(false);
                currentEntities = await AnalysisComparisonEntities.CreateAsync(current!, Descriptor,
                    metric, _io, devices, cancellation).ConfigureAwait(false);
                // Each part is borrowed in turn, so the comparison builder receives the parts
                // along with their inner handles.
                var comparison = await paths.UseAsync(p => previousEntities.UseAsync(x => currentEntities.UseAsync(
                    y => AnalysisIndexedComparison.BuildAsync(paths!, p, previousEntities!, x,
                        currentEntities!, y, structuralRoots is not null, _io, devices, cancellation)))).ConfigureAwait(false);
                transferred = true;
                return comparison;
            }
            finally
            {
                // On failure or cancellation, whichever parts were created are closed, with nulls
                // for those never reached. On success the comparison owns them.
                if (!transferred) await AnalysisIndexedComparison.CloseAsync(currentEntities,
                    previousEntities, paths).ConfigureAwait(false);
            }
        }))!;
    }

    /// <summary>
    /// Builds the logical hierarchy from the borrowed reader.
    /// </summary>
    public Task<AnalysisLogicalHierarchy> BuildLogicalHierarchyAsync(CancellationToken cancellation = default)
        => _owned.UseAsync(reader => AnalysisLogicalHierarchy.BuildAsync(reader, Descriptor, _io, _device, cancellation))!;

    public Task<AnalysisObjectChargeIndex> BuildObjectChargesAsync(AnalysisMetric metric, CancellationToken cancellation = default)
    {
        // Only UniqueFileSize and OnDisk are accepted.
        if (metric is not (AnalysisMetric.UniqueFileSize or AnalysisMetric.OnDisk))
            throw new ArgumentOutOfRangeException(nameof(metric));
        // The returned index is not disposed here; unlike in the hierarchy and grouping builders,
        // the caller owns it.
        return _owned.UseAsync(reader => AnalysisObjectChargeIndex.BuildAsync(reader, Descriptor, metric, _io,
            _device, cancellation))!;
    }

    /// <summary>
    /// Preview for an ad hoc recipe request and metric.
    /// </summary>
    public Task<AnalysisRecipePreview> PreviewRecipeAsync(AnalysisRecipeRequest request,
        AnalysisMetric metric, CancellationToken cancellation = default)
        => PreviewRecipeCoreAsync(() => new AnalysisRecipePreviews(request, Descriptor.Roots, Descriptor.Identity, metric), cancellation);
    /// <summary>
    /// Preview for a saved recipe, which also receives the dataset's freshness.
    /// </summary>
    internal Task<AnalysisRecipePreview> PreviewSavedRecipeAsync(AnalysisSavedRecipe recipe,
        CancellationToken cancellation)
        => PreviewRecipeCoreAsync(() => new AnalysisRecipePreviews(recipe, Descriptor.Roots,
            Descriptor.Identity, Descriptor.Freshness), cancellation);
    /// <summary>
    /// Shared preview path. The preparation runs on the I/O scheduler, then the recipe chooses the
    /// scan.
    /// </summary>
    async Task<AnalysisRecipePreview> PreviewRecipeCoreAsync(Func<AnalysisRecipePreviews> prepare,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // The admission is held through the whole preview, including any hierarchy build.
        using var admission = AnalysisExplorerAdmission.Acquire();
        // Preparation is deferred into a lambda so it runs on the named scheduler lane after
        // admission is taken.
        var preview = await AnalysisIo.Run(_io, "analysis-filter-calendar", _ => prepare(), cancellation)
            .ConfigureAwait(false);
        // Largest folders come from a full hierarchy for the preview's metric, disposed once the
        // preview is taken.
        if (preview.Recipe == AnalysisMetadataRecipe.LargestFolders)
        {
            var hierarchy = (await BuildHierarchyAsync(preview.Metric, cancellation).ConfigureAwait(false))!;
            try { return await hierarchy.PreviewLargestFoldersAsync(preview, cancellation).ConfigureAwait(false); }
            finally { await hierarchy.DisposeAsync(); }
        }
        return await _owned.UseAsync(async reader =>
        {
            // These two recipes read recorded issues or folder contents instead of the path scan
            // below.
            if (preview.Recipe is AnalysisMetadataRecipe.UnmeasuredLocations or AnalysisMetadataRecipe.UnreadableLocations)
            {
                await ReadRecordedInsightAsync(reader, preview, cancellation).ConfigureAwait(false);
                return preview.Finish(Descriptor.Identity, Descriptor.Coverage);
            }
            // Without extra allocation requested by the dataset policy, the extra-data preview is
            // completed with no scan.
            if (preview.Recipe == AnalysisMetadataRecipe.LargeExtraData
                && !AnalysisComponents.ExtraAllocationRequested(Descriptor.Policy))
            {
                preview.CompleteExtraData();
                return preview.Finish(Descriptor.Identity, Descriptor.Coverage);
            }
            // Every path row from 1 to Paths is visited, with the cursor kept across slices.
            ulong next = 1;
            while (next <= Descriptor.Paths)
                await AnalysisIo.Run(_io, _device, token =>
                {
                    var time = Stopwatch.StartNew();
                    long bytes = 0;
                    int n = 0;
                    // A slice ends after 512 rows, 262144 estimated bytes or 20 ms.
                    while (next <= Descriptor.Paths && n++ < 512 && bytes < 262144 && time.ElapsedMilliseconds < 20)
                    {
                        token.ThrowIfCancellationRequested();
                        ulong number = next++;
                        // The record carries the root index as well as the node.
                        var record = reader.ReadPathRowRecord(number, token);
                        var node = record.Node;
                        bytes += AnalysisIndexedFilter.Cost(node);
                        // Rows the preview excludes cost their read but nothing else.
                        if (!preview.Includes(node)) continue;
                        int rootOrdinal = record.RootIndex;
                        // The object is read only for nodes included by policy, not cloud, with an
                        // object id and complete metadata.
                        var object_ = node.IncludedByPolicy && node.Cloud != true && node.ObjectId is { } objectId &&
                            node.MetadataState == MeasurementState.Complete ? ReadRequiredObservedObject(reader, objectId, token) : null;
                        // The object is weighted at 1024 bytes plus 2 per character of identity
                        // and evidence here, more than in the other scans.
                        if (object_ is not null) bytes += 1024 + (object_.VerifiedIdentity?.Length ?? 0) * 2 + (object_.VersionEvidence?.Length ?? 0) * 2;
                        // The extra-data preview gets the object's facts, or null if it has no
                        // object or its facts exceed the byte cap.
                        if (preview.Recipe == AnalysisMetadataRecipe.LargeExtraData)
                            preview.AddExtraData(node, object_ is null ? null : ReadRecipeComponents(reader, object_.Id, ref bytes, token));
                        else if (preview.Recipe == AnalysisMetadataRecipe.AllocationDifference)
                        {
                            var components = object_ is null ? null : ReadRecipeComponents(reader, object_.Id, ref bytes, token);
                            // The difference preview compares the object with the reported
                            // allocation of its facts.
                            preview.AddDifference(node, object_, components is null ? null :
                                AnalysisRecipePreviews.ReportedFileAllocation(components));
                        }
                        else
                        {
                            // Allocation is read only when the recipe needs it; otherwise it is
                            // marked missing as unsupported.
                            var allocation = preview.NeedsAllocation && object_ is not null
                                ? ReadRecipeAllocation(reader, object_.Id, ref bytes, token) :
                                AnalysisMeasurement.Missing(MeasurementState.Unsupported);
                            // The first callback lets the preview read any path by id, charging
                            // its cost to this slice.
                            preview.Add(node, object_, allocation, id =>
                            {
                                token.ThrowIfCancellationRequested();
                                var path = reader.ReadPath(id, token);
                                bytes += AnalysisIndexedFilter.Cost(path);
                                return path;
                            }, (parent, name) =>
                            {
                                // The second callback finds a parent's child by name, trying each
                                // encoding in turn. It returns null when no encoding matches, when
                                // one encoding matches several rows, or when more than one
                                // encoding matches.
                                AnalysisNode? unique = null;
                                foreach (var encoding in RecipeNameEncodings)
                                {
                                    token.ThrowIfCancellationRequested();
                                    // The lookup key comes from a placeholder node with id 0 under
                                    // the parent, using the current record's root ordinal and the
                                    // encoding being tried.
                                    var key = AnalysisGraphKeys.Child(new AnalysisIndexedPathRecord(new AnalysisNode(0, parent.RootId, parent.Id,
                                        name, AnalysisKind.File, null, null, null, null) { NameEncoding = encoding }, rootOrdinal, 0));
                                    // Each key built costs its length plus 64 bytes.
                                    bytes += key.Length + 64;
                                    var matches = reader.Find(AnalysisIndexedGraphRevision.Children, key, false, token);
                                    if (matches.Count == 0) continue;
                                    // Ambiguity under any encoding makes the whole lookup fail
                                    // rather than pick one row.
                                    if (matches.Count != 1 || unique is not null) return null;
                                    unique = reader.ReadPathRow(reader.ReadIndex(AnalysisIndexedGraphRevision.Children,
                                        matches.First, token)!.Value, token);
                                    bytes += AnalysisIndexedFilter.Cost(unique);
                                }
                                return unique;
                            });
                        }
                    }
                    return true;
                }, cancellation).ConfigureAwait(false);
            cancellation.ThrowIfCancellationRequested();
            // The extra-data preview is completed only after all rows have been seen.
            if (preview.Recipe == AnalysisMetadataRecipe.LargeExtraData) preview.CompleteExtraData();
            return preview.Finish(Descriptor.Identity, Descriptor.Coverage);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves an object id to its row and requires exactly one match; unlike ReadObjectAsync, a
    /// missing object throws too.
    /// </summary>
    static AnalysisObject ReadRequiredObservedObject(AnalysisIndexedGraphReader reader,
        string id, CancellationToken token)
    {
        var find = reader.Find(AnalysisIndexedGraphRevision.ObjectIds, AnalysisGraphKeys.Text(id), false, token);
        if (find.Count != 1) throw new InvalidDataException("The recorded object index is ambiguous.");
        return reader.ReadObject(reader.ReadIndex(AnalysisIndexedGraphRevision.ObjectIds, find.First, token)!.Value, token);
    }
    /// <summary>
    /// Reads the object's facts and combines compatible allocation. Facts past the byte cap give a
    /// missing, unsupported measurement.
    /// </summary>
    static AnalysisMeasurement ReadRecipeAllocation(AnalysisIndexedGraphReader reader, string id,
        ref long bytes, CancellationToken token)
    {
        var facts = ReadRecipeComponents(reader, id, ref bytes, token);
        return facts is null ? AnalysisMeasurement.Missing(MeasurementState.Unsupported) :
            AnalysisAggregate.CompatibleAllocation(facts);
    }
    /// <summary>
    /// Reads up to 256 facts owned by the object, adding each fact's cost to the caller's bytes.
    /// Zero facts gives an empty list.
    /// </summary>
    static List<StorageFact>? ReadRecipeComponents(AnalysisIndexedGraphReader reader, string id,
        ref long bytes, CancellationToken token)
    {
        var owned = reader.Find(AnalysisIndexedGraphRevision.FactOwners, AnalysisGraphKeys.FactOwner(id, null), false, token);
        ulong count = Math.Min(owned.Count, 256UL);
        // More than 256 owned facts is treated as corrupt data, not as a missing measurement.
        if (count != owned.Count) throw new InvalidDataException("Too many recorded storage components.");
        var facts = new List<StorageFact>((int)count);
        long factBytes = 0;
        for (ulong number = 0; number < count; number++)
        {
            token.ThrowIfCancellationRequested();
            var fact = reader.ReadFact(reader.ReadIndex(AnalysisIndexedGraphRevision.FactOwners,
                owned.First + number, token)!.Value, token);
            long cost = FactBytes(fact);
            bytes += cost;
            factBytes += cost;
            // Past 262144 bytes of facts the list is dropped, but the caller's bytes keep the cost
            // already read.
            if (factBytes > 262144) return null;
            facts.Add(fact);
        }
        return facts;
    }

    /// <summary>
    /// Fills the preview from recorded data: sampled issues for UnmeasuredLocations, and directory
    /// contents otherwise.
    /// </summary>
    async Task ReadRecordedInsightAsync(AnalysisIndexedGraphReader reader,
        AnalysisRecipePreviews preview, CancellationToken cancel)
    {
        if (preview.Recipe == AnalysisMetadataRecipe.UnmeasuredLocations)
        {
            ulong next = 1;
            while (next <= Descriptor.SampledIssues)
                await AnalysisIo.Run(_io, _device, token =>
                {
                    var time = Stopwatch.StartNew();
                    int n = 0;
                    long bytes = 0;
                    // Each slice handles at most 512 issues, 262144 bytes or 20 ms; next carries
                    // across slices.
                    while (next <= Descriptor.SampledIssues && n++ < 512 && bytes < 262144 &&
                        time.ElapsedMilliseconds < 20)
                    {
                        token.ThrowIfCancellationRequested();
                        ulong sample = next++;
                        var issue = reader.ReadIssue(sample, token);
                        bytes += IssueBytes(issue);
                        if (!AnalysisRecipePreviews.QualifyingIssue(issue)) continue;
                        // An issue with no node id is still added, with a null node.
                        var issueNode = issue.NodeId is { } id ? reader.ReadPath(id, token) : null;
                        if (issueNode is not null) bytes += AnalysisIndexedFilter.Cost(issueNode);
                        // The 1-based sample number goes with the issue.
                        preview.AddIssue(issue, issueNode, sample);
                    }
                    return true;
                }, cancel).ConfigureAwait(false);
            // Both sampled and total issue counts are passed, so the preview can tell whether the
            // sample is partial.
            preview.CompleteIssues(Descriptor.SampledIssues, Descriptor.Issues);
            return;
        }

        // These cursors sit outside the slice lambda, so one directory's child walk can span
        // several slices.
        ulong pathAt = 1, childAt = 0, childCount = 0;
        // The directory whose children are being read, or null between directories.
        AnalysisNode? directory = null;
        AnalysisRecipePreviews.SmallFolder small = default;
        // Runs on after the last row while a directory is still open, so its results are offered
        // in a final slice.
        while (pathAt <= Descriptor.Paths || directory is not null)
        {
            await AnalysisIo.Run(_io, _device, token =>
            {
                var time = Stopwatch.StartNew();
                int n = 0;
                long bytes = 0;
                // There is no row check here; the loop leaves through the break once rows run out
                // and no directory is open.
                while (n++ < 512 && bytes < 262144 &&
                    time.ElapsedMilliseconds < 20)
                {
                    token.ThrowIfCancellationRequested();
                    // A finished directory, including one with no children, is offered to the
                    // preview and then cleared.
                    if (directory is not null && childCount == 0)
                    {
                        small.Offer(preview, directory);
                        directory = null;
                    }
                    if (directory is null)
                    {
                        if (pathAt > Descriptor.Paths) break;
                        var record = reader.ReadPathRowRecord(pathAt++, token);
                        bytes += AnalysisIndexedFilter.Cost(record.Node);
                        // Only complete, policy-included, non-cloud directories in included roots
                        // have their children walked.
                        if (record.Node is { Kind: AnalysisKind.Directory, IncludedByPolicy: true, Cloud: not true,
                                MetadataState: MeasurementState.Complete } && preview.IncludesRoot(record.Node.RootId))
                        {
                            // Children of one directory are consecutive in the Children index,
                            // starting at range.First.
                            var range = reader.Children(record.RootIndex, record.Node.Id, token);
                            childAt = range.First;
                            childCount = range.Count;
                            directory = record.Node;
                            // The small-folder accumulator restarts for each directory.
                            small = default;
                        }
                        // After a row is handled, the loop restarts to check budgets and a newly
                        // opened directory.
                        continue;
                    }
                    var child = reader.ReadPathRow(reader.ReadIndex(
                        AnalysisIndexedGraphRevision.Children, childAt++, token)!.Value, token);
                    // Counts down the children left; at zero the directory is offered at the top
                    // of the loop.
                    childCount--;
                    bytes += AnalysisIndexedFilter.Cost(child);
                    if (!AnalysisRecipePreviews.CountsSmallPaths(child)) continue;
                    var object_ = child.ObjectId is { } id && child.MetadataState == MeasurementState.Complete
                        ? ReadRequiredObservedObject(reader, id, token) : null;
                    if (object_ is not null) bytes += 1024 + (object_.VerifiedIdentity?.Length ?? 0) * 2 + (object_.VersionEvidence?.Length ?? 0) * 2;
                    // Facts are read only for children that are both small and single-link.
                    var facts = AnalysisRecipePreviews.SmallSize(child, object_) && AnalysisRecipePreviews.SingleLink(object_)
                        ? ReadRecipeComponents(reader, object_!.Id, ref bytes, token) : null;
                    // A child whose facts exceed the cap, or were not read, is added with a null
                    // allocation.
                    small.Add(child, object_, facts is null ? null : AnalysisRecipePreviews.ReportedFileAllocation(facts));
                }
                return true;
            }, cancel).ConfigureAwait(false);
        }
        // Slices return normally, so cancellation is checked once more before returning.
        cancel.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Looks up one child under a parent by name, encoding and raw name, and returns it only if the
    /// row found matches all of them.
    /// </summary>
    internal Task<AnalysisPathMetadata?> FindRefreshChildAsync(int root, ulong parent,
        AnalysisPathMetadata expected, CancellationToken cancellation)
        => _owned.RunAsync((reader, token) =>
        {
            if ((uint)root >= (uint)Descriptor.Roots.Length) throw new ArgumentOutOfRangeException(nameof(root));
            reader.RequireParent(parent, token);
            // A placeholder node with id 0 carries the expected name fields, so the key matches
            // the Children index layout.
            var virtualNode = new AnalysisNode(0, Descriptor.Roots[root].Id, parent, expected.Name,
                expected.Kind, null, null, null, null) { NameEncoding = expected.NameEncoding, RawName = expected.RawName };
            var find = reader.Find(AnalysisIndexedGraphRevision.Children,
                AnalysisGraphKeys.Child(new AnalysisIndexedPathRecord(virtualNode, root, 0)), false, token);
            // No match or several matches give null.
            if (find.Count != 1) return null;
            var node = reader.ReadPathRow(reader.ReadIndex(AnalysisIndexedGraphRevision.Children,
                find.First, token)!.Value, token);
            // Rechecks parent, root, name and encoding, then compares raw names. An empty raw name
            // is replaced by the encoded name on either side, so an empty raw name and its encoded
            // form compare equal.
            return node.ParentId != parent || node.RootId != Descriptor.Roots[root].Id
                || node.Name != expected.Name || node.NameEncoding != expected.NameEncoding ||
                !(node.RawName.IsEmpty ? AnalysisRawNames.Encode(node.NameEncoding, node.Name).AsSpan()
                    : node.RawName.AsSpan()).SequenceEqual(expected.RawName.IsEmpty
                    ? AnalysisRawNames.Encode(expected.NameEncoding, expected.Name) : expected.RawName.AsSpan()) ? null :
                AnalysisPathMetadata.From(node);
        }, cancellation);

    /// <summary>
    /// Encodings tried, in this order, when a recipe callback looks up a child by name.
    /// </summary>
    static readonly ImmutableArray<string> RecipeNameEncodings =
        ["utf8", "utf16le", "unix-bytes"];
}
