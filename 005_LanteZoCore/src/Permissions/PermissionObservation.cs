namespace LanteZo.Core.Permissions;
/// <summary>
/// One observed securable value.
/// </summary>
public sealed record PermissionObservation<T>(
    PermissionReadStatus Status,
    string Source,
    DateTimeOffset ObservedAt,
    T? Value = null,
    string? Reason = null,
    int? NativeError = null) where T : struct;
