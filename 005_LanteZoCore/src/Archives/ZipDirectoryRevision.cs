namespace LanteZo.Core.Archives;

/// <summary>
/// Both revision values are constructor-required here, unlike ZipMemberTag's optional init-only
/// counterparts; the source evidence is set as ZipMemberTag's is.
/// </summary>
public sealed record ZipDirectoryRevision(
    string ArchiveRevision,
    string ArchiveMutationProblem) : IArchiveMemberRevision, IArchiveSourceEvidence
{
    public string ArchiveSourceToken { get; init; }

    public string ArchiveSourceIdentity { get; init; }
}
