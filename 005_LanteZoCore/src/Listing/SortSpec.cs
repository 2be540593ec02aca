namespace LanteZo.Core.Listing;

/// <summary>The immutable ordering for one visible-list build, decoupled from any
/// UI. The orderer reads only these flags, so the sort field picker can grow
/// without reworking the comparer pipeline. <see cref="DirectoriesFirst"/> and
/// <see cref="Natural"/> are the inverses of their stored counterparts and exist
/// only to keep call sites reading as the feature states them.</summary>
public readonly record struct SortSpec(
    SortField Field = SortField.Name,
    bool Descending = false,
    bool MixDirectories = false,
    bool Ordinal = false)
{
    /// <summary>
    /// The stored flags default to false, which means directories first and natural ordering; these
    /// properties state the same thing positively.
    /// </summary>
    public bool DirectoriesFirst => !MixDirectories;
    public bool Natural => !Ordinal;

    /// <summary>Stable column identity for custom sort. Populated only out of
    /// band by the display store and only for <see cref="SortField.Custom"/>; every
    /// built-in field ignores it, so the record that governs persistence and the
    /// build cache gains no per-column state for the common sorts.</summary>
    public string? MetadataId { get; init; }
}
