/*
 * Groups the section results for the item at one source index under a single overall verdict.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Permissions;

public sealed record PermissionResult(
    int SourceIndex,
    PermissionIdentity Identity,
    PermissionVerdict Verdict,
    ImmutableArray<PermissionComponentResult> Components,
    string? Detail = null);
