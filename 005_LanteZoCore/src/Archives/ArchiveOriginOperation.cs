namespace LanteZo.Core.Archives;

/// <summary>The archive operation an origin-evidence scope covers.</summary>
public enum ArchiveOriginOperation
{
    Create,
    Update,
    ReplaceUpdate,
    CreateFromFile,
    CreateAtomic,
    ContentUpdate,
}
