/*
 * Turns caller choices and chart labels into the bounded facts that textual reports record, and
 * resolves displayed path locations for report rows. Location resolution climbs parent metadata
 * from a path until it meets a cached entry or the root, then rebuilds the location top-down and
 * caches each folder it passes. The cache is an LRU shared across calls: a dictionary and a linked
 * list hold the same nodes, and both entry count and estimated bytes are capped.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Core.Analysis;

/// <summary>The complete caller choice recorded in a textual report.</summary>
public sealed record AnalysisReportOrder(AnalysisTableSort Sort, bool Descending)
{
    /// <summary>
    /// Maps each hierarchy sort to its table counterpart, with MetadataState becoming
    /// MeasurementState; an undefined value throws instead of falling back.
    /// </summary>
    internal static AnalysisReportOrder Folder(AnalysisHierarchySort sort, bool descending)
    {
        return new(sort switch
        {
            AnalysisHierarchySort.Metric => AnalysisTableSort.ActiveMetric,
            AnalysisHierarchySort.Files => AnalysisTableSort.FilePaths,
            AnalysisHierarchySort.FileSize => AnalysisTableSort.FileSize,
            AnalysisHierarchySort.Name => AnalysisTableSort.Name,
            AnalysisHierarchySort.MetadataState => AnalysisTableSort.MeasurementState,
            _ => throw new ArgumentOutOfRangeException(nameof(sort))
        }, descending);
    }

    /// <summary>
    /// Yields text such as "File size, descending"; any sort not listed, including
    /// MeasurementState, reads as "Measurement state".
    /// </summary>
    internal string Describe()
    {
        string subject = Sort switch
        {
            AnalysisTableSort.ActiveMetric => "Active metric",
            AnalysisTableSort.Name => "Name",
            AnalysisTableSort.FileSize => "File size",
            AnalysisTableSort.FilePaths => "File paths",
            _ => "Measurement state"
        };
        return subject + (Descending ? ", descending" : ", ascending");
    }
}

/// <summary>The colored artifacts disclosed by a chart report.</summary>
public sealed record AnalysisReportBases(
    ImmutableArray<string> Labels,
    bool DetailLimited)
{
    /// <summary>
    /// Keeps distinct labels by ordinal comparison and sorts them, so output is independent of
    /// source order; limited records that something was dropped.
    /// </summary>
    internal static AnalysisReportBases Capture(IEnumerable<string> source)
    {
        var labels = new HashSet<string>(StringComparer.Ordinal);
        int total = 0;
        bool limited = false;
        foreach (string label in source)
        {
            if (labels.Contains(label))
                continue;
            // An oversized label is skipped but later labels are still considered.
            if (label.Length > 256)
            {
                limited = true;
                continue;
            }
            // Stops at 256 kept labels or when the total would pass 65,536 characters; after
            // keeping 65,500 characters, a new 40-character label ends the loop. The subtraction
            // form keeps the sum from overflowing.
            if (labels.Count == 256
                || label.Length > 65_536 - total)
            {
                limited = true;
                break;
            }
            labels.Add(label);
            total += label.Length;
        }
        return new(labels.Order(StringComparer.Ordinal).ToImmutableArray(),
            limited);
    }
}

/// <summary>A session-scoped path-name cache for textual reports.</summary>
internal sealed class AnalysisReportLineage
{
    /// <summary>
    /// Bytes is the estimated cost charged against the budget; RootPrefix marks a location that is
    /// the root locator itself, whose trailing separators are trimmed before a child is appended.
    /// </summary>
    private sealed record Entry(
        ulong Id,
        string Root,
        string Location,
        bool Limited,
        bool RootPrefix,
        long Bytes);
    /// <summary>
    /// The front of _order is most recently used: Find moves hits there and Remember evicts from
    /// the back.
    /// </summary>
    private readonly Dictionary<ulong, LinkedListNode<Entry>> _cache = [];
    private readonly LinkedList<Entry> _order = [];
    private readonly IReadOnlyList<RootBinding> _roots;
    private readonly Func<ulong,CancellationToken,Task<AnalysisPathMetadata>> _read;
    internal const long BudgetBytes = 2 * 1024 * 1024;
    internal const int MaximumEntries = 2_048;
    internal const string TooLong = "[Displayed location exceeds the report bound; use the full inventory for raw names.]";

    internal AnalysisReportLineage(AnalysisDatasetLease source)
    : this(source.Descriptor, source.ReadPathAsync) { }

    internal AnalysisReportLineage(AnalysisDatasetDescriptor descriptor,
        Func<ulong,CancellationToken,Task<AnalysisPathMetadata>> read)
        : this((IReadOnlyList<RootBinding>)descriptor.Roots, read) { }

    internal AnalysisReportLineage(IReadOnlyList<RootBinding> roots,
        Func<ulong,CancellationToken,Task<AnalysisPathMetadata>> read)
    { _roots = roots; _read = read; }

    internal long CachedBytes { get; private set; }
    internal int CachedEntries => _cache.Count;
    internal long MetadataReads { get; private set; }

    /// <summary>
    /// Names collected while climbing are stored bottom-up in pending and replayed in reverse. Only
    /// folders are remembered, so a file's own location is rebuilt on each call from its cached
    /// folders.
    /// </summary>
    internal async Task<string> ResolveAsync(AnalysisPathMetadata path,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        Entry? own = Find(path.Id, path.RootId);
        if (own is not null) return own.Location;
        // Single throws unless exactly one root binding has the path's root id.
        RootBinding root = _roots.Single(value => value.Id == path.RootId);
        var pending = new List<(ulong Id,string Name,bool Folder)>();
        var current = path;
        int characters = 0;
        int depth = 0;
        string location; bool limited; bool prefix;
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            if (current.RootId != path.RootId)
                throw new InvalidDataException("The captured report lineage changed roots.");
            Entry? cached = Find(current.Id, path.RootId);
            if (cached is not null)
            {
                location = cached.Location;
                limited = cached.Limited;
                prefix = cached.RootPrefix;
                break;
            }
            // A parentless entry is the root, shown by the root's display locator rather than its
            // own name.
            if (current.ParentId == 0)
            {
                location = AnalysisNames.Display(
                    root.DisplayLocator, 4096, false);
                limited = false;
                prefix = true;
                if (current.Kind == AnalysisKind.Directory)
                    Remember(current.Id, path.RootId, location, false, true);
                break;
            }
            // Bounds the climb so that a chain of more than 256 named levels throws.
            if (depth++ >= 256)
                throw new InvalidDataException(
                    "The captured report lineage exceeds its depth bound.");
            string name = AnalysisNames.DisplayName(
                current, 4096);
            // Each name is counted with one separator; past 262,144 characters the whole result is
            // TooLong, and a requested folder is cached as limited so a repeat returns at once.
            characters = checked(characters + name.Length + 1);
            if (characters > 262_144)
            {
                if (path.Kind == AnalysisKind.Directory)
                    Remember(path.Id, path.RootId, TooLong, true, false);
                return TooLong;
            }
            pending.Add((current.Id, name,
                current.Kind == AnalysisKind.Directory));
            // Checking the parent's cache first avoids a metadata read.
            Entry? ancestor = Find(current.ParentId, path.RootId);
            if (ancestor is not null)
            {
                location = ancestor.Location;
                limited = ancestor.Limited;
                prefix = ancestor.RootPrefix;
                break;
            }
            ++MetadataReads;
            current = await _read(current.ParentId, cancellation)
                .ConfigureAwait(false);
        }
        bool windows = root.NameRules == AnalysisNameRules.Windows;
        for (int index = pending.Count - 1; index >= 0; --index)
        {
            cancellation.ThrowIfCancellationRequested();
            var item = pending[index];
            // Once limited, location stays TooLong, and every deeper folder is cached as limited
            // too.
            if (!limited)
            {
                // Trims only the root locator, so a Windows root of "C:\" plus "src" gives
                // "C:\src" rather than a doubled separator.
                string parent = prefix
                    ? (windows ? location.TrimEnd('/', '\\')
                        : location.TrimEnd('/')) : location;
                if ((long)parent.Length + item.Name.Length + 1
                    > 262_144)
                { location = TooLong; limited = true; }
                else location = parent + (windows ? "\\" : "/") + item.Name;
            }
            // Only the first appended level can follow the root prefix.
            prefix = false;
            if (item.Folder)
                Remember(item.Id, path.RootId, location, limited);
        }
        return location;
    }

    /// <summary>
    /// An id cached under another root throws instead of returning a location from a different
    /// root.
    /// </summary>
    private Entry? Find(ulong id, string root)
    {
        if (!_cache.TryGetValue(id, out var node)) return null;
        if (node.Value.Root != root)
            throw new InvalidDataException(
                "The captured report lineage changed roots.");
        _order.Remove(node);
        _order.AddFirst(node);
        return node.Value;
    }

    private void Remember(ulong id, string root, string location,
        bool limited, bool rootPrefix = false)
    {
        // Estimates 192 bytes of overhead plus two bytes per UTF-16 character; a 10-character root
        // with a 100-character location costs 192 + 20 + 200 = 412.
        long cost = checked(192L + root.Length * 2L + location.Length * 2L);
        // A location too large to retain is delivered for the current read and
        // recomputed on the next request.
        if (cost > BudgetBytes)
            return;
        // Replacing an id refunds its old cost first so the eviction loop sees the real free
        // space.
        if (_cache.Remove(id, out var previous))
        {
            _order.Remove(previous);
            CachedBytes -= previous.Value.Bytes;
        }
        // Evicts least recently used entries until fewer than 2,048 remain and the new cost fits,
        // or the list is empty.
        while (_order.Last is { } victim
            && (_cache.Count >= MaximumEntries
                || cost > BudgetBytes - CachedBytes))
        {
            _cache.Remove(victim.Value.Id);
            _order.RemoveLast();
            CachedBytes -= victim.Value.Bytes;
        }
        var node = _order.AddFirst(new Entry(id, root, location, limited, rootPrefix, cost));
        _cache.Add(id, node);
        CachedBytes += cost;
    }

    /// <summary>
    /// Clear leaves MetadataReads untouched.
    /// </summary>
    internal void Clear()
    { _cache.Clear(); _order.Clear(); CachedBytes = 0; }
}
