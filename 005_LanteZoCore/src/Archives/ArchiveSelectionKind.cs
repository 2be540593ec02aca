namespace LanteZo.Core.Archives;

/// <summary>The kind of one captured local selection entry.</summary>
public enum ArchiveSelectionKind
{
    File,
    Directory,
    Link,
    ReparsePoint,
    Other,
    Unsupported = Other,
}
