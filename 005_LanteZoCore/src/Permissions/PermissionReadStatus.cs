namespace LanteZo.Core.Permissions;

/// <summary>
/// How one part of an object's permissions was read. The routes name the same outcomes in their
/// own words; those names are aliases of the outcome they mean.
/// </summary>
public enum PermissionReadStatus
{
    /// <summary>The part was not asked for.</summary>
    NotRequested,
    Unrequested = NotRequested,
    /// <summary>The part was read and has a value.</summary>
    Present,
    Success = Present,
    Read = Present,
    Available = Present,
    Value = Present,
    Complete = Present,
    Observed = Present,
    /// <summary>The part was read and the object has none (no extended or default ACL).</summary>
    Absent,
    NoExtendedAcl = Absent,
    NotApplicable = Absent,
    /// <summary>This route or file system cannot read the part.</summary>
    Unsupported,
    AuthorityUnsupported,
    /// <summary>The object or its path changed while it was read.</summary>
    Stale,
    Changed = Stale,
    Changing = Stale,
    Conflict = Stale,
    /// <summary>The object is no longer at its name.</summary>
    Gone,
    Missing = Gone,
    NotFound = Gone,
    Shadowed = Gone,
    /// <summary>Only part of the value could be read.</summary>
    Incomplete,
    Partial = Incomplete,
    TooLarge,
    /// <summary>The system refused the read.</summary>
    Denied,
    AccessDenied = Denied,
    Inaccessible,
    IntegrityDenied,
    RequiresPrivilege,
    PrivilegePresent,
    /// <summary>The read failed.</summary>
    Failed,
    Error = Failed,
    Invalid = Failed,
    InternalFailure,
    ReferenceTooDeep,
    ObjectUnavailable,
    Unavailable,
    Offline,
}
