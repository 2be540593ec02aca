/*
 * Captures the permission state of one local regular file or folder on macOS and stages one
 * reviewed change to it. Both entry points build the same non-following PermissionSubject, bound
 * to an expected file identity, and have DarwinPermissionService inspect it. The plain capture
 * returns only the snapshot and disposes the inspection. The review keeps the inspection until a
 * single Prepare or PrepareAcl call hands it to the service and releases it. Submit then consumes
 * the prepared operation once, and Dispose releases whatever is still held.
 */
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

public static class DarwinAclInspection
{
    public static PermissionSnapshot Capture(Resources.ItemRef source, FileIdentity expectedObject, CancellationToken cancellation)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Darwin ACL inspection requires macOS.");
        var path = source.FileSystemPath ?? throw new NotSupportedException("Select a local file or folder.");
        // Only files and directories that are not links qualify, and the subject below also uses
        // DoNotFollow, so a symbolic link is never the target.
        if (source.Kind is not (Resources.EntryKind.File or Resources.EntryKind.Directory) ||
            source.Flags.HasFlag(Resources.EntryFlags.Link)) throw new NotSupportedException("Select a regular local file or folder; a symbolic link is not an ACL target.");
        var probe = new PermissionSubject(source.Parent, path, path,
            new PermissionAuthority(PermissionAuthorityKind.Local, "local", 0),
            source.Kind == Resources.EntryKind.Directory ? PermissionObjectKind.Directory : PermissionObjectKind.File,
            PermissionLinkPolicy.DoNotFollow, ExpectedObject: expectedObject);
        // The inspection is disposed when this method returns, so only the snapshot outlives it.
        // Defaults and Inheritance are not requested here, unlike in the review capture.
        using var inspection = new DarwinPermissionService().Inspect(probe,
            PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode | PermissionSections.Access |
            PermissionSections.Flags, cancellation);
        return inspection.Snapshot;
    }
}

/// <summary>Places and verifies the exact POSIX mode bits of one selected object.</summary>
public sealed class DarwinModeChangeReview : IUnixModeChangeReview
{
    /// <summary>
    /// Owned inspection. It becomes null once a prepare succeeds or Dispose runs, and a null value
    /// makes both prepare methods throw ObjectDisposedException.
    /// </summary>
    private PermissionInspection? _inspection;
    /// <summary>
    /// Holds at most one prepared operation. A non-null value blocks any further prepare, and
    /// Submit or Dispose takes it atomically.
    /// </summary>
    private ReviewedPermissionOperation? _prepared;
    private readonly Resources.ItemRef _source;

    private DarwinModeChangeReview(Resources.ItemRef source, PermissionInspection inspection)
    {
        _source = source;
        _inspection = inspection;
        Snapshot = inspection.Snapshot;
        // Computed once from the snapshot. A non-null refusal makes both prepare methods throw
        // NotSupportedException with that text.
        Refusal = DarwinPermissionService.ModeRefusal(Snapshot);
    }

    public PermissionSnapshot Snapshot { get; }
    public string? Refusal { get; }
    /// <summary>The observed ordinary permission bits.</summary>
    public ushort? CurrentMode => Snapshot.Mode.Value;
    /// <summary>The requested bits, available only after a successful Prepare.</summary>
    public ushort? ExpectedMode { get; private set; }
    public bool IsPrepared => _prepared is not null;
    /// <summary>
    /// Any route other than Descriptor, including a snapshot with no binding, is described as the
    /// parent-and-name call.
    /// </summary>
    public string NativeCall => Snapshot.Binding?.DarwinRoute == DarwinBindingRoute.Descriptor
        ? "fchmod on the retained descriptor"
        : "fchmodat on the checked parent and name";
    public string BindingNotice => Snapshot.Binding?.DarwinRoute == DarwinBindingRoute.Descriptor
        ? "LanteZo keeps the selected object open. If its name changes during the call, the result identifies the original object."
        : "Another process running as you or root can replace the entry during a call. A replacement restored before verification may go unreported.";

    public static DarwinModeChangeReview Capture(Resources.ItemRef source, FileIdentity expectedObject,
        bool qualifyParentWrites, bool qualifyDescriptorWrites, CancellationToken cancellation)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("Bound Darwin mode changes require macOS.");
        var path = source.FileSystemPath ?? throw new NotSupportedException("Select a local file or folder.");
        if (source.Kind is not (Resources.EntryKind.File or Resources.EntryKind.Directory) ||
            source.Flags.HasFlag(Resources.EntryFlags.Link)) throw new NotSupportedException("Select a regular local file or folder; a symbolic link is not a mode target.");
        var probe = new PermissionSubject(source.Parent, path, path,
            new PermissionAuthority(PermissionAuthorityKind.Local, "local", 0),
            source.Kind == Resources.EntryKind.Directory ? PermissionObjectKind.Directory : PermissionObjectKind.File,
            PermissionLinkPolicy.DoNotFollow, ExpectedObject: expectedObject);
        var inspection = new DarwinPermissionService(qualifyParentWrites, qualifyDescriptorWrites).Inspect(probe,
            PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode | PermissionSections.Access |
            PermissionSections.Defaults | PermissionSections.Inheritance | PermissionSections.Flags, cancellation);
        // If construction throws, no review owns the inspection yet, so it is disposed here before
        // rethrowing.
        try { return new DarwinModeChangeReview(source, inspection); }
        catch { inspection.Dispose(); throw; }
    }

    /// <summary>Fixes an explicit 0000-7777 mode.</summary>
    public ushort Prepare(ushort bits, CancellationToken cancellation)
    {
        // 0x0FFF is octal 7777: the nine permission bits plus setuid, setgid and sticky. For
        // example, octal 0755 is 0x1ED and passes, while 0x1000 is rejected.
        if (bits > 0x0FFF) throw new ArgumentOutOfRangeException(nameof(bits));
        if (_prepared is not null) throw new InvalidOperationException("This mode has already been prepared.");
        var inspection = _inspection ?? throw new ObjectDisposedException(nameof(DarwinModeChangeReview));
        if (Refusal is { } refusal) throw new NotSupportedException(refusal);
        if (bits == CurrentMode) throw new InvalidOperationException("The requested mode already matches the observed mode.");
        var draft = new PermissionDraft(PermissionScope.Objects,
            [new ChangePermissionMode(bits, (ushort)0x0FFF)]);
        var (prepared, snapshot) = DarwinPermissionService.Prepare(inspection, _source, draft,
            acceptSetIdClear: true, cancellation);
        var actual = snapshot.Mode.Value;
        // ExpectedMode comes from the snapshot the service returns, not from the requested bits.
        // If that snapshot has no mode, the prepared operation is disposed and the review stays
        // unprepared, still holding its inspection.
        if (actual is not { } expected)
        {
            prepared.Dispose();
            throw new InvalidOperationException("The expected mode was not available after preparation.");
        }
        _prepared = prepared;
        ExpectedMode = expected;
        // The inspection is released only after success, so a failed prepare leaves the review
        // able to try again.
        inspection.Dispose();
        _inspection = null;
        return expected;
    }

    /// <summary>Fixes one reviewed change of the extended ACL, as the ACL editor proposes it.</summary>
    public void PrepareAcl(DarwinAclDelta change, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (_prepared is not null) throw new InvalidOperationException("This change has already been prepared.");
        var inspection = _inspection ?? throw new ObjectDisposedException(nameof(DarwinModeChangeReview));
        if (Refusal is { } refusal) throw new NotSupportedException(refusal);
        var (prepared, _) = DarwinPermissionService.Prepare(inspection, _source,
            new PermissionDraft(PermissionScope.Objects, [change]), acceptSetIdClear: false, cancellation);
        _prepared = prepared;
        inspection.Dispose();
        _inspection = null;
    }

    public Jobs.Job Submit(Jobs.JobManager jobs, Action<Jobs.Job>? register = null)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        // The exchange makes a second or concurrent Submit see null and throw, so a prepared
        // operation is submitted at most once.
        var prepared = Interlocked.Exchange(ref _prepared, null) ??
            throw new InvalidOperationException("Review the proposed mode before applying it.");
        // The prepared operation is disposed after the call, whether submission returns or throws.
        try { return jobs.SubmitPermissions(prepared, register); }
        finally { prepared.Dispose(); }
    }

    public void Dispose()
    {
        // Each field is swapped to null before disposal, so repeated Dispose calls release nothing
        // twice.
        Interlocked.Exchange(ref _prepared, null)?.Dispose();
        Interlocked.Exchange(ref _inspection, null)?.Dispose();
    }
}
