/*
 * Immutable records for writing entries: one entry's name, type, timestamps and mode, that entry
 * paired with its encoded content, and a manifest of written members with their physical byte
 * total and header flags.
 */
using System.Collections.Generic;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed record SevenZipWriteEntry(
    string Name,
    ArchiveMemberType Type,
    ArchiveTimestamp Modified,
    int Mode,
    int? InputId = null,
    ArchiveTimestamp? Created = null,
    ArchiveTimestamp? Accessed = null);

internal sealed record SevenZipWrittenMember(
    SevenZipWriteEntry Entry,
    SevenZipEncodedContent Content);

/// <summary>
/// Header mode defaults to Raw, and encryption and hidden names default to off, when a caller omits
/// them.
/// </summary>
internal sealed record SevenZipWriteManifest(
    IReadOnlyList<SevenZipWrittenMember> Members,
    long PhysicalBytes,
    SevenZipHeaderMode HeaderMode = SevenZipHeaderMode.Raw,
    bool Encrypted = false,
    bool HiddenNames = false);
