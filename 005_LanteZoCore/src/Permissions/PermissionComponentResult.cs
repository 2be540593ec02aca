/*
 * Holds one section's outcome within a permission result: its verdict, its digests and any native
 * error code.
 */
namespace LanteZo.Core.Permissions;

public sealed record PermissionComponentResult(
    PermissionSections Section,
    PermissionVerdict Verdict,
    string NativeCall,
    PermissionVerification Verification,
    string BeforeDigest,
    string ExpectedDigest,
    string ObservedDigest,
    int? NativeError,
    string Detail);
