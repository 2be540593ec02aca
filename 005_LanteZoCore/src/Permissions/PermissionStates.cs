namespace LanteZo.Core.Permissions;

/// <summary>Whether a section can be inspected or changed on an object.</summary>
public enum PermissionAvailability
{
    Available,
    ReadOnly,
    NotQualified,
    Unsupported,
    Unavailable,
    Stale,
    Denied,
}

/// <summary>What a permission capability offers: reading a section or changing it.</summary>
public enum PermissionAction
{
    Inspect,
    Change,
}

/// <summary>How a change was read back after its native call.</summary>
public enum PermissionVerification
{
    /// <summary>No call was dispatched.</summary>
    NotAttempted,
    SameObject,
    ServerPath,
    Verified,
    PossiblyChanged,
    Unavailable,
    Unknown,
}

/// <summary>The permission model an object's snapshot was read under.</summary>
public enum PermissionModel
{
    Unknown,
    /// <summary>POSIX modes with POSIX ACLs.</summary>
    PosixAcl,
    Posix = PosixAcl,
    /// <summary>POSIX modes alone: the mount has ACLs disabled.</summary>
    UnixMode,
    PosixAclDisabled = UnixMode,
    DarwinAcl,
    Windows,
    Projected,
}

/// <summary>How a Darwin object is bound for a change: not at all, by its descriptor or by parent and name.</summary>
public enum DarwinBindingRoute
{
    None,
    NotDarwin = None,
    Descriptor,
    ParentRelative,
}

/// <summary>How a mount presents ownership and modes: as stored, translated by a client, or made up.</summary>
public enum PermissionMountPresentation
{
    Native,
    Translated,
    Synthetic,
    Unidentified,
    Conflicted,
}

/// <summary>Which POSIX ACL class decides the current user's access.</summary>
public enum PosixAccessClass
{
    Owner,
    NamedUser,
    MatchingGroup,
    NamedGroup,
    IncompleteGroups,
    Other,
}

/// <summary>Windows security-descriptor control bits (SE_xxx) that concern the DACL, read from <see cref="WindowsAclControl.Flags"/>.</summary>
public static class WindowsAclControlFlags
{
    public const ushort DaclPresent = 0x0004;
    public const ushort DaclDefaulted = 0x0008;
    public const ushort DaclAutoInheritRequired = 0x0100;
    public const ushort DaclAutoInherited = 0x0400;
    public const ushort DaclProtected = 0x1000;
    public const ushort SelfRelative = 0x8000;
}
