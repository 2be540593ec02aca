/*
 * Maps each chart item to a legend category (a key plus a display label) for one of four colouring
 * dimensions: file type, hierarchy depth, modification age or growth. Each dimension has a fixed,
 * ordered legend that ends with the shared special entries. Category tries its rules in priority
 * order: comparison change for growth, then shared or directory-allocation families, then group
 * rows, then the synthetic aggregate, and finally a per-dimension rule. Whatever key it picks is
 * looked up in that dimension's legend. Depth counts ancestors up to the "scope" root, and Age
 * bands a timestamp interval against the capture time.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;
public sealed record AnalysisColorCategory(string Key, string Label);
public static class AnalysisChartColors
{
    /// <summary>
    /// Special is spread into the end of every legend so that Find can resolve "shared",
    /// "directory-allocation" and "other" whatever the dimension.
    /// </summary>
    public const int RuleVersion = 1; private static readonly ImmutableArray<AnalysisColorCategory> Special = ImmutableCollectionsMarshal.AsImmutableArray([
        new AnalysisColorCategory("shared", "Shared files"), new("directory-allocation", "Directory allocation"), new("other", "Aggregated / unknown")]);
    /// <summary>
    /// "other-type" is a file family with no recognised extension, while the appended "other" is
    /// the synthetic aggregate, so the two stay separate categories.
    /// </summary>
    private static readonly ImmutableArray<AnalysisColorCategory> Types = ImmutableCollectionsMarshal.AsImmutableArray([
        new AnalysisColorCategory("folder", "Folders / mixed contents"), new("text", "Text"), new("code", "Code"),
        new("image", "Images"), new("audio", "Audio"), new("video", "Video"), new("archive", "Archives"),
        new("executable", "Applications"), new("document", "Documents"), new("other-type", "Other / no extension"),
        new("unknown", "Unknown / special entry"), .. Special]);
    /// <summary>
    /// Each depth key is named after the lower bound of its band, so "depth-3" covers depths 3 to
    /// 5, matching what DepthBand returns.
    /// </summary>
    private static readonly ImmutableArray<AnalysisColorCategory> Depths = ImmutableCollectionsMarshal.AsImmutableArray([
        new AnalysisColorCategory("depth-0", "All locations"), new("depth-1", "Depth 1–2"), new("depth-3", "Depth 3–5"),
        new("depth-6", "Depth 6–10"), new("depth-11", "Depth 11+"), new("unknown", "Unknown depth"), .. Special]);
    /// <summary>
    /// Each age key is named after the upper bound of its band in days, matching the strings
    /// returned by Band inside Age.
    /// </summary>
    private static readonly ImmutableArray<AnalysisColorCategory> Ages = ImmutableCollectionsMarshal.AsImmutableArray([
        new AnalysisColorCategory("age-7", "Up to 7 days"), new("age-30", "Over 7–30 days"), new("age-180", "Over 30–180 days"),
        new("age-365", "Over 180–365 days"), new("age-old", "Over 365 days"), new("age-future", "Future timestamp"),
        new("unknown", "Unknown / uncertain modification age"), .. Special]);
    /// <summary>
    /// "unknown" is the category for items with no ComparisonChange, and "growth-unknown" is for a
    /// change value not listed in Category's switch.
    /// </summary>
    private static readonly ImmutableArray<AnalysisColorCategory> Growth = ImmutableCollectionsMarshal.AsImmutableArray([
        new AnalysisColorCategory("growth-up", "↑ Growing"), new("growth-down", "↓ Shrinking"),
        new("growth-added", "+ Added"), new("growth-removed", "− Removed (Previous view)"),
        new("growth-attribution", "↔ Attribution movement"), new("growth-moved", "↔ Moved / renamed"),
        new("growth-stable", "= No observed amount change"), new("growth-unknown", "? Unknown / mixed comparison"),
        new("unknown", "? No comparison evidence"), .. Special]);
    /// <summary>
    /// Any value other than the four handled dimensions throws ArgumentOutOfRangeException, and
    /// Legend behaves the same way.
    /// </summary>
    public static string Title(AnalysisColorDimension dimension) => dimension switch {AnalysisColorDimension.FileType => "File-type family", AnalysisColorDimension.HierarchyDepth => "Depth from all locations", AnalysisColorDimension.ModifiedAge => "Modification age at capture", AnalysisColorDimension.Growth => "Observed growth / shrinkage", _ => throw new ArgumentOutOfRangeException(nameof(dimension))};
    public static ImmutableArray<AnalysisColorCategory> Legend(AnalysisColorDimension dimension) => dimension switch {AnalysisColorDimension.FileType => Types, AnalysisColorDimension.HierarchyDepth => Depths, AnalysisColorDimension.ModifiedAge => Ages,
        AnalysisColorDimension.Growth => Growth, _ => throw new ArgumentOutOfRangeException(nameof(dimension))};
    public static AnalysisColorCategory Category(IAnalysisChartData tree, AnalysisTreeItem item, AnalysisColorDimension dimension)
    {
        // First throws if the key is absent, so every key chosen below must appear in the current
        // dimension's legend.
        AnalysisColorCategory Find(string value) => Legend(dimension).First(x => x.Key == value);
        // A comparison change wins over every other rule in the growth dimension, including the
        // shared families. MetadataChanged and NoObservedMetadataChange both count as "no observed
        // amount change".
        if (dimension == AnalysisColorDimension.Growth && item.ComparisonChange is { } change) return Find(change switch {
            AnalysisChange.Growing => "growth-up", AnalysisChange.Shrinking => "growth-down", AnalysisChange.Added => "growth-added",
            AnalysisChange.Removed => "growth-removed", AnalysisChange.Attribution => "growth-attribution",
            AnalysisChange.Moved => "growth-moved", AnalysisChange.MetadataChanged or AnalysisChange.NoObservedMetadataChange => "growth-stable",
            _ => "growth-unknown"});
        // In every dimension except growth-with-a-change, shared and directory-allocation items
        // keep their special category.
        if (item.Family is "shared" or "directory-allocation") return Find(item.Family);
        // In the file-type dimension, group rows take their family only when grouped by file type
        // ("other" becomes "other-type"), and otherwise count as mixed folders. In the age
        // dimension they use the key after the "age:" prefix. Depth and growth always give
        // "unknown".
        if (item.GroupDefinition is { } group) return Find(dimension switch
        {
            AnalysisColorDimension.FileType => item.GroupingDimension is AnalysisGroupingDimension.FileType ? group.Family == "other" ? "other-type" : group.Family : "folder",
            AnalysisColorDimension.ModifiedAge => item.GroupingDimension == AnalysisGroupingDimension.ModifiedAge && group.Value.StartsWith("age:", StringComparison.Ordinal) ? group.Value[4..] : "unknown",
            _ => "unknown"});
        // Only a synthetic item in the "other" family gets the aggregate category. A real item
        // with that family falls through to "other-type" below.
        if (item.Family == "other" && item.Synthetic) return Find("other");
        // In the age dimension, metadata must have been read and the item included by policy
        // before its timestamp is banded. Growth items that reach this point have no comparison
        // change, so they are "unknown".
        var value = dimension switch
        {
            AnalysisColorDimension.FileType => item.Kind == AnalysisKind.Folder ? "folder" : item.Kind == AnalysisKind.File && AnalysisClassification.Families.Contains(item.Family) ? item.Family == "other" ? "other-type" : item.Family : "unknown",
            AnalysisColorDimension.HierarchyDepth => Depth(tree, item),
            AnalysisColorDimension.ModifiedAge => item.MetadataState != MeasurementState.Read || !item.IncludedByPolicy ? "unknown" : Age(item.ModifiedUtc, item.ModifiedPrecisionTicks, tree.ObservedUtc),
            AnalysisColorDimension.Growth => "unknown",
            _ => throw new ArgumentOutOfRangeException(nameof(dimension))};
        return Find(value);
    }
    private static string Depth(IAnalysisChartData tree, AnalysisTreeItem item)
    {
        // The "scope" item is the root, at depth 0.
        if (item.Key == "scope") return "depth-0";
        // A captured depth is used directly when it is in 0..257. For example, 4 gives "depth-3"
        // and 300 gives "unknown".
        if (item.CapturedDepth is { } d) return d is >= 0 and <= 257 ? DepthBand(d) : "unknown";
        // The walk starts at depth 1, for a child of scope, and adds one for each further
        // ancestor. If the parent is A and A's parent is scope, the depth is 2, giving "depth-1".
        var current = item.ParentKey; int depth = 1;
        // A missing ancestor key gives "unknown". The 257 cap also stops a cyclic parent chain
        // from looping forever.
        while (current != "scope") { if (++depth > 257 || !tree.Items.ContainsKey(current)) return "unknown"; current = tree.ParentOf(current); }
        return DepthBand(depth);
    }
    /// <summary>
    /// Called only with depths from 0 to 257, so the arms cover every input. For example, 6 gives
    /// "depth-6" and 11 gives "depth-11".
    /// </summary>
    private static string DepthBand(int depth) => depth switch {0 => "depth-0", <= 2 => "depth-1", <= 5 => "depth-3", <= 10 => "depth-6", _ => "depth-11"};
    /// <summary>
    /// The timestamp is treated as the interval [modified, modified + precision − 1] in ticks. A
    /// band is returned only when both ends of that interval fall in the same band.
    /// </summary>
    internal static string Age(DateTimeOffset? modified, ulong precision, DateTimeOffset observed)
    {
        // Thresholds are inclusive and measured in 100 ns ticks. Seven days is 7 × 86,400 ×
        // 10,000,000 = 6,048,000,000,000 ticks.
        string Band(UInt128 ticks) => ticks <= 7UL * 86_400 * 10_000_000 ? "age-7" : ticks <= 30UL * 86_400 * 10_000_000 ? "age-30" : ticks <= 180UL * 86_400 * 10_000_000 ? "age-180" : ticks <= 365UL * 86_400 * 10_000_000 ? "age-365" : "age-old";
        // Zero precision would make the interval empty, so it is treated like a missing timestamp.
        if (modified is null || precision is 0) return "unknown";
        // Adding in UInt128 means a ulong start plus a ulong precision cannot overflow.
        var earliest = (UInt128)(ulong)modified.Value.UtcTicks; var latest = checked(earliest + precision - 1);
        var now = (UInt128)(ulong)observed.UtcTicks;
        if (latest > (UInt128)(ulong)DateTimeOffset.MaxValue.UtcTicks) return "unknown";
        // If the whole interval lies after the capture time, the result is "age-future". If the
        // interval straddles the capture time, the result is "unknown".
        if (earliest > now) return "age-future"; if (latest > now) return "unknown";
        // For example, with 1-second precision (10,000,000 ticks) and a start exactly 7 days
        // before capture, both ends give "age-7". If the start is one tick earlier, the start
        // gives "age-30", so the result is "unknown".
        var maximumAge = Band(now - latest); var minimumAge = Band(now - earliest);
        return maximumAge == minimumAge ? maximumAge : "unknown";
    }
}
