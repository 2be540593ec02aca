/*
 * Filters the rows of a comparison between two analysis snapshots by a query. Each row is sorted
 * into matched or unknown, and rows that evaluate to false are dropped. Apply lets only one query
 * run at a time across the process and passes the work to ApplyCore. ApplyCore checks a size
 * budget, builds a Context only for the snapshot sides that the chosen side and the rows need, and
 * evaluates each row. A Context parses the query against its snapshot and indexes its nodes,
 * objects and facts. Its Evaluate rebuilds each node's path and gives a filter item to the parsed
 * filter.
 */
using System.Collections.Immutable;
using System.Linq;
namespace LanteZo.Core.Analysis;

public static class AnalysisComparisonQuery
{
    /// <summary>
    /// Limit on estimated index memory, charged at 512 bytes for each node, object and fact across
    /// both snapshots, so more than 16,384 artifacts in total is refused.
    /// </summary>
    const long IndexBudget = 8 * 1024 * 1024;
    /// <summary>
    /// Limit on path-building work for each node in Evaluate, charged at two bytes per name
    /// character plus two per segment.
    /// </summary>
    const long PathBudget = 2 * 1024 * 1024;
    /// <summary>
    /// Nonzero while a query runs; every caller shares it, so the budgets above apply to one query
    /// at a time.
    /// </summary>
    static int s_query;

    public static AnalysisComparisonQueryResult Apply(
        AnalysisSnapshot previous,
        AnalysisSnapshot current,
        AnalysisMetric metric,
        AnalysisComparisonResult.ReadLease rows,
        string query,
        bool sensitive = false,
        AnalysisComparisonSide side = AnalysisComparisonSide.CurrentOrPrevious,
        CancellationToken cancellation = default,
        IReadOnlyDictionary<string, string>? previousRootDisplayIds = null,
        IReadOnlyDictionary<string, string>? currentRootDisplayIds = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Claims the flag atomically; a second concurrent caller fails at once instead of waiting,
        // and the finally block clears the flag even when ApplyCore throws or is cancelled.
        if (Interlocked.CompareExchange(ref s_query, 1, 0) != 0)
            throw new InvalidOperationException("The comparison query work budget is in use. Wait for the other query to finish.");
        try { return ApplyCore(previous, current, metric, rows, query, sensitive, side, cancellation, previousRootDisplayIds, currentRootDisplayIds); }
        finally { Volatile.Write(ref s_query, 0); }
    }

    static AnalysisComparisonQueryResult ApplyCore(
        AnalysisSnapshot previous,
        AnalysisSnapshot current,
        AnalysisMetric metric,
        AnalysisComparisonResult.ReadLease rows,
        string query,
        bool sensitive,
        AnalysisComparisonSide side,
        CancellationToken cancellation,
        IReadOnlyDictionary<string, string>? previousRootDisplayIds,
        IReadOnlyDictionary<string, string>? currentRootDisplayIds)
    {
        if (!Enum.IsDefined(side) || !Enum.IsDefined(metric))
            throw new ArgumentOutOfRangeException(nameof(side));
        cancellation.ThrowIfCancellationRequested();
        // checked turns an overflowing sum into an OverflowException instead of a wrapped value.
        long artifacts = checked(previous.Nodes.Length + current.Nodes.Length + previous.Objects.Length +
            current.Objects.Length + previous.Facts.Length + current.Facts.Length);
        if (checked(artifacts * 512L) > IndexBudget)
            throw new InvalidOperationException("This comparison query exceeds its memory budget. The last applied filter remains visible.");
        var all = rows.Rows;
        // oldMissing and newMissing decide whether the previous and current Context must be built;
        // under CurrentOrPrevious a row without a current entity is judged on its previous one, so
        // the previous side is needed only if such a row exists.
        bool oldMissing = side is AnalysisComparisonSide.Previous or AnalysisComparisonSide.Either
            || side is AnalysisComparisonSide.CurrentOrPrevious && all.Any(r => r.Current is null);
        bool newMissing = side is AnalysisComparisonSide.Current or AnalysisComparisonSide.Either
            || side is AnalysisComparisonSide.CurrentOrPrevious && all.Any(r => r.Current is not null);
        // Only CurrentOrPrevious with no rows leaves both flags unset; the current context is
        // built anyway.
        if (!oldMissing && !newMissing) newMissing = true;
        var before = oldMissing ? new Context(previous, query, sensitive, cancellation, previousRootDisplayIds) : null;
        var now = newMissing ? new Context(current, query, sensitive, cancellation, currentRootDisplayIds) : null;
        var matched = ImmutableArray.CreateBuilder<AnalysisComparisonRow>();
        var unknown = ImmutableArray.CreateBuilder<AnalysisComparisonRow>();
        foreach (var row in all)
        {
            cancellation.ThrowIfCancellationRequested();
            // Local functions defer evaluation until the switch asks for a side, and an absent
            // entity yields Unknown here; the null-forgiving uses hold because the flags above
            // built every context the switch can reach.
            AnalysisTruth Old() => row.Previous is null ? AnalysisTruth.Unknown
                : before!.Evaluate(row, row.Previous, metric, cancellation);
            AnalysisTruth New() => row.Current is null ? AnalysisTruth.Unknown
                : now!.Evaluate(row, row.Current, metric, cancellation);
            // Under Either an absent side counts as False, so a row present on one side only is
            // judged on that side alone; the default CurrentOrPrevious uses the current entity
            // when present and otherwise the previous one.
            var truth = side switch
            {
                AnalysisComparisonSide.Current => New(),
                AnalysisComparisonSide.Previous => Old(),
                AnalysisComparisonSide.Either => AnalysisFilter.Or(
                    row.Previous is null ? AnalysisTruth.False : Old(),
                    row.Current is null ? AnalysisTruth.False : New()),
                _ => row.Current is null ? Old() : New()
            };
            // Rows that evaluate to False are dropped, and Unknown rows are kept apart from
            // matches.
            if (truth == AnalysisTruth.True) matched.Add(row);
            if (truth == AnalysisTruth.Unknown) unknown.Add(row);
        }
        cancellation.ThrowIfCancellationRequested();
        return new AnalysisComparisonQueryResult(rows, matched.ToImmutable(), unknown.ToImmutable());
    }

    /// <summary>
    /// Evaluation state for one snapshot: the parsed filter plus lookups by node id, object id and
    /// fact owner.
    /// </summary>
    sealed class Context
    {
        readonly Dictionary<ulong, AnalysisNode> _nodes;
        readonly Dictionary<string, AnalysisObject> _objects;
        readonly ILookup<string, StorageFact> _facts;
        readonly ILookup<ulong, StorageFact> _directoryFacts;
        readonly AnalysisFilter _filter;
        /// <summary>
        /// For each node, whether its path is made of lossless names: a root directory is always
        /// true, and any other node needs lossless text plus, below the root, a true parent.
        /// </summary>
        readonly Dictionary<ulong, bool> _text = new();

        public Context(AnalysisSnapshot snapshot, string query, bool sensitive, CancellationToken cancellation,
            IReadOnlyDictionary<string, string>? rootDisplayIds)
        {
            TimeZoneInfo? zone;
            // An unknown or invalid zone id falls back to UTC for parsing, and zone != null tells
            // the parser whether the snapshot's own zone was found.
            try { zone = TimeZoneInfo.FindSystemTimeZoneById(snapshot.Identity.TimeZoneId); }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { zone = null; }
            _filter = AnalysisFilter.Parse(query, zone ?? TimeZoneInfo.Utc, sensitive, true,
                snapshot.Roots, new AnalysisRootScopeIndex(snapshot, cancellation), zone != null, rootDisplayIds);
            // ToDictionary throws on a duplicate node id.
            _nodes = snapshot.Nodes.ToDictionary(n => n.Id);
            _objects = snapshot.Objects.ToDictionary(o => o.Id, StringComparer.Ordinal);
            // Facts are indexed both by owning object and by owning directory; a fact with neither
            // key is in neither lookup, and a missing key yields an empty sequence.
            _facts = snapshot.Facts.Where(f => f.ObjectId is not null).ToLookup(f => f.ObjectId!, StringComparer.Ordinal);
            _directoryFacts = snapshot.Facts.Where(f => f.DirectoryId is not null).ToLookup(f => f.DirectoryId!.Value);
            // Reading _text[node.ParentId] requires each parent to appear before its children in
            // snapshot.Nodes; otherwise the indexer throws KeyNotFoundException.
            foreach (var node in snapshot.Nodes)
            {
                cancellation.ThrowIfCancellationRequested();
                _text[node.Id] = node.ParentId == 0 && node.Kind == AnalysisKind.Directory
                    || AnalysisRawNames.HasLosslessText(node) && (node.ParentId == 0 || _text[node.ParentId]);
            }
        }

        /// <summary>
        /// Or-combines the filter result over the entity's nodes and stops at the first True; an
        /// entity with no node ids yields False.
        /// </summary>
        public AnalysisTruth Evaluate(AnalysisComparisonRow row, AnalysisComparisonEntity entity, AnalysisMetric metric, CancellationToken cancellation)
        {
            var outcome = AnalysisTruth.False;
            foreach (var id in entity.NodeIds)
            {
                cancellation.ThrowIfCancellationRequested();
                // An id missing from this snapshot throws KeyNotFoundException.
                var node = _nodes[id];
                AnalysisObject? obj = node.ObjectId is { } objectId ? _objects.GetValueOrDefault(objectId) : null;
                // Names are pushed leaf first, so string.Join enumerates the stack root first; for
                // root directory R with child a holding b.txt the path is "a/b.txt", because a
                // root directory's own name is left out.
                var names = new Stack<string>();
                var cursor = node;
                long work = 0;
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();
                    // Each step charges twice the name length plus two, so names of 3 and 5
                    // characters cost 8 and 12; past 2 MiB the walk stops with an error, which
                    // bounds long or deep chains.
                    work = checked(work + cursor.Name.Length * 2L + 2L);
                    if (work > PathBudget)
                        throw new InvalidOperationException("The comparison query path exceeds its work budget.");
                    if (cursor.ParentId == 0)
                    {
                        if (cursor.Kind != AnalysisKind.Directory) names.Push(cursor.Name);
                        break;
                    }
                    names.Push(cursor.Name);
                    cursor = _nodes[cursor.ParentId];
                }
                // Directories take allocation from facts attached to the directory and files from
                // facts on their object; a file node with no known object is Unsupported.
                var component = node.Kind == AnalysisKind.Directory
                    ? AnalysisAggregate.CompatibleAllocation(_directoryFacts[node.Id])
                    : obj is null ? AnalysisMeasurement.Missing(MeasurementState.Unsupported)
                    : AnalysisAggregate.CompatibleAllocation(_facts[obj.Id]);
                // For UniqueFileSize or OnDisk, a known value with no verified identity on this node is
                // reported as Unsupported.
                var metadataState = metric is AnalysisMetric.UniqueFileSize or AnalysisMetric.OnDisk &&
                    (node.Kind == AnalysisKind.Directory ? node.ObservedIdentity is null : obj?.VerifiedIdentity is null) && entity.Value.IsKnown
                    ? MeasurementState.Unsupported : entity.Value.State;
                // Without an object, recorded node times still give the filter a modified time,
                // wrapped in a placeholder object whose measurements are Unsupported.
                var measurementObject = obj ?? ((node.Times is { } nodeTimes)
                    ? new AnalysisObject("recorded-metadata", null, AnalysisMeasurement.Missing(MeasurementState.Unsupported),
                        AnalysisMeasurement.Missing(MeasurementState.Unsupported), nodeTimes.ModifiedUtc, null, nodeTimes.ModifiedPrecisionTicks) : null);
                // Fresh is inverted into the stale flag, and failed node metadata is flagged
                // separately from metadataState.
                var truth = _filter.Evaluate(new AnalysisFilterItem(node, measurementObject, string.Join('/', names), component,
                    null, Change(row.Change), !entity.Fresh, node.MetadataState == MeasurementState.Failed, metadataState,
                    _text[id], row.Delta));
                outcome = AnalysisFilter.Or(outcome, truth);
                if (outcome == AnalysisTruth.True) break;
            }
            return outcome;
        }

        /// <summary>
        /// Turns a change kind into the lowercase label given to the filter; three kinds get
        /// hyphenated names, and any other uses its enum name lowercased.
        /// </summary>
        static string Change(AnalysisChange change) => change switch
        {
            AnalysisChange.MetadataChanged => "metadata-changed",
            AnalysisChange.NoObservedMetadataChange => "unchanged",
            AnalysisChange.PreviouslyUnknown => "previously-unknown",
            _ => change.ToString().ToLowerInvariant()
        };
    }
}
