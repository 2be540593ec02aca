using System.Collections.Immutable;
using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

internal sealed partial class WindowsPermissionService
{
    private sealed partial class ResetMutation
    {
        // The target mutation and the inheritance sources reviewed with it.
        private readonly IBoundPermissionMutation _target = target;
        private readonly ImmutableArray<ReviewedPermissionTreeSource> _sources = sources;
    }
}
