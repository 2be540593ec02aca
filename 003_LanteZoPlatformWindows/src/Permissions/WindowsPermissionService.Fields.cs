using System.Collections.Immutable;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

internal sealed partial class WindowsPermissionService
{
    private sealed partial class AuthorizedFileMutation
    {
        // The reviewed state the constructor binds: the snapshot, its pin, the delta and sections,
        // the elevated change, the owner token stamp, and the helper's portable flag, exchange
        // root and owner window.
        private readonly PermissionSnapshot blo;
        private readonly WindowsInspectionPin blp;
        private readonly PermissionDelta blq;
        private readonly PermissionSections blr;
        private readonly ElevatedFileSecurityChange bls;
        private readonly WindowsPermissionToken.Stamp? blt;
        private readonly bool blu;
        private readonly string blv;
        private readonly nint blw;
    }

    private sealed partial class ResetMutation
    {
        // The target mutation and the inheritance sources reviewed with it.
        private readonly IBoundPermissionMutation bob = target;
        private readonly ImmutableArray<ReviewedPermissionTreeSource> boc = sources;
    }
}
