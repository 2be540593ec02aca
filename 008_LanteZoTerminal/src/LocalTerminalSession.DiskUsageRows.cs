/*
 * Builds the rows and status text for a disk-usage view over an analysis tree. Grouping walks the
 * tree below a scope, puts files into buckets by extension, family or age, and sorts the bucket
 * totals; publishing stores the presorted and grouped rows on the run before it sets the run's
 * tree. The node dictionary, the shared hard-link members and the coverage counts are cached on
 * the UsageRun and compared to the tree by reference, so a new tree causes them to be rebuilt.
 * Going to or deleting an item rebuilds an exact path from parent links, waits for that path to be
 * allowed, then switches to the panels.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using LanteZo.Archives;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using LanteZo.Core.Resources;
using LanteZo.Recovery;
using Wcwidth;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Walks the scope depth-first with an explicit stack. Synthetic children are neither entered
    /// nor counted, and kinds other than Directory and File are ignored. Each bucket gathers a byte
    /// total, a file count and the newest modification time.
    /// </summary>
    private static ImmutableArray<AnalysisTreeItem> GroupUsageRows(
        AnalysisTree tree, string scope, UsageGroup group, UsageSort sort, bool ascending)
    {
        var sizes = new Dictionary<string, (UInt128 Size, ulong Files, DateTimeOffset? Newest)>(StringComparer.Ordinal);
        // Taken once, so every file's age is measured from the same moment.
        var now = DateTimeOffset.UtcNow;
        var stack = new Stack<string>([scope]);
        while (stack.Count > 0)
        {
            foreach (var child in tree.ChildrenOf(stack.Pop()))
            {
                if (child.Kind == AnalysisKind.Directory && !child.Synthetic)
                    stack.Push(child.Key);
                else if (child.Kind == AnalysisKind.File && !child.Synthetic)
                {
                    string bucket;
                    switch (group)
                    {
                        case UsageGroup.Extension:
                            var dot = Path.GetExtension(child.Name);
                            // GetExtension gives "." for a name ending in a dot, so that name
                            // counts as having no extension; "Photo.JPG" goes to ".jpg".
                            bucket = dot is { Length: > 1 } ? dot.ToLowerInvariant() : "(no extension)";
                            break;

                        case UsageGroup.Type:
                            var family = child.Family; bucket = family is { Length: > 0 } ? family : "(other)";
                            break;

                        default:
                            // For example, a file 400 days old is past 365 but under 1095, so it
                            // lands in "1 to 3 years". A future timestamp gives a negative age and
                            // falls into "today".
                            bucket = child.ModifiedUtc is { } modified
                                ? (now - modified).TotalDays switch
                                {
                                    < 1 => "today",
                                    < 7 => "this week",
                                    < 31 => "this month",
                                    < 365 => "this year",
                                    < 365 * 3 => "1 to 3 years",
                                    _ => "older than 3 years"
                                }
                                : "(time unknown)";
                            break;
                    }
                    // A new bucket starts from the default tuple: zero size, zero files and no
                    // newest time.
                    var (total, files, newest) = sizes.GetValueOrDefault(bucket);
                    // The newest time is replaced only by a later stamp, so files without a time
                    // leave it unchanged.
                    sizes[bucket] = (
                        total + child.Value,
                        files + 1,
                        child.ModifiedUtc is { } stamp && (newest is null || stamp > newest) ? stamp : newest);
                }
            }
        }
        // Each bucket becomes one synthetic Virtual row under the scope, keyed "group:" plus the
        // bucket name, and carries the bucket's newest time.
        return SortUsageRows(
            sizes.Select(entry => new AnalysisTreeItem(
                "group:" + entry.Key, scope, entry.Key, null, AnalysisKind.Virtual, true, true,
                entry.Value.Size,
                entry.Value.Size, entry.Value.Files, false, false,
                "", ImmutableArray<string>.Empty, ImmutableArray<ulong>.Empty)
            { ModifiedUtc = entry.Value.Newest }),
            sort, ascending);
    }

    private static void PublishUsageTree(UsageRun run, AnalysisTree tree)
    {
        var scope = run.Scope;
        // Falls back to UsageTop when the scope is the literal "scope" or no longer names an item
        // in this tree.
        if (scope == "scope" || !tree.Items.ContainsKey(scope))
            scope = UsageTop(tree);
        run.Presorted = new SortedUsageRows(tree, scope, SortUsageRows(tree, scope));
        var group = run.Group;
        var sort = run.Sort;
        var direction = run.Ascending;
        // When grouping is None, any Grouped rows already on the run are left as they were.
        if (group != UsageGroup.None)
        {
            run.Grouped = new GroupedUsageRows(tree, scope, group, sort, direction,
                GroupUsageRows(tree, scope, group, sort, direction));
        }
        // The tree is assigned last, after the presorted and grouped rows have been stored.
        run.Tree = tree;
    }

    private static HashSet<ulong> SharedMembers(UsageRun run, AnalysisTree tree)
    {
        // Reused only while the cache was built from this same tree instance.
        if (ReferenceEquals(run.SharedOf, tree) && run.Shared is { } shared) return shared;
        // Takes the member ids of synthetic rows named "Shared hard-linked files" that have more
        // than one member.
        var rows = tree.Items.Values
            .Where(item => item.Synthetic && item.Members.Length > 1 && item.Name == "Shared hard-linked files")
            .SelectMany(item => item.Members).ToHashSet();
        run.Shared = rows;
        run.SharedOf = tree;
        return rows;
    }

    /// <summary>
    /// Cached per tree instance and scope. Tuple elements are evaluated left to right, so
    /// CountCoverage runs before CoverageOf and CoverageScope are updated, and its result is stored
    /// in Coverage and returned.
    /// </summary>
    private static (long Files, long Indeterminate, long Unsupported) UsageCoverage(UsageRun run, AnalysisTree tree) =>
        ReferenceEquals(run.CoverageOf, tree) && run.CoverageScope == run.Scope
            ? run.Coverage
            : run.Coverage = (CountCoverage(run, tree),
                run.CoverageOf = tree,
                run.CoverageScope = run.Scope).Item1;

    // True only through explicit tree links: nothing guesses from a name or a prefix.
    private static bool IsUnder(UsageRun run, AnalysisTree tree, ulong nodeId, ulong scope)
    {
        // The id-to-node dictionary is shared with UsageName and UsagePath and is rebuilt whenever
        // the tree instance changes. ToDictionary throws if two nodes share an id.
        if (!ReferenceEquals(run.NodesOf, tree))
        {
            run.Nodes = tree.Snapshot.Nodes.ToDictionary(node => node.Id);
            run.NodesOf = tree;
        }
        var node = nodeId;
        // Climbs parent links for at most 4096 steps. A node id missing from the dictionary ends
        // the climb with false, and a node equal to the scope, including the start node itself,
        // returns true.
        for (var step = 0; step < 4096 && run.Nodes.TryGetValue(node, out var current); step++)
        {
            if (node == scope) return true;
            if (current.ParentId == 0) return false;
            node = current.ParentId;
        }
        return false;
    }

    private static string UsageName(UsageRun run, AnalysisTree tree, AnalysisTreeItem item)
    {
        // Synthetic rows and rows without a node id keep their display name.
        if (item.Synthetic || item.NodeId is not { } id) return item.Name;
        if (!ReferenceEquals(run.NodesOf, tree))
        {
            run.Nodes = tree.Snapshot.Nodes.ToDictionary(node => node.Id);
            run.NodesOf = tree;
        }
        // The node's own name is shown only when it can be rendered as text without loss;
        // otherwise the item's name is used.
        return run.Nodes.TryGetValue(id, out var node) && AnalysisRawNames.HasLosslessText(node)
            ? TerminalText.Evidence(node.Name) : item.Name;
    }

    private string UsageMarker(UsageRun run, AnalysisTree tree, AnalysisTreeItem item)
    {
        if (item.Synthetic) return "";
        if (item.Kind == AnalysisKind.Directory) return "/";
        if (item.Kind == AnalysisKind.Hardlink) return "@";
        if (item.Kind is not (AnalysisKind.File or AnalysisKind.Special) || item.NodeId is not { } id
            || UsagePath(run, tree, id) is not { } path) return "";

        // The row stays unmarked until its facts have been read.
        var facts = (run.FactsGeneration, path);
        if (!_facts.TryGetValue(facts, out var entry))
        {
            // At most 256 paths are queued; a row left out stays unmarked and is queued again on a
            // later call once there is room.
            if (_factsWanted.Count < 256 && !_factsWanted.Contains(facts)) _factsWanted.Add(facts);
            return "";
        }
        // A stored null entry gives no marker.
        if (entry is null) return "";
        // Files are marked only when the facts report a regular file ('-'). Specials are marked
        // only for the ls-style block, character, pipe and socket letters.
        if (item.Kind == AnalysisKind.File) return entry.Type == '-' ? entry.Marker : "";
        return entry.Type is 'b' or 'c' or 'p' or 's' ? entry.Marker : "";
    }

    private static string UsageFolderName(string name)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(name);
        var leaf = Path.GetFileName(trimmed);
        // "/data/logs/" gives "logs". For "/" the leaf is empty, so the trimmed "/" is returned.
        return leaf.Length > 0 ? leaf : trimmed.Length > 0 ? trimmed : name;
    }

    /// <summary>
    /// Arms are tried in order, so any code AnalysisReadFailure recognises gets its failure title
    /// even if it also appears in a later arm. Unknown codes fall back to spaced words, e.g.
    /// "foo-bar" becomes "foo bar".
    /// </summary>
    private static string ProblemText(string code) => code switch
    {
        "enumeration-unavailable" or "root-enumeration-unavailable" => "could not be listed",
        _ when AnalysisReadFailure.Reason(code) != AnalysisReadReason.None =>
            "could not be listed: " + AnalysisReadFailure.Describe(code).Title.ToLowerInvariant(),
        "navigation-link-not-followed" => "a link: not followed",
        "special-entry-not-traversed" => "a FIFO, socket or device: not entered",
        "source-mount-boundary" or "source-volume-boundary" => "another file system: not entered",
        "cloud-directory-not-enumerated" => "a cloud folder: not downloaded to list it",
        "changed-during-observation" or "source-changed-or-boundary" or "allocation-changed-during-observation"
            or "link-count-changed-during-observation" or "extra-data-changed-during-observation" => "changed while it was read",
        "device-not-responding" => "the device did not respond",
        "depth-limit" => "deeper than the depth limit",
        _ => code.Replace('-', ' ')
    };

    /// <summary>
    /// Boundary codes get an explanation that nothing failed; every other code gets the
    /// read-failure guidance.
    /// </summary>
    private static string ProblemAdvice(string code) => code switch
    {
        _ when AnalysisCoverage.BoundaryKind(code) is { } kind => kind switch
        {
            AnalysisBoundaryKind.MountOrVolume =>
                "Nothing failed: a scan stays on one file system. Open that folder and press D to analyze it.",
            AnalysisBoundaryKind.Link =>
                "Nothing failed: links are not followed. Analyze the folder it points to on its own.",
            AnalysisBoundaryKind.Special =>
                "Nothing failed: a FIFO, socket or device holds no files to count.",
            AnalysisBoundaryKind.Cloud =>
                "Nothing was downloaded to list it. Make it available offline, then read again with R.",
            AnalysisBoundaryKind.Excluded =>
                "Nothing failed: the analysis was told to leave this folder out.",
            _ => "Nothing failed: the scan stops at this boundary on purpose."
        },
        _ => AnalysisReadFailure.Describe(code).Guidance
    };

    /// <summary>
    /// Returns null when a node is missing, when the root binding is absent or not fully qualified,
    /// when a name cannot be rebuilt, or when there are more than 4096 levels.
    /// </summary>
    private static string? UsagePath(UsageRun run, AnalysisTree tree, ulong nodeId)
    {
        if (!ReferenceEquals(run.NodesOf, tree))
        {
            run.Nodes = tree.Snapshot.Nodes.ToDictionary(node => node.Id);
            run.NodesOf = tree;
        }
        var parts = new Stack<string>();
        var current = nodeId;
        while (true)
        {
            if (!run.Nodes.TryGetValue(current, out var node)) return null;
            if (node.ParentId == 0)
            {
                var root = tree.Snapshot.Roots.FirstOrDefault(binding => binding.Id == node.RootId);
                if (root is null || !Path.IsPathFullyQualified(root.CanonicalLocator)) return null;
                var path = root.CanonicalLocator;
                while (parts.TryPop(out var part)) path = Path.Join(path, part);
                return path;
            }
            // An unreadable or separator-bearing name cannot be rebuilt losslessly,
            // and the rebuilt path must stay one the screen is allowed to name.
            if (!AnalysisRawNames.HasLosslessText(node) || node.Name.Length == 0 || node.Name.Contains('/')
                || OperatingSystem.IsWindows() && node.Name.Contains('\\')) return null;
            parts.Push(node.Name);
            if (parts.Count > 4096) return null;
            current = node.ParentId;
        }
    }

    /// <summary>
    /// Captures the scope and focus at call time. The returned check stays true only while this run
    /// is still the active usage run, the disk-usage page is visible, and neither value has
    /// changed.
    /// </summary>
    private Func<bool> UsageAsNow(UsageRun run)
    {
        var scope = run.Scope;
        var focus = run.FocusKey;
        return () => ReferenceEquals(_usage, run) && VisiblePage == Page.DiskUsage && run.Scope == scope
            && run.FocusKey == focus;
    }

    // Reveal the item in its folder's panel rather than entering it.
    private void GoToUsageItem(UsageRun run, AnalysisTree tree, AnalysisTreeItem item, bool pathChecked = false)
    {
        // Synthetic rows and rows whose path cannot be rebuilt exactly are refused with a status
        // message.
        if (item.Synthetic || item.NodeId is not { } node
            || UsagePath(run, tree, node) is not { } path)
        {
            _status = "This row names no single item with an exact path; open its folder from the panels.";
            return;
        }
        var location = Path.TrimEndingDirectorySeparator(path);
        var parent = Path.GetDirectoryName(location);
        // A path with no parent is the analyzed root itself.
        if (parent is not { Length: > 0 })
        {
            _status = "The analyzed folder itself is already open in the panel.";
            return;
        }
        var destination = Location.FileSystem(parent);
        if (!pathChecked)
        {
            // The first pass only asks WhenPathAllowed about the parent and re-enters with
            // pathChecked set; only that second pass navigates.
            WhenPathAllowed(parent, UsageAsNow(run), () => GoToUsageItem(run, tree, item, pathChecked: true));
            return;
        }
        var name = Path.GetFileName(location);
        _page = Page.Panels;
        // Opens the parent folder in the active panel with the item's name as the focus.
        NavigateActive(destination, name);
        StatusEvidence("Focused " + TerminalText.NameEvidence(name) + "; D returns to the analysis. In "
            + TerminalText.PathEvidence(parent));
    }

    private void DeleteUsageItem(UsageRun run, AnalysisTree tree, AnalysisTreeItem item, bool pathChecked = false)
    {
        ulong node;
        string path;
        // Refused for the same reasons as GoToUsageItem; node is assigned inside the condition.
        if (item.Synthetic || item.NodeId is not { } value || UsagePath(run, tree, (node = value)) is not { } named)
        {
            _status = "This row names no single item with an exact path to remove.";
            return;
        }
        path = Path.TrimEndingDirectorySeparator(named);
        var parent = Path.GetDirectoryName(path) is { Length: > 0 } folder ? folder : null;
        if (parent is null)
        {
            _status = "The analyzed folder itself cannot be removed from here.";
            return;
        }
        var destination = Location.FileSystem(parent);
        if (!pathChecked)
        {
            WhenPathAllowed(parent, UsageAsNow(run), () => DeleteUsageItem(run, tree, item, pathChecked: true));
            return;
        }
        var name = Path.GetFileName(path);
        _page = Page.Panels;
        NavigateActive(destination, name);
        // Runs once the panel lists the parent. If the folder, the focused row or its name no
        // longer match, nothing is opened and the disk-usage page returns.
        Action check = () =>
        {
            // The review opens only for the exact name the analysis measured, focused alone in
            // the folder the panel now lists; it returns to the analysis when it closes.
            if (Active.Location != destination || !Active.TryGetFocused(out var row) || row.Name != name)
            {
                TryStatus("The folder no longer holds " + TerminalText.NameEvidence(name) + "; nothing was removed.");
                ShowPage(Page.DiskUsage);
                return;
            }
            OpenDeleteReview(false, focusedOnly: true, toUsage: true);
        };
        // When WaitForListing returns false, the check runs at once.
        if (!WaitForListing(check)) check();
    }

    private static string UsageSortText(UsageRun run) => run.Sort switch
    {
        UsageSort.Name => run.Ascending ? "name, A to Z" : "name, Z to A",
        UsageSort.Files => run.Ascending ? "file count, fewest first" : "file count, most first",
        UsageSort.Modified => run.Ascending ? "time, oldest first" : "time, newest first",
        _ => run.Ascending ? "size, smallest first" : "size, largest first"
    };

    private static string MetricName(AnalysisMetric metric) => metric switch
    {
        AnalysisMetric.FileSize => "file size",
        AnalysisMetric.UniqueFileSize => "unique file size (hard links once)",
        AnalysisMetric.OnDisk => "on disk (files' blocks; folders' own are not counted)",
        _ => "files"
    };

    private static string MetricLabel(AnalysisMetric metric) => metric switch
    {
        AnalysisMetric.FileSize => "file size",
        AnalysisMetric.UniqueFileSize => "unique file size",
        AnalysisMetric.OnDisk => "on disk",
        _ => "files"
    };

    /// <summary>
    /// Counts are clamped to ulong and grouped, e.g. 1234567 shows as "1,234,567"; byte values are
    /// clamped to long.MaxValue before formatting.
    /// </summary>
    private static string UsageValue(AnalysisMetric metric, UInt128 value) => metric == AnalysisMetric.Files
        ? ((ulong)UInt128.Min(value, ulong.MaxValue)).ToString("N0", CultureInfo.InvariantCulture)
        : TerminalText.Bytes((long)UInt128.Min(value, (UInt128)long.MaxValue));

    /// <summary>
    /// Only the first volume in the session's capacities is shown. It returns an empty string when
    /// there is no session or no capacities, and it clamps both values to long.
    /// </summary>
    private static string UsageVolumeText(UsageRun run)
    {
        static long Clamp(UInt128 value) => (long)UInt128.Min(value, (UInt128)long.MaxValue);
        var capacities = run.Session?.VolumeCapacities;
        if (capacities is not { Count: > 0 }) return "";
        var volume = capacities.Values.First();
        return "  ·  " + ShortBytes(Clamp(volume.AvailableBytes)) + " free of " + ShortBytes(Clamp(volume.TotalBytes));
    }
}
