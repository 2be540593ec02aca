/*
 * Declares the contract for a bound permission change: read current permissions, apply a delta,
 * and read back the result. It also holds the record describing how an apply ended and an IO
 * exception for binding conflicts.
 */
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal interface IBoundPermissionMutation : IDisposable
{
    PermissionSnapshot CheckCurrent(PermissionSections sections, CancellationToken cancellation);
    PermissionMutationReturn Apply(PermissionDelta change);
    /// <summary>
    /// This default overload ignores the token and calls the uncancellable Apply, so an
    /// implementation must override it to honor cancellation.
    /// </summary>
    PermissionMutationReturn Apply(PermissionDelta change, CancellationToken cancellation)
        => Apply(change);

    PermissionReadBack Observe(PermissionSections sections);
}

internal sealed record PermissionMutationReturn(
    int? NativeError = null,
    bool RejectedBeforeChange = false,
    bool BindingConflict = false,
    string? Detail = null,
    bool CanceledBeforeChange = false,
    bool FailedWithoutDispatch = false);

internal sealed class PermissionBindingConflictException(string message) : System.IO.IOException(message);
