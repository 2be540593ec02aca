namespace LanteZo.Core.Archives;

/// <summary>
/// One requested change to an archive: the member it names, the local source that supplies new
/// content, the new name of a rename, and which occurrence of a repeated name it means.
/// </summary>
public sealed record ArchiveChange(
    ArchiveChangeKind Kind,
    string MemberPath,
    string? SourcePath,
    string? NewMemberPath = null,
    int? Ordinal = null);
