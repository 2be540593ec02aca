namespace LanteZo.Core.Archives;

/// <summary>
/// The archive operation an origin-evidence scope covers: a new archive or an update of a
/// reviewed one. The files name the same two operations from several sides, so the other names
/// stand for these two (a scope's header carries the value, which writer and reader must share).
/// </summary>
public enum ArchiveOriginOperation
{
    Create,
    Update,
    /// <summary>The preparation journal's name for <see cref="Create"/>.</summary>
    CreateAtomic = Create,
    /// <summary>The new-file publication's name for <see cref="Create"/>.</summary>
    CreateFromFile = Create,
    /// <summary>The preparation journal's name for <see cref="Update"/>.</summary>
    ReplaceUpdate = Update,
    /// <summary>The content update's name for <see cref="Update"/>.</summary>
    ContentUpdate = Update,
}
