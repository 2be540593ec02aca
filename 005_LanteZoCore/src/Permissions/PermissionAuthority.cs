namespace LanteZo.Core.Permissions;

/// <summary>Kind of authority domain that gives a mode or owner number meaning.</summary>
public enum PermissionAuthorityKind
{
    /// <summary>
    /// POSIX is value zero, so default(PermissionAuthorityKind) reads as POSIX.
    /// </summary>
    POSIX,
    AppleFilesystem,
    NISPlus,
    /// <summary>The machine LanteZo runs on; names of its principals are looked up here.</summary>
    Local,
    ActiveMachine = Local,
    RemoteSession,
    WindowsSmbShare,
}

/// <summary>The authority namespace that gives a numeric mode and owner their meaning.</summary>
public sealed record PermissionAuthority(PermissionAuthorityKind Kind, string Id, long Generation = 0);
