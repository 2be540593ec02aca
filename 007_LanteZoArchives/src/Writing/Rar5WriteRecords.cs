using LanteZo.Archives.Rar;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>A captured input a RAR5 member takes its content from: its grant id, length and SHA-256.</summary>
internal sealed record Rar5InputDescriptor(int Id, long Length, string Sha256);

/// <summary>
/// One member of a strictly read RAR5 archive with its decoded facts: the SHA-256 of its content
/// and of its packed bytes, and the filters its compressed data used.
/// </summary>
internal sealed record Rar5LogicalMember(
    Rar5PhysicalMember Physical,
    string Sha256,
    string PackedSha256,
    Rar5FilterFeatures Filters);

/// <summary>A strictly read RAR5 archive: its framing and its members, in archive order.</summary>
internal sealed record Rar5LogicalCatalog(
    Rar5PhysicalCatalog Physical,
    IReadOnlyList<Rar5LogicalMember> Members);

/// <summary>One member a new RAR5 archive is to hold; a regular file names its captured input.</summary>
internal sealed record Rar5WriteEntry(
    string Name,
    ArchiveMemberType Type,
    int Mode,
    ArchiveTimestamp Modified,
    int? InputId = null);

/// <summary>A member as written, with the content facts its encoding gave.</summary>
internal sealed record Rar5WrittenMember(Rar5WriteEntry Entry, Rar5EncodedContent Content);

/// <summary>What Rar5ArchiveWriter wrote: its members in order and the stage's byte count.</summary>
internal sealed record Rar5WriteManifest(
    IReadOnlyList<Rar5WrittenMember> Members,
    long PhysicalBytes,
    bool Encrypted,
    bool HiddenNames);
