/*
 * Models one captured node that links to its parent. The root selector, slash-joined native path
 * and depth are derived once in the constructor.
 */
using System.Buffers;

namespace LanteZo.Core.Archives;

/// <summary>A selected file or directory with its fixed one-based selector and expected kind.</summary>
internal sealed class ArchiveSelectionNode
{
    public ArchiveSelectionNode(ArchiveSelectionNode? parent, ArchiveSelectionEntry entry,
        string memberName, int rootSelector = 0)
    {
        Parent = parent;
        Entry = entry;
        MemberName = memberName;
        // Children always inherit the parent's selector; the argument applies only to roots.
        RootSelector = parent?.RootSelector ?? rootSelector;
        // For a root "a" with child "b", the path is "a/b".
        NativeRelativePath = parent is null ? entry.Leaf : parent.NativeRelativePath + "/" + entry.Leaf;
        // Roots have depth 1, and each child adds one.
        Depth = (parent?.Depth ?? 0) + 1;
    }

    internal ArchiveSelectionNode? Parent { get; }
    internal ArchiveSelectionEntry Entry { get; }
    internal string MemberName { get; }
    internal int RootSelector { get; }
    internal string NativeRelativePath { get; }
    internal int Depth { get; }
}
