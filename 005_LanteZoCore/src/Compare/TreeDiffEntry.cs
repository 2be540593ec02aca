using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

/// <summary>How one path differs between two compared trees.</summary>
public enum TreeDiffKind
{
    Same,
    LeftOnly,
    RightOnly,
    DifferentSize,
    DifferentModified,
    DifferentContent,
    /// <summary>A file on one side and a folder on the other.</summary>
    DifferentKind,
    /// <summary>Neither equal nor different could be decided (content unreadable).</summary>
    Unknown,
}

/// <summary>
/// One path of a tree comparison, relative to both roots ('/' separated), with the item each side
/// has there; a side without the path has none.
/// </summary>
public sealed record TreeDiffEntry(string RelativePath, TreeDiffKind Kind, ItemRef? Left, ItemRef? Right)
{
    /// <summary>True when the path is a folder on the side (or sides) that have it.</summary>
    public bool IsFolder => (Left ?? Right)?.IsContainer == true;

    public string Name => RelativePath[(RelativePath.LastIndexOf('/') + 1)..];

    public bool IsDifference => Kind != TreeDiffKind.Same;

    /// <summary>What the left item was as compared (a difference only): its reviewed tree, and a folder's contents.</summary>
    public Jobs.ReviewedSourceTree? LeftTree { get; init; }
    public Jobs.FolderContents? LeftContents { get; init; }

    /// <summary>What the right item was as compared (a difference only).</summary>
    public Jobs.ReviewedSourceTree? RightTree { get; init; }
    public Jobs.FolderContents? RightContents { get; init; }
}

/// <summary>A tree comparison: every path that differs (and every equal one), and whether the walk finished.</summary>
public sealed record TreeCompareResult(IReadOnlyList<TreeDiffEntry> Entries, bool Complete)
{
    /// <summary>How many folders the walk read on both sides together.</summary>
    public long FoldersVisited { get; init; }

    public int Differences => Entries.Count(entry => entry.Kind != TreeDiffKind.Same);
}
