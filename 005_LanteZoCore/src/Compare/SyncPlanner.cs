/*
 * Turns a tree comparison into sync lines and then into job requests, without touching a disk.
 * Propose walks entries in ordinal path order and gives each difference an action, a default
 * inclusion and a reason. A folder that is copied or removed whole hides its descendants.
 * BuildRequests groups the included lines by parent folder into copy jobs and removal jobs. Each
 * job carries the trees, contents and target sizes and times the comparison saw, so it acts only
 * on what was compared.
 */
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

/// <summary>
/// Turns a tree comparison into a synchronization plan: what happens to each differing path on the
/// target side, and the jobs that carry the included lines out. Nothing here touches a disk.
/// </summary>
public static class SyncPlanner
{
    /// <summary>
    /// The default plan. New source items are copied; items the source has newer replace older
    /// target items (where the target can replace files). A mirror also replaces items the target has
    /// newer and removes what only the target has; an update keeps both. A path under a folder the
    /// plan copies or removes whole is not listed again.
    /// </summary>
    public static List<SyncItem> Propose(TreeCompareResult comparison, bool sourceIsLeft, SyncMode mode, bool canReplace)
    {
        ArgumentNullException.ThrowIfNull(comparison);
        var items = new List<SyncItem>();
        var whole = new List<string>();
        // Ordinal order puts "a" before "a/b", so a folder is classified before its children.
        // "a-b" sorts between them but does not match the "a/" prefix.
        foreach (var entry in comparison.Entries.OrderBy(entry => entry.RelativePath, StringComparer.Ordinal))
        {
            if (entry.Kind == TreeDiffKind.Same) continue;
            // Any path below a folder already copied or removed whole is dropped.
            if (whole.Any(folder => entry.RelativePath.StartsWith(folder + "/", StringComparison.Ordinal))) continue;
            // The side flag decides which one-sided kind is "source only": with the source on the
            // right, RightOnly means copy.
            var sourceOnly = entry.Kind == (sourceIsLeft ? TreeDiffKind.LeftOnly : TreeDiffKind.RightOnly);
            var targetOnly = entry.Kind == (sourceIsLeft ? TreeDiffKind.RightOnly : TreeDiffKind.LeftOnly);
            SyncItem item;
            if (sourceOnly)
                item = new SyncItem(entry, SyncAction.Copy, true, "only in the source");
            else if (targetOnly)
                item = mode == SyncMode.Mirror
                    ? new SyncItem(entry, SyncAction.Remove, true, "only in the target")
                    : new SyncItem(entry, SyncAction.Leave, false, "only in the target; an update keeps it");
            else if (entry.Kind == TreeDiffKind.DifferentKind)
                item = new SyncItem(entry, SyncAction.Leave, false, "a file on one side and a folder on the other");
            else if (entry.Kind == TreeDiffKind.Unknown)
                item = new SyncItem(entry, SyncAction.Leave, false, "could not be compared");
            else if (!canReplace)
                item = new SyncItem(entry, SyncAction.Keep, false, "differs, but this target cannot replace files");
            else
            {
                var source = sourceIsLeft ? entry.Left : entry.Right;
                var target = sourceIsLeft ? entry.Right : entry.Left;
                // order is set only when both sides have a positive Modified. Source 200 against
                // target 100 gives 1; a missing or zero time gives null.
                int? order = source is { Modified: > 0 } s && target is { Modified: > 0 } t ? s.Modified.CompareTo(t.Modified) : null;
                var reason = entry.Kind switch
                {
                    TreeDiffKind.DifferentSize => "sizes differ",
                    TreeDiffKind.DifferentContent => "contents differ",
                    _ => "times differ",
                };
                // A null order fails "> 0", so such a line goes to the mirror or update branch.
                // With equal times and different sizes, a mirror replaces with just "sizes
                // differ".
                item = order > 0
                    ? new SyncItem(entry, SyncAction.ReplaceOlder, true, reason + "; the source is newer")
                    : mode == SyncMode.Mirror
                        ? new SyncItem(entry, SyncAction.Replace, true, reason + (order < 0 ? "; the target is newer" : ""))
                        : new SyncItem(entry, SyncAction.Keep, false, reason + (order < 0 ? "; the target is newer, an update keeps it" : "; an update keeps it"));
            }
            // Only folders copied or removed whole hide their subtree; a folder that is left or
            // kept does not.
            if (entry.IsFolder && item.Action is SyncAction.Copy or SyncAction.Remove) whole.Add(entry.RelativePath);
            items.Add(item);
        }
        return items;
    }

    /// <summary>A summary of the included lines, such as "copy 3, replace 1, remove 2 of 9 differences".</summary>
    public static string Describe(IReadOnlyList<SyncItem> items)
    {
        // A line counts only when it is both included and allowed to be.
        var included = items.Where(item => item.Include && item.CanInclude).ToList();
        // For example, no included lines among one difference gives "nothing to do of 1
        // difference".
        if (included.Count == 0) return $"nothing to do of {Count(items.Count, "difference")}";
        var parts = new List<string>();
        void Add(string verb, int count) { if (count > 0) parts.Add($"{verb} {count}"); }
        Add("copy", included.Count(item => item.Action == SyncAction.Copy));
        Add("replace older", included.Count(item => item.Action == SyncAction.ReplaceOlder));
        Add("replace", included.Count(item => item.Action == SyncAction.Replace));
        Add("remove", included.Count(item => item.Action == SyncAction.Remove));
        // Leave and Keep lines appear only in the total: 3 copies, 1 replace and 2 removals among
        // 9 give "copy 3, replace 1, remove 2 of 9 differences".
        return string.Join(", ", parts) + " of " + Count(items.Count, "difference");
    }

    private static string Count(int count, string noun) => count == 1 ? "1 " + noun : $"{count} {noun}s";

    /// <summary>
    /// The jobs of the included lines: one copy job per target folder (replacing only what was
    /// compared) and one removal job per target folder, to the recycle bin unless
    /// <paramref name="permanent"/>.
    /// </summary>
    public static IEnumerable<JobRequest> BuildRequests(IReadOnlyList<SyncItem> items, bool sourceIsLeft, Location target,
        ProviderRegistry providers, bool permanent)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(providers);
        var included = items.Where(item => item.Include && item.CanInclude).ToList();
        // Copy, replace-older and replace lines share one job per parent folder, keyed ordinally.
        foreach (var group in included.Where(item => item.Action is SyncAction.Copy or SyncAction.ReplaceOlder or SyncAction.Replace)
                     .GroupBy(item => Folder(item.Entry.RelativePath), StringComparer.Ordinal))
        {
            var sources = new List<ItemRef>();
            var expected = new Dictionary<ItemRef, (long Size, long Ticks)>();
            var trees = new Dictionary<ItemRef, ReviewedSourceTree>();
            var contents = new Dictionary<ItemRef, FolderContents>();
            foreach (var item in group)
            {
                var source = (sourceIsLeft ? item.Entry.Left : item.Entry.Right)
                    ?? throw new InvalidOperationException("A copy line has no source item.");
                sources.Add(source);
                AsCompared(source, item.Entry, sourceIsLeft, trees, contents);
                // Only lines that overwrite have an existing target; its size and time are
                // recorded so the job can confirm it is unchanged.
                if ((sourceIsLeft ? item.Entry.Right : item.Entry.Left) is { } existing)
                    expected[source] = (existing.Size, existing.Modified);
            }
            yield return new JobRequest
            {
                Kind = JobKind.Copy,
                Sources = sources,
                Destination = Child(target, group.Key),
                OnlyAsCompared = true,
                ExpectedTargets = expected,
                ExpectedSourceTrees = trees,
                ExpectedContents = contents,
                Options = new TransferOptions { Conflicts = expected.Count > 0 ? ConflictPolicy.Replace : ConflictPolicy.Skip },
                Description = "Synchronize " + (group.Key.Length == 0 ? "the target folder" : group.Key),
            };
        }
        foreach (var group in included.Where(item => item.Action == SyncAction.Remove)
                     .GroupBy(item => Folder(item.Entry.RelativePath), StringComparer.Ordinal))
        {
            var trees = new Dictionary<ItemRef, ReviewedSourceTree>();
            var contents = new Dictionary<ItemRef, FolderContents>();
            var removed = group.Select(item =>
            {
                var target = (sourceIsLeft ? item.Entry.Right : item.Entry.Left)
                    ?? throw new InvalidOperationException("A removal line has no target item.");
                // The target side is the opposite of the source side, hence the negated flag.
                AsCompared(target, item.Entry, !sourceIsLeft, trees, contents);
                return target;
            }).ToList();
            yield return new JobRequest
            {
                Kind = permanent ? JobKind.Delete : JobKind.Recycle,
                Sources = removed,
                OnlyAsCompared = true,
                ExpectedSourceTrees = trees,
                ExpectedContents = contents,
                Options = new TransferOptions { PermanentlyDeleteUnrecyclable = false },
                Description = "Remove what only the target has" + (group.Key.Length == 0 ? "" : " in " + group.Key),
            };
        }
    }

    /// <summary>Records what the comparison read of one side's item, for the job to act only on that.</summary>
    private static void AsCompared(ItemRef item, TreeDiffEntry entry, bool left,
        Dictionary<ItemRef, ReviewedSourceTree> trees, Dictionary<ItemRef, FolderContents> contents)
    {
        // The left flag picks which side's tree and contents are recorded; a missing one is simply
        // not added.
        if ((left ? entry.LeftTree : entry.RightTree) is { } tree) trees[item] = tree;
        if ((left ? entry.LeftContents : entry.RightContents) is { } held) contents[item] = held;
    }

    private static string Folder(string relativePath)
    {
        var slash = relativePath.LastIndexOf('/');
        // "a/b/c.txt" gives "a/b", and "c.txt" gives "".
        return slash < 0 ? "" : relativePath[..slash];
    }

    /// <summary>
    /// On the file system, the path is joined with the native separator. Elsewhere, '/' is used
    /// after trimming trailing slashes, so "/x/" with "a/b" gives "/x/a/b".
    /// </summary>
    private static Location Child(Location root, string relative) =>
        relative.Length == 0 ? root : root.IsFileSystem
            ? Location.FileSystem(Path.Join(root.Path, relative.Replace('/', Path.DirectorySeparatorChar)))
            : root.WithPath(root.Path.TrimEnd('/') + "/" + relative);
}
