using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

internal static partial class WindowsPermissionAuditPatch
{
    /// <summary>
    /// An entry LanteZo edits on a file: an explicit SYSTEM_AUDIT ACE (type 2) for a known principal
    /// and mask, auditing success or failure, neither inherited (0x10) nor carrying inheritance
    /// flags (object, container, no-propagate, inherit-only), which a file cannot pass on.
    /// </summary>
    internal static bool CanEditFileEntry(WindowsAuditAce entry)
        => entry.Type == 2 && entry.Principal is not null && entry.Mask is { } mask && mask != 0
           && (entry.Flags & 0x1F) == 0 && (entry.AuditsSuccess || entry.AuditsFailure);
}
