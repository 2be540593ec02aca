using System.Linq;
using System.Collections.Immutable;
using System;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;

namespace LanteZo.Core.Permissions;

/// <summary>Immutable reviewed row within a permission tree.</summary>
/// <param name="Subject">Reviewed subject.</param>
/// <param name="Before">Captured mode.</param>
/// <param name="After">Reviewed mode.</param>
/// <param name="LinkCount">Captured hard-link count.</param>
/// <param name="Access">Captured access ACL.</param>
internal sealed record PermissionTreeRow(
    PermissionSubject Subject,
    ushort Before,
    ushort After,
    uint? LinkCount,
    PosixAcl Access)
{
    /// <summary>Gets the captured inherited ACL preimage; a default array denotes a skipped ACL leg.</summary>
    internal ImmutableArray<PosixAclEntry> ResetBefore { get; init; }
    /// <summary>Gets the reviewed inherited ACL postimage.</summary>
    internal ImmutableArray<PosixAclEntry> ResetAfter { get; init; }
    /// <summary>Gets the captured link-specific Darwin ACL snapshot.</summary>
    internal DarwinAcl? DarwinBefore { get; init; }
    /// <summary>Gets the reviewed link-specific Darwin ACL snapshot.</summary>
    internal DarwinAcl? DarwinAfter { get; init; }
    /// <summary>
    /// A row is changed if the mode differs, or the captured inherited ACL differs from its
    /// postimage (a default preimage is a skipped leg, so its postimage is ignored), or a Darwin
    /// ACL appears or disappears, or both Darwin ACLs exist with different security bytes.
    /// </summary>
    internal bool Changed =>
        Before != After
        || !ResetBefore.IsDefault && !ResetBefore.SequenceEqual(ResetAfter)
        || (DarwinBefore is null) != (DarwinAfter is null)
        || DarwinBefore is not null && DarwinAfter is not null
            && !DarwinBefore.FileSecurity.AsSpan().SequenceEqual(DarwinAfter.FileSecurity.AsSpan());
}

/// <summary>Shared tree review consumed by every caller.</summary>
internal sealed record PermissionTreeReview(
    ReviewedPermissionOperation Operation,
    ImmutableArray<PermissionTreeRow> Rows,
    ImmutableArray<PosixAclEntry> Template = default)
{
    /// <summary>Gets the Darwin ACL template.</summary>
    internal DarwinAcl? DarwinTemplate { get; init; }
}
