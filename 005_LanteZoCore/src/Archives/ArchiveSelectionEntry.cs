namespace LanteZo.Core.Archives;

/// <summary>One native entry of a local selection: its leaf name, its kind and its object identity.</summary>
internal sealed record ArchiveSelectionEntry(string Leaf, ArchiveSelectionKind Kind, string Identity);
