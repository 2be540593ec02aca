/*
 * Record describing one zip entry by name, index, size, CRC, encryption and duplicate ordinal,
 * with optional init-only revision and source values.
 */
namespace LanteZo.Core.Archives;

public sealed record ZipMemberTag(
    string FullName,
    int EntryIndex,
    long CompressedSize,
    uint Crc,
    bool Encrypted,
    int DuplicateOrdinal,
    string UnsafeReason) : IArchiveMemberRevision, IArchiveSourceEvidence
{
    /// <summary>
    /// Null unless set in an object initializer.
    /// </summary>
    public string ArchiveRevision { get; init; }

    public string ArchiveMutationProblem { get; init; }

    public string ArchiveSourceToken { get; init; }

    public string ArchiveSourceIdentity { get; init; }
}
