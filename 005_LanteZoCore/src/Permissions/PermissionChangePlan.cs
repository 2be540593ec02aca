using System.Collections.Immutable;

namespace LanteZo.Core.Permissions;

/// <summary>Staged permission change planned against an expected snapshot.</summary>
internal sealed record PermissionChangePlan(
    PermissionSnapshot Expected,
    ImmutableArray<PermissionChangeStage> Stages,
    bool NeedsSetIdConsent);
