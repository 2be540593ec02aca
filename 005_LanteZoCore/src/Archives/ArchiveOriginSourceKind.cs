namespace LanteZo.Core.Archives;

/// <summary>The kind of object whose origin an evidence record carries.</summary>
public enum ArchiveOriginSourceKind
{
    File,
    Directory,
    OriginalArchive,
    Original = OriginalArchive,
}
