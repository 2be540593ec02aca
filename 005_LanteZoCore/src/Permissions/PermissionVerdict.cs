namespace LanteZo.Core.Permissions;

/// <summary>The reviewed outcome of one permission change on one object.</summary>
public enum PermissionVerdict
{
    Unattempted,
    Pending,
    Verified,
    AlreadyMatching,
    Applied,
    AppliedAndSufficient,
    AppliedWithFolderDrift,
    Unverified,
    Partial,
    FailedBeforeChange,
    StaleBeforeChange,
    Failed,
    Denied,
    Conflict,
    Uncertain,
    Skipped,
}
