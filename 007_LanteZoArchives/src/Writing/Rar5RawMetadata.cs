using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>A RAR5 file-time record as read: its flags and the times it carries.</summary>
internal sealed record Rar5RawTimes(
    ulong Flags,
    ArchiveTimestamp? Modified,
    ArchiveTimestamp? Created,
    ArchiveTimestamp? Accessed);

/// <summary>A RAR5 Unix owner record as read: its flags, the native names and the numeric ids.</summary>
internal sealed record Rar5RawOwner(
    ulong Flags,
    byte[]? UserName,
    byte[]? GroupName,
    ulong? UserId,
    ulong? GroupId);
