namespace LanteZo.Core.Archives;

/// <summary>A selection tree that knows the full local paths it was opened for.</summary>
internal interface IArchiveSelectionSpecification
{
    IReadOnlyList<ArchiveSelectionSource> Sources { get; }
}
