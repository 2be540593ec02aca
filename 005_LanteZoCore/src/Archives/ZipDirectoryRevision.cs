namespace LanteZo.Core.Archives;

/// <summary>
/// Both values are constructor-required here, unlike ZipMemberTag's optional init-only
/// counterparts.
/// </summary>
public sealed record ZipDirectoryRevision(
    string ArchiveRevision,
    string ArchiveMutationProblem) : IArchiveMemberRevision;
