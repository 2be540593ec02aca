namespace LanteZo.Core.FileSystem;

/// <summary>
/// One security principal as its authority names it: a numeric Unix ID, a Windows SID or a
/// Darwin UUID. Authority is the id of the machine or server that returned it.
/// </summary>
public readonly record struct Principal(PrincipalKind Kind, string Id, string Authority)
{
    /// <summary>The raw identifier shown when no name is known.</summary>
    public string DisplayId => Id;
}

/// <summary>The namespace a principal's Id belongs to.</summary>
public enum PrincipalKind
{
    /// <summary>A numeric Unix user ID (a Windows ACL row keeps its SID text under the same kind).</summary>
    UnixUser,
    User = UnixUser,
    /// <summary>A numeric Unix group ID.</summary>
    UnixGroup,
    Group = UnixGroup,
    /// <summary>A Windows security identifier.</summary>
    Sid,
    Account = Sid,
    /// <summary>The Windows "Everyone" well-known group.</summary>
    Everyone,
    /// <summary>A Darwin user or group UUID.</summary>
    DarwinUuid,
    Darwin = DarwinUuid,
}
