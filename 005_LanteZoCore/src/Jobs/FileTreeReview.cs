/*
 * Walks a subtree depth-first with an explicit stack and records each path's captured version
 * plus, for files, reviewed content, within item, depth and byte limits. Any limit breach, failed
 * capture or observed change returns null instead of a partial tree. Matches repeats the walk with
 * the recorded items as expectations and compares the results, and the item, children and subtree
 * helpers check narrower parts against the record. An optional Spend object accumulates work done,
 * including work on captures that later fail.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using System.IO;

namespace LanteZo.Core.Jobs;

/// <summary>A bounded candidate-commit preimage for one normalized subtree.</summary>
public sealed record FileTreeReview(string Root, IReadOnlyList<FileTreeReview.Item> Items, bool AllowLinks, bool BindByIdentity = false)
{
    /// <summary>
    /// Directories, links and items recorded without content add zero.
    /// </summary>
    public long Bytes => Items.Sum(i => i.Content?.Length ?? 0);

    /// <summary>Captures enumerable children before hashing the content they name.</summary>
    public static FileTreeReview? Capture(
        string root,
        IFileSystemOperations files,
        ResourceProvider provider,
        Action? check = null,
        long byteLimit = 64L * 1024 * 1024,
        int itemLimit = 1000,
        bool allowLinks = false,
        bool bindByIdentity = false,
        Spend? spend = null) =>
        Capture(root, files, provider, check, byteLimit, itemLimit, allowLinks, bindByIdentity, null, spend);

    /// <summary>
    /// When expected is non-null, every visited path must already be recorded with an equal
    /// Version, so a new path or a changed version fails the re-capture.
    /// </summary>
    private static FileTreeReview? Capture(
        string root,
        IFileSystemOperations files,
        ResourceProvider provider,
        Action? check,
        long byteLimit,
        int itemLimit,
        bool allowLinks,
        bool bindByIdentity,
        IReadOnlyDictionary<string, Item>? expected,
        Spend? spend = null)
    {
        // The root itself counts as one item, so a zero item limit can never succeed.
        if (itemLimit <= 0 || byteLimit < 0) return null;
        try
        {
            var items = new List<Item>();
            var pending = new Stack<(string Path, int Depth)>();
            pending.Push((root, 0));
            // Each file's review is capped by what remains: with a 64 MiB limit and a 40 MiB first
            // file, the rest of the tree may use only 24 MiB.
            var remaining = byteLimit;
            while (pending.TryPop(out var entry))
            {
                var (path, depth) = entry;
                check?.Invoke();
                // Reaching the item limit before handling another entry means the tree is too
                // large; nesting deeper than 128 levels is rejected too.
                if (items.Count == itemLimit || depth > 128) return null;
                var version = SourcePathReview.Capture(path, files, check);
                if (spend is not null) spend.Items++;
                if (version is null) return null;
                if (expected is not null && (!expected.TryGetValue(path, out var prior) || prior.Version != version)) return null;
                var reparse = (version.Info.Attributes & FileAttributes.ReparsePoint) != 0;
                // Outside identity binding, any reparse point is treated as a link.
                var link = version.Info.IsLink || (reparse && !bindByIdentity);
                if (link && !allowLinks) return null;
                JournalRecovery.StagedFileReview? content = null;
                if (version.Info.IsDirectory && !link)
                {
                    foreach (var child in Directory.EnumerateFileSystemEntries(path))
                    {
                        check?.Invoke();
                        // Counts finished items, queued entries and this child together, so the
                        // enumeration stops before the stack can outgrow the limit.
                        if (items.Count + pending.Count + 1 >= itemLimit) return null;
                        pending.Push((child, depth + 1));
                    }
                }
                else if (!link && (!bindByIdentity || version.Identity is null || (!reparse && version.Info.Size <= remaining)))
                {
                    content = JournalRecovery.ReviewStagedFile(path, provider, check, remaining);
                    // The charge is made even when review fails, falling back to the file's size
                    // clamped between zero and the remaining budget.
                    if (spend is not null) spend.Bytes += content?.Length ?? Math.Min(remaining, Math.Max(0L, version.Info.Size));
                    if (content is null) return null;
                    remaining -= content.Length;
                }
                // Re-checking the version after the read makes a change during hashing fail the
                // capture.
                if (!version.Matches(path, files, check)) return null;
                items.Add(new Item(path, version, content));
            }
            // Ordinal sorting removes stack order, so Matches can compare sequences directly.
            return new FileTreeReview(root, items.OrderBy(i => i.Path, StringComparer.Ordinal).ToArray(), allowLinks, bindByIdentity);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    public bool Matches(IFileSystemOperations files, ResourceProvider provider, Action? check = null)
    {
        var expected = Items.ToDictionary(i => i.Path, StringComparer.Ordinal);
        // Uses the default limits, whatever limits the original capture used.
        var captured = Capture(Root, files, provider, check, 64L * 1024 * 1024, 1000, AllowLinks, BindByIdentity, expected);
        return captured is not null && captured.Items.SequenceEqual(Items);
    }

    internal Item? FindItem(string path) => Items.FirstOrDefault(i => PathUtil.SafetyComparer.Equals(i.Path, path));

    internal bool MatchesItem(string path, IFileSystemOperations files, ResourceProvider provider, Action? check)
    {
        var item = FindItem(path);
        if (item is null || !item.Version.Matches(path, files, check)) return false;
        var content = item.Content;
        // Re-reads with the recorded length as cap, and checks the version before and after so a
        // change around the read is caught.
        if (content is not null && JournalRecovery.ReviewStagedFile(path, provider, check, content.Length) != content) return false;
        return item.Version.Matches(path, files, check);
    }

    internal bool MatchesChildren(string directory, IReadOnlyList<FileSystemItemInfo> children)
    {
        // Selects recorded paths whose parent is directory; the listing must match that set
        // exactly in size and membership.
        var expected = Items.Where(i => PathUtil.SafetyComparer.Equals(Path.GetDirectoryName(i.Path), directory)).Select(i => i.Path).ToHashSet(PathUtil.SafetyComparer);
        return expected.Count == children.Count && children.All(i => expected.Contains(i.Path));
    }

    internal bool MatchesSubtree(string path, IFileSystemOperations files, ResourceProvider provider, Action? check)
    {
        // The subtree root must itself be recorded, and the filtered items are then re-matched as
        // a tree rooted at path.
        var items = Items.Where(i => PathUtil.IsSameOrUnder(i.Path, path)).ToArray();
        return items.Any(i => PathUtil.SafetyComparer.Equals(i.Path, path)) &&
            new FileTreeReview(path, items, AllowLinks, BindByIdentity).Matches(files, provider, check);
    }

    /// <summary>Withheld-content accounting for indivisible review/apply work units.</summary>
    public sealed class Spend
    {
        /// <summary>
        /// Incremented for every captured path, before that capture is known to succeed.
        /// </summary>
        public int Items { get; internal set; }
        public long Bytes { get; internal set; }
    }

    /// <summary>
    /// Content is null for directories, links and identity-bound files whose bytes were not read.
    /// </summary>
    public sealed record Item(string Path, SourcePathReview Version, JournalRecovery.StagedFileReview? Content);
}
