using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Permissions;

/// <summary>A native Linux mode change held on the observed descriptor until review finishes.</summary>
public sealed class LinuxModeChangeReview : IUnixModeChangeReview, IDisposable
{
    private PermissionInspection? _inspection;
    private ReviewedPermissionOperation? _prepared;
    private readonly ItemRef _source;

    private LinuxModeChangeReview(ItemRef source, PermissionInspection inspection)
    {
        _source = source;
        _inspection = inspection;
        Snapshot = inspection.Snapshot;
        Refusal = LinuxPermissionService.ModeReviewRefusal(Snapshot);
    }

    /// <summary>
    /// The descriptor-held mode evidence: object identity, mount identity, unencumbered access
    /// rules, default ACL, inheritance, fingerprint, and access envelope.
    /// </summary>
    public PermissionSnapshot Snapshot { get; }

    /// <summary>Specifically why this object is outside the basic mode operation.</summary>
    public string? Refusal { get; }

    /// <summary>The mode being changed.</summary>
    public ushort? CurrentMode => Snapshot.Mode.Value;

    /// <summary>The complete synchronous result produced by preparation.</summary>
    public ushort? ExpectedMode { get; private set; }

    /// <summary>Whether a native mode change has been prepared and can now be submitted.</summary>
    public bool IsPrepared => _prepared is not null;

    /// <summary>The native operation an explicit application triggers later.</summary>
    public string NativeCall => "fchmodat2 on the held descriptor";

    /// <summary>The review-stage guarantee the dialog displays.</summary>
    public string BindingNotice => "The original inode and mount remain bound through review.";

    /// <summary>Captures the observed object without mutating it.</summary>
    /// <param name="source">The local file or folder being reviewed.</param>
    /// <param name="expectedObject">Object identity already observed by the caller, when available.</param>
    /// <param name="cancellation">Capture cancellation.</param>
    public static LinuxModeChangeReview Capture(ItemRef source, FileIdentity? expectedObject, CancellationToken cancellation)
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Bound mode changes require Linux.");
        var path = source.FileSystemPath ?? throw new NotSupportedException("Select a local file or folder.");
        if ((source.Kind != EntryKind.File && source.Kind != EntryKind.Directory) || source.Flags.HasFlag(EntryFlags.Link))
            throw new NotSupportedException("Select a regular local file or folder; a symbolic link is not a mode target.");
        // Links are not followed, and the caller's observed identity goes with the subject.
        var subject = new PermissionSubject(source.Parent, path, path, new PermissionAuthority(PermissionAuthorityKind.Local, "local", 0), source.Kind == EntryKind.Directory ? PermissionObjectKind.Directory : PermissionObjectKind.File, PermissionLinkPolicy.DoNotFollow, ExpectedObject: expectedObject);
        var inspection = new LinuxPermissionService(false, false, false, false, false, false, false, false).Inspect(subject, PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Defaults | PermissionSections.Inheritance | PermissionSections.Flags, cancellation);
        // If the constructor throws, the inspection is disposed here, because no review ever takes
        // ownership of it.
        try { return new LinuxModeChangeReview(source, inspection); }
        catch { inspection.Dispose(); throw; }
    }

    /// <summary>Opens, rechecks, and holds the native object for review before submission.</summary>
    /// <param name="bits">Suid, sgid, and sticky in 0o7000 plus permissions in 0o777.</param>
    /// <param name="cancellation">Preparation cancellation.</param>
    public ushort Prepare(ushort bits, CancellationToken cancellation)
    {
        // Twelve bits at most: the 0o7000 special bits plus 0o777 permissions. For example, 0o4755
        // is 0x9ED.
        if (bits > 0xfff) throw new ArgumentOutOfRangeException(nameof(bits));
        if (_prepared is not null) throw new InvalidOperationException("This mode has already been prepared.");
        var inspection = _inspection ?? throw new ObjectDisposedException(nameof(LinuxModeChangeReview));
        if (Refusal is { } refusal) throw new NotSupportedException(refusal);
        // A no-op change is refused. When the observed mode is unknown, this never matches.
        if (bits == CurrentMode) throw new InvalidOperationException("The requested mode already matches the observed mode.");
        // The 0xfff mask replaces all twelve bits, not only the ones set in bits.
        var draft = new PermissionDraft(PermissionScope.Objects, [new ChangePermissionMode(bits, (ushort)0xfff)]);
        var (prepared, expected) = LinuxPermissionService.Prepare(inspection, _source, draft, true, cancellation);
        if (expected.Mode.Value is not { } encoded)
        {
            // Without a mode to show, nothing is kept and the prepared hold is released.
            prepared.Dispose();
            throw new InvalidOperationException("The expected mode was not available after preparation.");
        }
        // The prepared operation is stored before the inspection is released, so the review always
        // holds one of the two.
        _prepared = prepared;
        ExpectedMode = encoded;
        inspection.Dispose();
        _inspection = null;
        return encoded;
    }

    /// <summary>Submits the prepared operation and immediately transfers its lifetime to the queued job.</summary>
    /// <param name="jobs">The active one-operation queue.</param>
    /// <param name="register">Optional owner-registration callback run before execution starts.</param>
    public Job Submit(JobManager jobs, Action<Job>? register = null)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        // The exchange lets only one caller claim the prepared operation, so a second Submit, or
        // one racing Dispose, finds null and cannot dispose it twice.
        var prepared = Interlocked.Exchange(ref _prepared, null) ?? throw new InvalidOperationException("Review the proposed mode before applying it.");
        try { return jobs.SubmitPermissions(prepared, register); }
        finally { prepared.Dispose(); }
    }

    /// <summary>Releases an unsubmitted native mode change and its fixed object grant.</summary>
    public void Dispose()
    {
        // Disposing more than once, or after Submit, finds both fields null.
        Interlocked.Exchange(ref _prepared, null)?.Dispose();
        Interlocked.Exchange(ref _inspection, null)?.Dispose();
    }
}
