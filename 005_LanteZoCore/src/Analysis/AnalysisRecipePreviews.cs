/*
 * Ranks file, folder and issue rows for one analysis preview, keeping only the strongest 128 rows
 * while counting everything it sees. One constructor takes a built-in recipe request and judges
 * files through AnalysisRecipes. The other compiles a saved filter and judges files through
 * EvaluateSaved, so exactly one of _rules and _saved is set. Callers feed nodes through Add,
 * AddFolder, AddDifference, SmallFolder.Offer, AddIssue or AddExtraData, which all share the
 * counters and the bounded heap. The Complete methods and ExplainIncompatibleFolderTotals set the
 * coverage note, and Finish comes last, sorting the retained rows strongest first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;

// Streams deterministic truth over a sealed namespace and retains only its admitted window.
sealed class AnalysisRecipePreviews
{
    /// <summary>
    /// Capacity of the retained window; rows beyond it are counted in _candidates but not kept.
    /// </summary>
    internal const int MaximumRows = 128;
    readonly AnalysisRecipes? _rules;
    readonly AnalysisRecipeDefinition _definition;
    readonly ImmutableArray<string> _rootIds;
    /// <summary>
    /// Min-heap keyed by (Known, Order, Tie), so its root is the weakest retained row and the one
    /// evicted first. Known rows outrank unknown ones because false sorts before true. Tie is
    /// ulong.MaxValue minus an id, so on equal orders the lower id ranks higher.
    /// </summary>
    readonly PriorityQueue<AnalysisRecipeCandidate, (bool Known, UInt128 Order, ulong Tie)> _rows = new();
    /// <summary>
    /// _candidates counts every row offered to AdmitRow, including ones the heap rejects; _unknown
    /// and _excluded count nodes that could not be judged or were left out.
    /// </summary>
    ulong _candidates, _unknown, _excluded;
    readonly AnalysisSavedRecipe.ScopedFilter? _saved;
    /// <summary>
    /// True when the saved filter runs against a capture that is not current; each filter item
    /// receives it.
    /// </summary>
    readonly bool _stale;

    /// <summary>
    /// Built-in recipe path: the rules object supplies the definition and the root filter.
    /// </summary>
    internal AnalysisRecipePreviews(AnalysisRecipeRequest request, ImmutableArray<RootBinding> roots,
        SessionIdentity identity, AnalysisMetric metric)
    {
        _rules = new AnalysisRecipes(request, roots, identity.ObservedUtc);
        _definition = _rules.Definition;
        _rootIds = request.RootIds;
        // An undefined metric fails, and so does Largest combined with Files, since that recipe
        // needs a byte measure.
        if (!Enum.IsDefined(metric) || (request.Recipe == AnalysisMetadataRecipe.Largest
            && metric == AnalysisMetric.Files)) throw new ArgumentException("Choose a byte measure for this preview.", nameof(metric));
        // Only Largest and LargestFolders rank by the chosen metric; every other built-in recipe
        // measures file size.
        Metric = request.Recipe is AnalysisMetadataRecipe.Largest or AnalysisMetadataRecipe.LargestFolders ? metric : AnalysisMetric.FileSize;
    }

    internal AnalysisMetric Metric { get; }
    internal AnalysisMetadataRecipe Recipe => _definition.Recipe;
    /// <summary>
    /// Tells the caller whether allocation data must be read before calling Add, either because the
    /// metric or recipe ranks on it or because the saved filter refers to it.
    /// </summary>
    internal bool NeedsAllocation => Metric == AnalysisMetric.OnDisk
        || Recipe is AnalysisMetadataRecipe.LargeFiles or AnalysisMetadataRecipe.SmallFiles or AnalysisMetadataRecipe.ManySmallFiles or AnalysisMetadataRecipe.AllocationDifference
            or AnalysisMetadataRecipe.LargeExtraData
        || _saved is not null && (_saved.Needs & AnalysisFilterNeeds.Allocation) != 0;

    internal bool NeedsContextMarkers => Recipe is AnalysisMetadataRecipe.GeneratedBuildOutput or AnalysisMetadataRecipe.ApplicationCache
        or AnalysisMetadataRecipe.Duplicates or AnalysisMetadataRecipe.Hardlinks;
    /// <summary>
    /// Only saved filters that test paths need RelativePath; all other cases skip the parent walk.
    /// </summary>
    internal bool NeedsRelativePath => _saved?.Needs.HasFlag(AnalysisFilterNeeds.Path) == true;

    /// <summary>
    /// Falls back to the saved filter when no built-in rules exist.
    /// </summary>
    internal bool IncludesRoot(string id) => _rules?.IncludesRoot(id) ?? _saved!.Includes(id);
    internal bool Includes(AnalysisNode node) => node.Kind == AnalysisKind.File && IncludesRoot(node.RootId);

    internal void Add(AnalysisNode node, AnalysisObject? recordedObject,
        AnalysisMeasurement allocation, Func<ulong, AnalysisNode?> readPath, Func<AnalysisNode, string, AnalysisNode?> readChild)
    {
        // UniqueFileSize counts a length only when the object has a verified identity; OnDisk uses
        // the supplied allocation; other metrics use the logical length. Every branch yields
        // Missing(Unsupported) when the value is absent.
        var measured = Metric == AnalysisMetric.UniqueFileSize
            ? (recordedObject?.VerifiedIdentity is null ? AnalysisMeasurement.Missing(MeasurementState.Unsupported) : recordedObject?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported))
            : Metric == AnalysisMetric.OnDisk ? allocation : recordedObject?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported);
        var finding = _rules?.Evaluate(node, recordedObject, measured, readPath, readChild)
            ?? EvaluateSaved(node, recordedObject, measured, allocation, readPath);
        // NoMatch and any other result fall through without touching a counter.
        switch (finding.Match)
        {
            case AnalysisRecipeMatch.Candidate:
                // An unknown measurement is ranked with order 0 and Known false, so it sorts below
                // every measured row.
                AddPathRow(node, measured, finding, measured.IsKnown, measured.Value ?? 0);
                break;
            case AnalysisRecipeMatch.Unknown: _unknown++; break;
            case AnalysisRecipeMatch.Excluded: _excluded++; break;
        }
    }
    void AddPathRow(AnalysisNode node, AnalysisMeasurement measurement, AnalysisRecipeFinding finding, bool known, UInt128 order)
    {
        // Example: nodes 5 and 9 with equal order get ties MaxValue−5 and MaxValue−9, so node 5
        // ranks higher and survives eviction longer.
        var priority = (known, order, ulong.MaxValue - node.Id);
        if (!AdmitRow(priority)) return;
        Enqueue(new AnalysisRecipeCandidate(node.Id, node.RootId, AnalysisNames.DisplayName(node, 256),
            measurement, finding), priority);
    }
    /// <summary>
    /// Every call counts as a candidate, whether or not the row is kept.
    /// </summary>
    bool AdmitRow((bool Known, UInt128 Order, ulong Tie) priority)
    {
        _candidates++;
        // While fewer than 128 rows are held, everything is admitted. At capacity, a row gets in
        // only if its priority is strictly greater than the heap minimum, so a row that ties the
        // weakest leaves the existing one in place.
        return _rows.Count < MaximumRows || !_rows.TryPeek(out _, out var weakest) || priority.CompareTo(weakest) > 0;
    }
    void Enqueue(AnalysisRecipeCandidate row, (bool Known, UInt128 Order, ulong Tie) priority)
    {
        // At capacity, DequeueEnqueue drops the weakest row and inserts the new one in a single
        // step, keeping the count at 128. AdmitRow must have accepted the row first.
        if (_rows.Count == MaximumRows) _rows.DequeueEnqueue(row, priority); else _rows.Enqueue(row, priority);
    }

    /// <summary>
    /// The heap is unordered, so rows are sorted by descending priority here. Minimum bytes and age
    /// come only from built-in rules and are null for saved filters.
    /// </summary>
    internal AnalysisRecipePreview Finish(SessionIdentity identity, NamespaceCoverage coverage) => new(identity, _definition,
        _rootIds, Metric, coverage,
        _rules?.MinimumBytes, _rules?.MinimumAgeDays, _candidates, _unknown, _excluded,
        ImmutableCollectionsMarshal.AsImmutableArray(
            _rows.UnorderedItems.OrderByDescending(item => item.Priority).Select(item => item.Element).ToArray()))
    { CoverageNote = _coverageNote };

    /// <summary>
    /// Saved-filter path: the filter is compiled against the session and roots, and a CustomFilter
    /// definition is built from its display name and query.
    /// </summary>
    internal AnalysisRecipePreviews(AnalysisSavedRecipe recipe, ImmutableArray<RootBinding> roots,
        SessionIdentity identity, AnalysisFreshness freshness)
    {
        _saved = recipe.CompileFor(identity, roots);
        _stale = freshness != AnalysisFreshness.Current;
        _rootIds = recipe.RootIds;
        // Saved filters that present by file count still measure their rows by file size.
        Metric = recipe.PresentationMetric == AnalysisMetric.Files ? AnalysisMetric.FileSize : recipe.PresentationMetric;
        var query = AnalysisNames.Display(recipe.Query, 640, false);
        _definition = new AnalysisRecipeDefinition(AnalysisMetadataRecipe.CustomFilter,
            "custom-filter", 1, AnalysisNames.Display(recipe.Name, 120, false), "Saved filter — " + query + (recipe.CaseSensitive ? " · Case sensitive." : " · Case insensitive."),
            "Only definite matches in the saved captured locations appear as candidates.");
    }

    AnalysisRecipeFinding EvaluateSaved(AnalysisNode node, AnalysisObject? obj,
        AnalysisMeasurement measured, AnalysisMeasurement allocation, Func<ulong, AnalysisNode?> readPath)
    {
        // Policy-excluded, metadata-excluded and cloud nodes never reach the filter.
        if (!node.IncludedByPolicy || node.MetadataState == MeasurementState.Excluded || node.Cloud == true)
            return new(AnalysisRecipeMatch.Excluded);
        // A null result means the path could not be rebuilt; the item then gets an empty path and
        // its availability flag is false.
        string? relative = NeedsRelativePath ? RelativePath(node, readPath) : "";
        // Size state follows the measurement only when metadata is verified; otherwise the
        // metadata state stands in.
        var size = node.MetadataState == MeasurementState.Verified ? measured.State : node.MetadataState;
        var item = new AnalysisFilterItem(node, obj, relative ?? "", allocation, null, null,
            _stale, node.MetadataState == MeasurementState.Failed || size == MeasurementState.Failed, size, relative is not null, null);
        // A True verdict becomes a candidate only on verified metadata. True on unverified
        // metadata, and any indeterminate verdict, are reported as Unknown.
        return _saved!.Evaluate(item) switch
        {
            AnalysisTruth.True when node.MetadataState == MeasurementState.Verified => new(AnalysisRecipeMatch.Candidate,
                "Recorded metadata matches the saved filter."),
            AnalysisTruth.False => new(AnalysisRecipeMatch.NoMatch),
            _ => new(AnalysisRecipeMatch.Unknown),
        };
    }

    /// <summary>
    /// Walks parent links upward and uses a stack so the joined result reads from the top down. The
    /// node whose ParentId is 0 ends the walk and its own name is not included. Example: c under b
    /// under top-level a gives "b/c".
    /// </summary>
    static string? RelativePath(AnalysisNode node, Func<ulong, AnalysisNode?> readPath)
    {
        var parts = new Stack<string>();
        int length = 0;
        while (node.ParentId != 0)
        {
            // More than 256 levels is treated as corrupt data and throws rather than returning
            // null.
            if (parts.Count >= 256) throw new InvalidDataException("The recipe path exceeds the captured depth limit.");
            length += node.Name.Length + 1;
            // Each level adds its name plus one separator to the running length. Over 131072
            // characters, or a name that is not lossless text, gives up with null.
            if (length > 131072 || !AnalysisRawNames.HasLosslessText(node)) return null;
            parts.Push(node.Name);
            var parent = readPath(node.ParentId);
            // A parent that is missing, belongs to another root, is not a directory or has a
            // different id breaks the chain and yields null.
            if (parent is null || parent.RootId != node.RootId || parent.Kind != AnalysisKind.Directory || parent.Id != node.ParentId) return null;
            node = parent;
        }
        return string.Join('/', parts);
    }

    string? _coverageNote;
    ulong _measuredStreamFiles, _measuredForkFiles;

    internal void ExplainIncompatibleFolderTotals() => _coverageNote =
        "The captured allocation bases are incompatible. Choose File size, Unique file size, or Files to rank these folders.";

    internal bool IncludesFolder(AnalysisNode path) => path.Kind == AnalysisKind.Directory && IncludesRoot(path.RootId);
    /// <summary>
    /// Counts the folder as excluded or unknown when it cannot be ranked, so callers skip AddFolder
    /// without counting it again.
    /// </summary>
    internal bool CanRankFolder(AnalysisNode path)
    {
        if (!path.IncludedByPolicy || path.MetadataState == MeasurementState.Excluded) { _excluded++; return false; }
        if (path.MetadataState != MeasurementState.Verified) { _unknown++; return false; }
        return true;
    }

    /// <summary>
    /// amount is a byte total or, under the Files metric, a path count, which is stored in
    /// RecordedFilePaths while the measurement stays unsupported.
    /// </summary>
    internal void AddFolder(AnalysisNode path, UInt128 amount, bool incomplete, bool sharedElsewhere)
    {
        // An incomplete subtree with nothing measured is unknown rather than a zero-sized
        // candidate.
        if (incomplete && amount == 0) { _unknown++; return; }
        var row = (Known: true, Order: amount, ulong.MaxValue - path.Id);
        if (!AdmitRow(row)) return;
        string note = incomplete ? "Known portion from the captured subtree. Some entries are unmeasured."
            : "Known total from the captured subtree.";
        if (sharedElsewhere) note += " Some shared files are counted at their common ancestor.";
        var finding = new AnalysisRecipeFinding(AnalysisRecipeMatch.Candidate, note);
        var measurement = Metric == AnalysisMetric.Files ? AnalysisMeasurement.Missing(MeasurementState.Unsupported)
            : AnalysisMeasurement.Known(amount);
        Enqueue(new AnalysisRecipeCandidate(path.Id, path.RootId, AnalysisNames.DisplayName(path, 256), measurement, finding)
        { RecordedFilePaths = Metric == AnalysisMetric.Files ? checked((ulong)amount) : null }, row);
    }

    /// <summary>
    /// Ranks files by the absolute gap between logical length and the reported allocation fact.
    /// </summary>
    internal void AddDifference(AnalysisNode node, AnalysisObject? obj, StorageFact? fact)
    {
        if (!node.IncludedByPolicy || node.MetadataState == MeasurementState.Excluded || node.Cloud == true)
        { _excluded++; return; }
        if (node.MetadataState != MeasurementState.Verified || obj?.LogicalLength.Value is not { } a
            || fact?.Measurement.Value is not { } b) { _unknown++; return; }
        // Equal sizes are neither candidates nor unknown and are not counted.
        if (a == b) return;
        // Example: logical 10000 and allocation 12288 give amount 2288 with the relation "reported
        // allocation is larger".
        var amount = a > b ? a - b : b - a;
        var row = (true, amount, ulong.MaxValue - node.Id);
        if (!AdmitRow(row)) return;
        string relation = a > b ? "logical size is larger" : "reported allocation is larger";
        string? label = fact.BasisId switch
        {
            "windows-primary-allocation-v1" => "reported primary allocation",
            "darwin-stat-total-blocks-v1" => "reported total-file allocation",
            _ => "reported file allocation",
        };
        var finding = new AnalysisRecipeFinding(AnalysisRecipeMatch.Candidate,
            $"Logical size {a:N0} B · {label} {b:N0} B · {relation}. Basis {AnalysisNames.Display(fact.BasisId, 80, false)}.");
        Enqueue(new AnalysisRecipeCandidate(node.Id, node.RootId, AnalysisNames.DisplayName(node, 256),
            AnalysisMeasurement.Known(amount), finding), row);
    }

    /// <summary>
    /// Chooses the single reported-data fact describing file allocation. Facts with other component
    /// ids are ignored.
    /// </summary>
    internal static StorageFact? ReportedFileAllocation(List<StorageFact> facts)
    {
        StorageFact? result = null;
        foreach (var fact in facts)
        {
            if (fact.ComponentId != "reported-data") continue;
            bool total = fact.BasisId == "darwin-stat-total-blocks-v1"
                && fact.Includes.Length == 1 && fact.Includes[0] == "resource-fork";
            // Returns null if a reported-data fact covers extra parts, except the Darwin total
            // that includes only the resource fork, or if two such facts differ in basis, value,
            // method or inclusions. If no fact qualifies, the result is also null.
            if (!fact.Includes.IsEmpty && !total
                || result is not null && (result.BasisId != fact.BasisId || result.Measurement != fact.Measurement
                    || result.Method != fact.Method || !result.Includes.SequenceEqual(fact.Includes))) return null;
            result = fact;
        }
        return result;
    }

    /// <summary>
    /// True for policy-included, non-cloud file paths whose metadata is not excluded.
    /// </summary>
    internal static bool CountsSmallPaths(AnalysisNode? path) =>
        path is { Kind: AnalysisKind.File, IncludedByPolicy: true, Cloud: not true } and { MetadataState: not MeasurementState.Excluded };

    internal static bool SmallSize(AnalysisNode path, AnalysisObject? obj) =>
        path.MetadataState == MeasurementState.Verified && obj?.LogicalLength.Value is { } size && size <= SmallFileBytes;

    /// <summary>
    /// Requires a non-empty verified identity and a link count of exactly one.
    /// </summary>
    internal static bool SingleLink(AnalysisObject? obj) =>
        obj?.VerifiedIdentity is { Length: > 0 } && obj.LinkCount.Value == UInt128.One;

    /// <summary>
    /// Per-directory tally for the many-small-files recipe. Being a mutable struct, it must be held
    /// in a variable so that successive Add calls accumulate before Offer.
    /// </summary>
    internal struct SmallFolder
    {
        ulong _known, _unknownSize, _knownAllocation;
        UInt128 _allocation; string? _basis; bool _incompatible;
        internal void Add(AnalysisNode path, AnalysisObject? obj, StorageFact? fact)
        {
            // Unverified or unmeasured files are counted as unknown size; verified files larger
            // than 64 KiB are ignored.
            if (path.MetadataState != MeasurementState.Verified || obj?.LogicalLength.Value is not { } size)
            { _unknownSize++; return; }
            if (!SmallSize(path, obj)) return;
            _known++;
            // Only single-link small files with a measured fact add allocation.
            if (!SingleLink(obj) || fact?.Measurement.Value is not { } amount) return;
            _knownAllocation++;
            // A second basis or a sum that would overflow marks the allocation as incompatible.
            if (_basis is not null && _basis != fact.BasisId || amount > UInt128.MaxValue - _allocation) _incompatible = true;
            else { _basis = fact.BasisId; _allocation += amount; }
        }
        /// <summary>
        /// Under 32 known small files no row is added. If the unknown-size files could lift the
        /// total to 32, the folder counts as unknown; for example, 20 known plus 15 unknown gives
        /// 35.
        /// </summary>
        internal void Offer(AnalysisRecipePreviews preview, AnalysisNode directory)
        {
            if (_known < SmallFileFolderMinimum)
            { if (_known + _unknownSize >= SmallFileFolderMinimum) preview._unknown++; return; }
            string note = $"{_known:N0} small file paths · {_unknownSize:N0} direct file {(_unknownSize == 1 ? "path" : "paths")} with unknown size. ";
            var known = !_incompatible && _knownAllocation != 0;
            note += known ? $"Known allocation measured for {_knownAllocation:N0} verified single-link files."
                : _incompatible ? "The recorded allocation cannot be combined." : "Known single-link allocation is unavailable.";
            // Ranked by the count of small files, not by bytes, and always as a known row.
            preview.AddPathRow(directory, known ? AnalysisMeasurement.Known(_allocation) : Unmeasured,
                new(AnalysisRecipeMatch.Candidate, note), true, _known);
        }
    }

    const ulong SmallFileBytes = 65_536, SmallFileFolderMinimum = 32;
    static readonly AnalysisMeasurement Unmeasured = AnalysisMeasurement.Missing(MeasurementState.Unsupported);
    ulong _unlocatedIssues;

    internal static bool QualifyingIssue(AnalysisIssue issue) =>
        issue.State is MeasurementState.Exhausted or MeasurementState.Unsupported or MeasurementState.Changed or MeasurementState.Failed;

    /// <summary>
    /// Issue rows rank by severity: Failed 4, Changed 3, Unsupported 2, Exhausted 1. On equal
    /// severity, an earlier row number wins.
    /// </summary>
    internal void AddIssue(AnalysisIssue issue, AnalysisNode? path, ulong row)
    {
        if (!QualifyingIssue(issue)) return;
        // An issue naming a node that was not found, or whose root disagrees with the found path,
        // cannot be placed. It is counted for the coverage note and given no row.
        if (issue.NodeId is not null && path is null || path is not null && issue.RootId is { } owner && path.RootId != owner)
        { _unlocatedIssues++; return; }
        string? root = path?.RootId ?? issue.RootId;
        if (root is null) { _unlocatedIssues++; return; }
        // Issues in unselected roots are dropped without being counted.
        if (!IncludesRoot(root)) return;
        var priority = (true, (UInt128)(issue.State switch
        {
            MeasurementState.Failed => 4, MeasurementState.Changed => 3, MeasurementState.Unsupported => 2, _ => 1,
        }), ulong.MaxValue - row);
        if (!AdmitRow(priority)) return;
        var (meaning, consequence) = AnalysisReadFailure.Describe(issue.Code);
        Enqueue(new AnalysisRecipeCandidate(path?.Id ?? 0, root, path is null ? "Location observation" : AnalysisNames.DisplayName(path, 256),
            Unmeasured, new AnalysisRecipeFinding(AnalysisRecipeMatch.Unknown,
                $"{meaning}. {consequence} {AnalysisReadFailure.Recorded(issue, 160)}")), priority);
    }

    /// <summary>
    /// When only a sample of issues was stored, this sets the note first; the unlocated count is
    /// then appended to it.
    /// </summary>
    internal void CompleteIssues(ulong samples, ulong totalIssues)
    {
        if (totalIssues > samples) _coverageNote = "This capture retains a sample of its issues. More issues may exist in the selected locations.";
        if (_unlocatedIssues != 0) _coverageNote = (_coverageNote is null ? "" : _coverageNote + " ")
            + (_unlocatedIssues == 1 ? "1 captured issue record has no verified location and is outside this list."
                : $"{_unlocatedIssues:N0} captured issue records have no verified location and are outside this list.");
    }

    /// <summary>
    /// Ranks files by stream or fork allocation reported apart from primary data.
    /// </summary>
    internal void AddExtraData(AnalysisNode node, List<StorageFact>? facts)
    {
        if (!node.IncludedByPolicy || node.MetadataState == MeasurementState.Excluded || node.Cloud == true)
        { _excluded++; return; }
        StorageFact? known = null;
        if (node.MetadataState == MeasurementState.Verified && facts is not null)
            foreach (var fact in facts) if (AnalysisComponents.IsExtraAllocation(fact))
            {
                // Two extra-allocation facts that differ in component or value make the file
                // unknown.
                if (known is not null && (known.ComponentId != fact.ComponentId || known.Measurement != fact.Measurement))
                { _unknown++; return; }
                known = fact;
            }
        if (known?.Measurement.Value is not { } amount) { _unknown++; return; }
        bool fork = known.ComponentId == "resource-fork";
        if (fork) _measuredForkFiles++; else _measuredStreamFiles++;
        // A measured zero still counts toward the coverage totals but adds no row.
        if (amount != 0)
            AddPathRow(node, known.Measurement, new AnalysisRecipeFinding(AnalysisRecipeMatch.Candidate,
                fork ? "Reported APFS resource fork allocation. Included in the reported file total."
                    : "Reported NTFS named data stream allocation. Primary data is separate."), true, amount);
    }

    /// <summary>
    /// Overwrites any earlier coverage note with a summary of how many files had stream or fork
    /// allocation measured.
    /// </summary>
    internal void CompleteExtraData()
    {
        if (_measuredStreamFiles == 0 && _measuredForkFiles == 0)
            _coverageNote = "No separately qualified stream or fork allocation is recorded for these locations. Extra-data size is unavailable.";
        else
        {
            var streams = _measuredStreamFiles == 0 ? ""
                : $"Named stream allocation measured for {_measuredStreamFiles:N0} captured file paths. ";
            var forks = _measuredForkFiles == 0 ? ""
                : $"Resource fork allocation measured for {_measuredForkFiles:N0} captured file paths. ";
            _coverageNote = streams + forks + "Separate extended attribute allocation is unavailable.";
        }
    }
}
