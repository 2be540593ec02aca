/*
 * Builds recipe previews over a retained analysis snapshot while holding memory use under a budget
 * shared by the whole process. The three entry points each hand PreviewCoreAsync a function that
 * prepares the preview. That method retains the lease, takes explorer admission and prepares the
 * preview on the thread pool, then branches on the recipe: an early finish for extra data, issue
 * reading, largest folders, or general evaluation. Estimated byte costs are reserved from a shared
 * static counter before the heavy work and given back in finally blocks. The file also defines a
 * measurement value that pairs a state with an optional value, and a session identity record.
 */
namespace LanteZo.Core.Analysis;

public static partial class AnalysisMemoryRecipes
{
    /// <summary>
    /// Cap of 16 MiB (16,777,216 bytes) on the estimated cost of all previews running at the same
    /// time.
    /// </summary>
    private const long Budget = 16L * 1024 * 1024;
    /// <summary>
    /// Sum of outstanding reservations. Reserve raises it and finally blocks lower it, always
    /// through Interlocked calls.
    /// </summary>
    private static long s_reserved;

    public static Task<AnalysisRecipePreview> PreviewAsync(
        AnalysisSnapshotLease source,
        AnalysisRecipeRequest request,
        AnalysisMetric metric,
        CancellationToken cancellation = default)
    {
        return PreviewCoreAsync(source, snapshot => new(request, snapshot.Roots, snapshot.Identity, metric), cancellation);
    }

    internal static Task<AnalysisRecipePreview> PreviewFoldersAsync(
        AnalysisSnapshotLease source,
        AnalysisTree published,
        AnalysisRecipeRequest request,
        CancellationToken cancellation)
    {
        // The metric comes from the published tree so that folder values can match it, and the
        // tree is passed on so it can be reused instead of rebuilt.
        return PreviewCoreAsync(source, snapshot => new(request, snapshot.Roots, snapshot.Identity, published.Metric),
            cancellation, published);
    }

    internal static Task<AnalysisRecipePreview> PreviewSavedAsync(AnalysisSnapshotLease source,
        AnalysisSavedRecipe recipe, CancellationToken cancellation)
    {
        // A saved recipe is prepared against the snapshot's freshness rather than a
        // caller-supplied metric.
        return PreviewCoreAsync(source, snapshot =>
            new(recipe, snapshot.Roots, snapshot.Identity, snapshot.Freshness), cancellation);
    }

    private static async Task<AnalysisRecipePreview> PreviewCoreAsync(AnalysisSnapshotLease source,
        Func<AnalysisSnapshot, AnalysisRecipePreviews> prepare, CancellationToken cancellation,
        AnalysisTree published = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellation.ThrowIfCancellationRequested();
        // Retaining the lease keeps the snapshot alive until this method returns, including across
        // the awaited work.
        using var retained = source.Retain();
        using var admission = AnalysisExplorerAdmission.Acquire();
        var snapshot = retained.Snapshot;
        var preview = await Task.Run(() => prepare(snapshot), cancellation).ConfigureAwait(false);
        // When the policy requested no extra allocation data, the extra-data recipe completes at
        // once with nothing added and reserves no memory.
        if (preview.Recipe == AnalysisMetadataRecipe.LargeExtraData && !AnalysisComponents.ExtraAllocationRequested(snapshot.Policy))
        {
            preview.CompleteExtraData();
            return preview.Finish(snapshot.Identity, snapshot.Coverage);
        }

        if (preview.Recipe == AnalysisMetadataRecipe.UnmeasuredLocations)
            return await Task.Run(() => ReadIssues(snapshot, preview, cancellation), cancellation).ConfigureAwait(false);
        if (preview.Recipe == AnalysisMetadataRecipe.LargestFolders)
        {
            // The published tree is reused only if it is unfiltered, ungrouped and built from this
            // same snapshot instance. Otherwise ReadLargestFolders builds its own tree.
            var canonical = published is not null && !published.FilterApplied &&
                            published.GroupingDimension == AnalysisGroupingDimension.None &&
                            ReferenceEquals(published.Snapshot, snapshot)
                ? published : null;
            return await Task.Run(() => ReadLargestFolders(snapshot, preview, canonical, cancellation), cancellation).ConfigureAwait(false);
        }

        var ancestry = preview.NeedsContextMarkers || preview.NeedsRelativePath;
        // Estimated bytes: with 1,000 objects, 2,000 nodes, ancestry needed and neither allocation
        // nor small files, this is 262,144 + 160,000 + 512,000 = 934,144.
        var cost = 256L * 1024 + snapshot.Objects.Length * 160L + (ancestry ? snapshot.Nodes.Length * 256L : 0) +
                   (preview.NeedsAllocation ? snapshot.Facts.Length * 160L : 0) +
                   (preview.Recipe == AnalysisMetadataRecipe.ManySmallFiles ? snapshot.Nodes.Length * 128L : 0);
        Reserve(cost);
        try
        {
            return await Task.Run(() => Evaluate(snapshot, preview, ancestry, cancellation), cancellation).ConfigureAwait(false);
        }
        finally
        {
            // The release sits in finally, so a throw or a cancellation still returns the
            // reservation.
            Interlocked.Add(ref s_reserved, -cost);
        }
    }

    private static AnalysisRecipePreview ReadLargestFolders(AnalysisSnapshot snapshot,
        AnalysisRecipePreviews preview, AnalysisTree canonical, CancellationToken token)
    {
        long reserved = 0;
        if (canonical is null)
        {
            // The cost is paid only when a tree must be built. Each node adds 2,048 bytes, plus 2
            // per character of Name, plus the length of RawName. Checked arithmetic throws on
            // overflow instead of wrapping.
            var cost = 256L * 1024 + (long)snapshot.Objects.Length * 160L + (long)snapshot.Facts.Length * 160L;
            foreach (var node in snapshot.Nodes)
            {
                token.ThrowIfCancellationRequested();
                cost = checked(cost + 2048L + (long)node.Name.Length * 2L + node.RawName.Length);
            }
            Reserve(cost);
            reserved = cost;
        }

        try
        {
            var tree = canonical ?? AnalysisTree.Build(snapshot,
                AnalysisAggregate.Project(snapshot, preview.Metric, null, token), false, token);
            // When folder totals lack a compatible basis, the preview records the explanation and
            // finishes with no folder rows.
            if (!tree.Projection.Totals.CompatibleBasis)
            {
                preview.ExplainIncompatibleFolderTotals();
                token.ThrowIfCancellationRequested();
                return preview.Finish(snapshot.Identity, snapshot.Coverage);
            }

            foreach (var node in snapshot.Nodes)
            {
                token.ThrowIfCancellationRequested();
                if (!preview.IncludesFolder(node) || !preview.CanRankFolder(node)) continue;
                // The tree is expected to hold an item for every node that passes both checks. The
                // indexer throws if the key is absent.
                var shown = tree.Items[AnalysisTree.Key(node.Id)];
                preview.AddFolder(node, shown.Value, shown.Unknown, shown.SharedElsewhere);
            }
            token.ThrowIfCancellationRequested();
            return preview.Finish(snapshot.Identity, snapshot.Coverage);
        }
        finally
        {
            // Reserved stays zero when a canonical tree was reused, so nothing was taken and
            // nothing is released.
            if (reserved is not 0) Interlocked.Add(ref s_reserved, -reserved);
        }
    }

    private static AnalysisRecipePreview Evaluate(AnalysisSnapshot snapshot, AnalysisRecipePreviews preview,
        bool ancestry, CancellationToken token)
    {
        // These maps exist only when ancestry is needed. Without them, the lookups passed to Add
        // return null.
        Dictionary<ulong, AnalysisNode> byId = null;
        Dictionary<(ulong Parent, string Name), AnalysisNode> children = null;
        if (ancestry)
        {
            byId = new();
            if (preview.NeedsContextMarkers) children = new();
            foreach (var node in snapshot.Nodes)
            {
                token.ThrowIfCancellationRequested();
                byId.Add(node.Id, node);
                if (children is not null && node.ParentId is not 0)
                {
                    var parentKey = (node.ParentId, node.Name);
                    // A second child with the same parent and name replaces the entry with null,
                    // so an ambiguous name resolves to nothing rather than to one arbitrary
                    // sibling.
                    if (!children.TryAdd(parentKey, node)) children[parentKey] = null;
                }
            }
        }
        var objects = new Dictionary<string, AnalysisObject>(StringComparer.Ordinal);
        foreach (var row in snapshot.Objects)
        {
            token.ThrowIfCancellationRequested();
            // Add throws on a repeated object id, so duplicate object rows fail the preview.
            objects.Add(row.Id, row);
        }
        var facts = new Dictionary<string, List<StorageFact>>(StringComparer.Ordinal);
        if (preview.NeedsAllocation)
            foreach (var fact in snapshot.Facts)
            {
                token.ThrowIfCancellationRequested();
                var id = fact.ObjectId;
                // Facts with no object id cannot be attributed and are skipped.
                if (id is null) continue;
                if (!facts.TryGetValue(id, out var values)) facts.Add(id, values = new());
                // Each object may carry at most 256 facts. The 257th throws InvalidDataException.
                if (values.Count >= 256)
                    throw new InvalidDataException("Too many recorded storage components.");
                values.Add(fact);
            }

        if (preview.Recipe == AnalysisMetadataRecipe.ManySmallFiles)
            return ReadSmallFolders(snapshot, preview, objects, facts, token);
        foreach (var node in snapshot.Nodes)
        {
            token.ThrowIfCancellationRequested();
            if (!preview.Includes(node)) continue;
            // A node without an object id, or with an id not present among the objects, gets a
            // null row.
            var row = node.ObjectId is { } objectId
                ? objects.GetValueOrDefault(objectId)
                : null;
            if (preview.Recipe == AnalysisMetadataRecipe.LargeExtraData)
            {
                preview.AddExtraData(node, row is null ? null : facts.GetValueOrDefault(row.Id));
                continue;
            }
            var values = row is null ? null : facts.GetValueOrDefault(row.Id);
            if (preview.Recipe == AnalysisMetadataRecipe.AllocationDifference)
            {
                preview.AddDifference(node, row, values is null ? null : AnalysisRecipePreviews.ReportedFileAllocation(values));
                continue;
            }
            // An object with no recorded facts is marked Unsupported rather than counted as zero.
            var measured = values is null
                ? AnalysisMeasurement.Missing(MeasurementState.Unsupported)
                : AnalysisAggregate.CompatibleAllocation(values);
            preview.Add(node, row, measured, id => byId?.GetValueOrDefault(id),
                (folder, name) => children?.GetValueOrDefault((folder.Id, name)));
        }
        token.ThrowIfCancellationRequested();
        // Extra data is completed only after every node has been offered.
        if (preview.Recipe == AnalysisMetadataRecipe.LargeExtraData) preview.CompleteExtraData();
        return preview.Finish(snapshot.Identity, snapshot.Coverage);
    }

    /// <summary>
    /// The unmeasured-locations recipe over a memory snapshot: every kept issue is offered with
    /// its 1-based sample number and its node, and the preview learns how many issues were kept
    /// against how many were recorded.
    /// </summary>
    private static AnalysisRecipePreview ReadIssues(AnalysisSnapshot snapshot, AnalysisRecipePreviews preview,
        CancellationToken token)
    {
        // ToDictionary throws if two nodes share an id.
        var nodes = snapshot.Nodes.ToDictionary(node => node.Id);
        ulong sample = 0;
        foreach (var issue in snapshot.Issues)
        {
            token.ThrowIfCancellationRequested();
            // The counter advances for every issue, including those filtered out, so sample
            // numbers follow recorded order.
            sample++;
            if (!AnalysisRecipePreviews.QualifyingIssue(issue)) continue;
            preview.AddIssue(issue, issue.NodeId is { } id ? nodes.GetValueOrDefault(id) : null, sample);
        }
        ulong recorded = snapshot.IssueTotals.Values.Aggregate(0UL, (sum, count) => checked(sum + count));
        // The recorded total is raised to at least the number seen. Totals of 5 and 7 give 12, but
        // if 15 issues were read, 15 is used.
        preview.CompleteIssues(sample, Math.Max(recorded, sample));
        return preview.Finish(snapshot.Identity, snapshot.Coverage);
    }

    private static AnalysisRecipePreview ReadSmallFolders(AnalysisSnapshot snapshot,
        AnalysisRecipePreviews preview, Dictionary<string, AnalysisObject> objects,
        Dictionary<string, List<StorageFact>> facts, CancellationToken token)
    {
        // One pass over rows supplies the small-path family and its allocation proof.
        var folders = new Dictionary<ulong, AnalysisRecipePreviews.SmallFolder>();
        // First pass: group qualifying child nodes under their parent's id.
        foreach (var node in snapshot.Nodes)
        {
            token.ThrowIfCancellationRequested();
            if (node.ParentId is 0 || !preview.IncludesRoot(node.RootId) ||
                !AnalysisRecipePreviews.CountsSmallPaths(node)) continue;
            var row = node.ObjectId is { } objectId ? objects.GetValueOrDefault(objectId) : null;
            StorageFact allocated = null;
            // Allocation is taken only for a small, single-link file that has recorded facts.
            // Otherwise null is passed.
            if (AnalysisRecipePreviews.SmallSize(node, row) && AnalysisRecipePreviews.SingleLink(row) &&
                facts.TryGetValue(row.Id, out var extents))
                allocated = AnalysisRecipePreviews.ReportedFileAllocation(extents);
            // The state is read, updated and stored back, so a folder's first child starts from
            // the default state.
            var state = folders.GetValueOrDefault(node.ParentId);
            state.Add(node, row, allocated);
            folders[node.ParentId] = state;
        }

        // Second pass: offer only included, non-cloud directories with known metadata, in included
        // roots, that gathered at least one child.
        foreach (var node in snapshot.Nodes)
        {
            token.ThrowIfCancellationRequested();
            if (node is not
                { Kind: AnalysisKind.Directory, IncludedByPolicy: true, Cloud: not true,
                    MetadataState: MeasurementState.Known } ||
                !preview.IncludesRoot(node.RootId) ||
                !folders.TryGetValue(node.Id, out var state)) continue;
            state.Offer(preview, node);
        }
        return preview.Finish(snapshot.Identity, snapshot.Coverage);
    }

    private static void Reserve(long cost)
    {
        // Lock-free filter, then compare-exchange.
        while (true)
        {
            var current = Volatile.Read(ref s_reserved);
            // Comparing against Budget minus current avoids overflow in current plus cost. With 15
            // MiB reserved, a 2 MiB request exceeds the 1 MiB left and throws.
            if (cost > Budget - current)
                throw new InvalidOperationException("This candidate preview exceeds the available memory budget. Try an indexed analysis or a smaller captured location.");
            // If another thread changed the counter since the read, the exchange fails and the
            // check repeats with the new value.
            if (Interlocked.CompareExchange(ref s_reserved, current + cost, current) == current) break;
        }
    }
}

/// <summary>
/// A measurement is a state plus a value. The factories keep a value only with the Known state.
/// </summary>
public readonly record struct AnalysisMeasurement
{
    public MeasurementState State { get; }
    public UInt128? Value { get; }

    private AnalysisMeasurement(MeasurementState state, UInt128? value) { State = state; Value = value; }
    public static AnalysisMeasurement Known(UInt128 value) => new(MeasurementState.Known, value);
    /// <summary>
    /// Known is rejected here so that a known measurement always goes through Known with a value.
    /// </summary>
    public static AnalysisMeasurement Missing(MeasurementState state)
    {
        if (state is MeasurementState.Known)
            throw new ArgumentException("A known measurement requires a value.", nameof(state));
        return new(state, null);
    }
    /// <summary>
    /// Requires both the Known state and a value. A default instance has neither, so it is not
    /// known.
    /// </summary>
    public bool IsKnown => State is MeasurementState.Known && Value is not null;
}

/// <summary>
/// Identifies an analysis session by id, epoch, revision, host profile and its start and
/// observation times.
/// </summary>
public sealed record SessionIdentity(
    Guid SessionId,
    long Epoch,
    long Revision,
    string HostProfile,
    DateTimeOffset StartedUtc,
    DateTimeOffset ObservedUtc)
{
    /// <summary>
    /// Defaults to the local time zone id at construction unless it is set through init.
    /// </summary>
    public string TimeZoneId { get; init; } = TimeZoneInfo.Local.Id;
    /// <summary>
    /// The profile string is parsed again on every access, and the result is null when parsing
    /// fails.
    /// </summary>
    public AnalysisHostProfileIdentity HostProfileIdentity =>
        AnalysisHostProfileIdentity.TryParse(HostProfile, out var parsed) ? parsed : null;
}
