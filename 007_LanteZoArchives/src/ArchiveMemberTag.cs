using LanteZo.Core.Archives;

namespace LanteZo.Archives;

/// <summary>
/// What the archive provider attaches to a listed member: the reader's index for it, its
/// duplicate ordinal, the listing revision and source evidence, and why it cannot be changed here
/// (null when it can).
/// </summary>
public sealed record ArchiveMemberTag(int Index, int DuplicateOrdinal, bool Encrypted, string? Details)
    : IArchiveMemberRevision, IArchiveSourceEvidence
{
    public string ArchiveRevision { get; init; } = null!;

    public string ArchiveMutationProblem { get; init; } = null!;

    public string ArchiveSourceToken { get; init; } = null!;

    public string ArchiveSourceIdentity { get; init; } = null!;
}
