namespace LanteZo.Core.Permissions;

/// <summary>Reads the permissions of one object for review; the platform services implement it.</summary>
public interface IPermissionService
{
    PermissionInspection Inspect(PermissionSubject subject, PermissionSections sections, CancellationToken cancellationToken);
}

/// <summary>
/// A bound review of one POSIX mode change: captured, prepared against the held object, then
/// submitted as a job. Dispose releases whatever is still held.
/// </summary>
public interface IUnixModeChangeReview : IDisposable
{
    PermissionSnapshot Snapshot { get; }
    string? Refusal { get; }
    ushort? CurrentMode { get; }
    ushort? ExpectedMode { get; }
    bool IsPrepared { get; }
    string NativeCall { get; }
    string BindingNotice { get; }
    ushort Prepare(ushort bits, CancellationToken cancellation);
    Jobs.Job Submit(Jobs.JobManager jobs, Action<Jobs.Job>? register = null);
}
