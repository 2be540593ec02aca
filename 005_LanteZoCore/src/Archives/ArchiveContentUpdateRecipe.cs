namespace LanteZo.Core.Archives;

/// <summary>How a content update replaces the archive bytes.</summary>
public enum ArchiveContentUpdateRecipe
{
    WindowsNtfsTransactionalData,
}
