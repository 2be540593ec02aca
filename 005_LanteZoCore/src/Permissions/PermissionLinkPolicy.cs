namespace LanteZo.Core.Permissions;

/// <summary>
/// How a permission subject treats a final link. Every reviewed route acts on the named object
/// itself and never follows a final link; the other names spell that same policy.
/// </summary>
public enum PermissionLinkPolicy
{
    NoFollow,
    DoNotFollow = NoFollow,
    AffectLink = NoFollow,
    Exact = NoFollow,
    None = NoFollow,
    Inspect = NoFollow,
    RecordedLink = NoFollow,
    /// <summary>A final link may be resolved by the platform (Windows recovery reads).</summary>
    Allow,
    /// <summary>The policy the object was read under is not known.</summary>
    Unknown,
}
