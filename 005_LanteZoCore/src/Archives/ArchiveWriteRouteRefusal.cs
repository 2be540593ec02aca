namespace LanteZo.Core.Archives;

/// <summary>Why no qualified write route covers a format here.</summary>
public enum ArchiveWriteRouteRefusal
{
    None,
    RuntimeNotQualified,
    FormatNotQualified,
    FileSystemNotQualified,
}
