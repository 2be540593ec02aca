using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

/// <summary>What a running tree comparison reports.</summary>
public sealed class TreeCompareProgress
{
    /// <summary>Called with each folder (relative, '/' separated) as it is read, and how many folders were read.</summary>
    public Action<string, long>? OnEntryReviewed { get; init; }

    /// <summary>Called with a note when a name could only be paired by its exact spelling.</summary>
    public Action<string>? OnNameChecked { get; init; }
}

/// <summary>
/// Compares two local folder trees: every path either side has, by name and by the chosen
/// criteria. Folders on both sides are walked further; a folder on one side only is one line.
/// Links are compared as entries and never followed.
/// </summary>
public static class TreeCompare
{
    /// <summary>The most folders one comparison reads (both sides together).</summary>
    public const long MaxFolders = 1_000_000;

    /// <param name="files">When given, each differing item is recorded as compared (its reviewed tree, a folder's
    /// contents), so a synchronization can act only on what was compared.</param>
    public static Task<TreeCompareResult> CompareAsync(string leftRoot, string rightRoot, CompareCriteria criteria,
        TimeSpan tolerance, TreeCompareProgress? progress, CancellationToken ct, FileSystem.IFileSystemOperations? files = null) =>
        Task.Run(() => Compare(leftRoot, rightRoot, criteria, tolerance, progress, ct, files), ct);

    private static TreeCompareResult Compare(string leftRoot, string rightRoot, CompareCriteria criteria,
        TimeSpan tolerance, TreeCompareProgress? progress, CancellationToken ct, FileSystem.IFileSystemOperations? files)
    {
        var entries = new List<TreeDiffEntry>();
        var pending = new Queue<string>();
        pending.Enqueue("");
        long folders = 0;
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            if (folders >= MaxFolders) return new TreeCompareResult(entries, false) { FoldersVisited = folders };
            var relative = pending.Dequeue();
            var leftFolder = Join(leftRoot, relative);
            var rightFolder = Join(rightRoot, relative);
            var left = List(leftFolder);
            var right = List(rightFolder);
            folders += 2;
            progress?.OnEntryReviewed?.Invoke(relative, folders);
            foreach (var pair in NameEquivalence.Exact(left, right))
            {
                ct.ThrowIfCancellationRequested();
                var name = (pair.Left ?? pair.Right)!.Value.Name;
                var path = relative.Length == 0 ? name : relative + "/" + name;
                var leftItem = pair.Left is { } l ? ItemRef.FromEntry(Location.FileSystem(leftFolder), l) : null;
                var rightItem = pair.Right is { } r ? ItemRef.FromEntry(Location.FileSystem(rightFolder), r) : null;
                TreeDiffKind kind;
                if (pair.Left is not { } a) kind = TreeDiffKind.RightOnly;
                else if (pair.Right is not { } b) kind = TreeDiffKind.LeftOnly;
                else if (a.IsContainer != b.IsContainer) kind = TreeDiffKind.DifferentKind;
                else if (a.IsContainer)
                {
                    // A linked folder is not walked; real folders on both sides are.
                    if (!a.Has(EntryFlags.Link) && !b.Has(EntryFlags.Link)) pending.Enqueue(path);
                    kind = TreeDiffKind.Same;
                }
                else kind = CompareFiles(a, b, Path.Join(leftFolder, name), Path.Join(rightFolder, name), criteria, tolerance, ct);
                var entry = new TreeDiffEntry(path, kind, leftItem, rightItem);
                if (kind != TreeDiffKind.Same && files is not null)
                    entry = entry with
                    {
                        LeftTree = TreeOf(files, Path.Join(leftFolder, name), pair.Left, ct),
                        LeftContents = ContentsOf(Path.Join(leftFolder, name), pair.Left, ct),
                        RightTree = TreeOf(files, Path.Join(rightFolder, name), pair.Right, ct),
                        RightContents = ContentsOf(Path.Join(rightFolder, name), pair.Right, ct),
                    };
                entries.Add(entry);
            }
        }
        return new TreeCompareResult(entries, true) { FoldersVisited = folders };
    }

    private static TreeDiffKind CompareFiles(EntryData left, EntryData right, string leftPath, string rightPath,
        CompareCriteria criteria, TimeSpan tolerance, CancellationToken ct)
    {
        if (criteria.HasFlag(CompareCriteria.Size) && left.Size != right.Size) return TreeDiffKind.DifferentSize;
        if (criteria.HasFlag(CompareCriteria.Time) && EntryTimes.Compare(left, right, tolerance) is not 0) return TreeDiffKind.DifferentModified;
        if (criteria.HasFlag(CompareCriteria.Content))
        {
            if (left.Size != right.Size) return TreeDiffKind.DifferentSize;
            try
            {
                using var a = new FileContentSource(leftPath);
                using var b = new FileContentSource(rightPath);
                return DirectoryCompare.ContentEqual(a, b, ct) ? TreeDiffKind.Same : TreeDiffKind.DifferentContent;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return TreeDiffKind.Unknown; }
        }
        return TreeDiffKind.Same;
    }

    private static readonly LocalFileSystemProvider Local = new();

    /// <summary>The item's reviewed tree as compared, links as entries; null without an item or when it cannot be captured whole.</summary>
    private static Jobs.ReviewedSourceTree? TreeOf(FileSystem.IFileSystemOperations files, string path, EntryData? item, CancellationToken ct) =>
        item is not null && Jobs.FileTreeReview.Capture(path, files, Local, ct.ThrowIfCancellationRequested, allowLinks: true) is { } tree
            ? new Jobs.ReviewedSourceTree(tree, Local) : null;

    /// <summary>All a (real) folder holds as compared.</summary>
    private static Jobs.FolderContents? ContentsOf(string path, EntryData? item, CancellationToken ct) =>
        item is { IsContainer: true } folder && !folder.Has(EntryFlags.Link) ? Jobs.FolderContents.Read(path, ct, 1_000_000L) : null;

    private static List<EntryData> List(string folder)
    {
        var entries = new List<EntryData>();
        if (!Directory.Exists(folder)) return entries;
        foreach (var info in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = 0 }))
            entries.Add(LocalFileSystemProvider.ToEntry(info));
        return entries;
    }

    private static string Join(string root, string relative) =>
        relative.Length == 0 ? root : Path.Join(root, relative.Replace('/', Path.DirectorySeparatorChar));
}
