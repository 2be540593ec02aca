/*
 * Builds and reviews permission snapshots. PermissionSnapshots creates placeholder snapshots that
 * mark each requested section with one status, and derives the Inspect and Change capabilities
 * from each section's status. PermissionInspection pairs a snapshot with a disposable lease that
 * can be handed off once. LinuxAclGrantReview captures one Linux inspection and lets exactly one
 * Prepare method consume it. That method produces a promise and the expected ACL rows, and Submit
 * passes the promise to a JobManager.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace LanteZo.Core.Permissions;

public sealed class PermissionInspection : IDisposable
{
    /// <summary>
    /// Owned lease; cleared by Dispose or by a successful TransferLease, so it is disposed at most
    /// once.
    /// </summary>
    private IDisposable? _lease;

    internal PermissionInspection(PermissionSnapshot snapshot, IDisposable? lease = null)
    {
        Snapshot = snapshot;
        _lease = lease;
    }

    public PermissionSnapshot Snapshot { get; }

    /// <summary>
    /// Hands the lease to the caller only if it is of type T and this call wins the
    /// compare-exchange. A losing concurrent caller, or a lease of another type, gets null and the
    /// lease stays owned here.
    /// </summary>
    internal T? TransferLease<T>() where T : class, IDisposable
    {
        if (Volatile.Read(ref _lease) is not T lease) return null;
        return Interlocked.CompareExchange(ref _lease, null, lease) == lease ? lease : null;
    }

    /// <summary>
    /// After a transfer the field is already null, so disposing the inspection no longer touches
    /// the transferred lease.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _lease, null)?.Dispose();
}

public sealed class NoPermissionService : IPermissionService
{
    public PermissionInspection Inspect(PermissionSubject subject, PermissionSections sections, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every section the caller asked for is reported Unsupported; unrequested sections become
        // NotRequested through Create.
        return PermissionSnapshots.Unavailable(subject, sections, PermissionReadStatus.Unsupported,
            "No permissions reader is available for this object.");
    }
}

internal static class PermissionSnapshots
{
    internal const int MaxSectionBytes = 1 << 20;
    internal const int MaxAclEntries = 4096;
    internal const int MaxPathDepth = 256;

    /// <summary>
    /// A subject qualifies only when its original location is on the file system with no session
    /// and no container, and its kind is neither VolumeRoot nor Unsupported.
    /// </summary>
    internal static bool IsFileSystemSubject(PermissionSubject subject) => subject.OriginalLocation is { IsFileSystem: true, Session: null, Container: null }
        && subject.Kind is not (PermissionObjectKind.VolumeRoot or PermissionObjectKind.Unsupported);
    internal static bool IsLocal(PermissionSubject subject) => IsFileSystemSubject(subject)
        && subject.Authority.Kind == PermissionAuthorityKind.Local;

    /// <summary>
    /// A default subject kind accepts any identity kind, and a Directory subject also accepts a
    /// VolumeRoot identity. Authority must always match, and an expected identity or object, when
    /// given, must match exactly.
    /// </summary>
    internal static bool Matches(PermissionSubject subject, PermissionIdentity identity)
        => (subject.Kind == default || subject.Kind == identity.Kind ||
            subject.Kind == PermissionObjectKind.Directory && identity.Kind == PermissionObjectKind.VolumeRoot)
        && subject.Authority == identity.Authority
        && (subject.ExpectedIdentity is null || subject.ExpectedIdentity == identity)
        && (subject.ExpectedObject is not { } expected || expected == identity.Object);

    /// <summary>
    /// Each listed value constrains only when present, e.g. a null ListedSize with
    /// ListedModifiedUtcTicks 100 passes for any size but only for modified ticks 100.
    /// </summary>
    internal static bool MatchesListing(PermissionSubject subject, long? size, long? modifiedUtcTicks)
        => (subject.ListedSize is null || subject.ListedSize == size)
        && (subject.ListedModifiedUtcTicks is null || subject.ListedModifiedUtcTicks == modifiedUtcTicks);

    /// <summary>
    /// Produces a snapshot with an unknown model and no binding. Every requested section carries
    /// the given status and reason, the reason also becomes BindingProblem, and the capabilities
    /// are computed from these failure statuses.
    /// </summary>
    internal static PermissionInspection Unavailable(PermissionSubject subject, PermissionSections sections,
        PermissionReadStatus status, string reason, string source = "LanteZo", int? error = null)
    {
        var now = DateTimeOffset.UtcNow;
        return new(WithCapabilities(Create(subject, PermissionModel.Unknown, null, sections, now, source, status, reason, error) with
        {
            BindingProblem = reason
        }, sections));
    }

    /// <summary>
    /// Sections absent from the request become NotRequested and the rest get missingStatus and
    /// missingReason. Times is set in the initializer after construction, and the capabilities
    /// start empty until WithCapabilities fills them.
    /// </summary>
    internal static PermissionSnapshot Create(PermissionSubject subject, PermissionModel model,
        PermissionBinding? binding, PermissionSections sections, DateTimeOffset now, string source,
        PermissionReadStatus missingStatus = PermissionReadStatus.Unsupported,
        string missingReason = "This section is unavailable on the active permissions route.",
        int? error = null) => new(subject, model, binding,
        Observation<Principal>(PermissionSections.Owner, sections, source, now, missingStatus, missingReason, error),
        Observation<Principal>(PermissionSections.Group, sections, source, now, missingStatus, missingReason, error),
        Observation<ushort>(PermissionSections.Mode, sections, source, now, missingStatus, missingReason, error),
        Observation<PermissionAclValue>(PermissionSections.Access, sections, source, now, missingStatus, missingReason, error),
        Observation<PermissionAclValue>(PermissionSections.Defaults, sections, source, now, missingStatus, missingReason, error),
        Observation<WindowsAclControl>(PermissionSections.Inheritance, sections, source, now, missingStatus, missingReason, error),
        Observation<PermissionAclValue>(PermissionSections.Audit, sections, source, now, missingStatus, missingReason, error),
        Observation<PermissionFlagsValue>(PermissionSections.Flags, sections, source, now, missingStatus, missingReason, error),
        Observation<PermissionVolumePolicy>(PermissionSections.VolumePolicy, sections, source, now, missingStatus, missingReason, error),
        ImmutableArray<PermissionCapability>.Empty, null)
    {
        Times = Observation<PermissionTimesValue>(PermissionSections.Times, sections, source, now, missingStatus, missingReason, error)
    };

    /// <summary>
    /// Emits two capabilities, Inspect then Change, for each requested section in a fixed order.
    /// Times is skipped when the snapshot has none.
    /// </summary>
    internal static PermissionSnapshot WithCapabilities(PermissionSnapshot snapshot, PermissionSections sections)
    {
        var capabilities = ImmutableArray.CreateBuilder<PermissionCapability>();
        Add(PermissionSections.Owner, snapshot.Owner, PermissionScope.Objects);
        Add(PermissionSections.Group, snapshot.Group, PermissionScope.Objects);
        Add(PermissionSections.Mode, snapshot.Mode, PermissionScope.Objects);
        Add(PermissionSections.Access, snapshot.Access, PermissionScope.Objects);
        Add(PermissionSections.Defaults, snapshot.Defaults, PermissionScope.DefaultsForNewChildren);
        Add(PermissionSections.Inheritance, snapshot.Inheritance, PermissionScope.Objects);
        Add(PermissionSections.Audit, snapshot.Audit, PermissionScope.Objects);
        Add(PermissionSections.Flags, snapshot.Flags, PermissionScope.Objects);
        if (snapshot.Times is { } times) Add(PermissionSections.Times, times, PermissionScope.Objects);
        Add(PermissionSections.VolumePolicy, snapshot.VolumePolicy, PermissionScope.VolumePolicy);
        return snapshot with { Capabilities = capabilities.ToImmutable() };

        void Add<T>(PermissionSections section, PermissionObservation<T> observation, PermissionScope scope = PermissionScope.Objects) where T : struct
        {
            // Sections outside the request add no capability, so a NotRequested observation never
            // reaches the status mapping.
            if ((sections & section) == 0) return;
            // Statuses with no listed case, including NotRequested, map to Unavailable.
            var availability = observation.Status switch
            {
                PermissionReadStatus.Present or PermissionReadStatus.Absent => PermissionAvailability.Available,
                PermissionReadStatus.Denied => PermissionAvailability.Denied,
                PermissionReadStatus.Unsupported => PermissionAvailability.Unsupported,
                PermissionReadStatus.Stale or PermissionReadStatus.Gone => PermissionAvailability.Stale,
                _ => PermissionAvailability.Unavailable,
            };
            capabilities.Add(new(section, PermissionAction.Inspect, scope, availability, observation.Reason));
            // Change is never Available here: a readable section becomes ReadOnly on a read-only
            // binding and NotQualified otherwise, and an unreadable one keeps its inspect
            // availability. For example, Present on a read-only binding gives Inspect Available
            // and Change ReadOnly.
            var mutation = availability is PermissionAvailability.Available
                ? snapshot.Binding?.ReadOnly == true ? PermissionAvailability.ReadOnly : PermissionAvailability.NotQualified
                : availability;
            // NotQualified prefers the mount's own refusal text, and ReadOnly uses a fixed
            // message; otherwise the observation's reason is carried over.
            capabilities.Add(new(section, PermissionAction.Change, scope, mutation, mutation is PermissionAvailability.NotQualified
                ? snapshot.Mount?.ChangeRefusal ?? "Editing is unavailable on this permissions route."
                : mutation is PermissionAvailability.ReadOnly ? "The mounted filesystem is read-only." : observation.Reason));
        }
    }

    /// <summary>
    /// The request mask decides the status: an unrequested section is NotRequested with no reason
    /// or error, and a requested one gets the missing status, reason and error.
    /// </summary>
    private static PermissionObservation<T> Observation<T>(PermissionSections section,
        PermissionSections requested, string source, DateTimeOffset now,
        PermissionReadStatus missingStatus, string missingReason, int? error) where T : struct
        => (requested & section) == 0
            ? new(PermissionReadStatus.NotRequested, source, now)
            : new(missingStatus, source, now, null, missingReason, error);
}

/// <summary>
/// Reviews a single ACL change on one local Linux file or directory. Capture takes an inspection,
/// one Prepare method consumes it and records a promise plus the expected rows and mode, and Submit
/// hands the promise to jobs once. A second preparation on the same instance is refused.
/// </summary>
public sealed class LinuxAclGrantReview : IDisposable
{
    private readonly ItemRef _source;
    private PermissionInspection? _inspection;
    private ReviewedPermissionOperation? _prepared;
    /// <summary>
    /// Refusal keeps the first problem found: mode review refusal, then a binding that is not ext4
    /// (a missing binding also fails), then the ACL reader's message, then an unreadable access
    /// section.
    /// </summary>
    private LinuxAclGrantReview(ItemRef source, PermissionInspection inspection)
    {
        _source = source;
        _inspection = inspection;
        Snapshot = inspection.Snapshot;
        Refusal = LinuxPermissionService.ModeReviewRefusal(Snapshot);
        if (Refusal is null && Snapshot.Binding?.FileSystem != "ext4") Refusal = "Named ACL grants are qualified on local writable ext4 only.";
        // If the access rows cannot be represented, BeforeRows is empty and the reader's message
        // is used only when no earlier refusal exists.
        try { BeforeRows = LinuxPermissionAcl.AccessRows(Snapshot); }
        catch (NotSupportedException error) { Refusal ??= error.Message; BeforeRows = []; }
        if (Refusal is null && Snapshot.Access.Status is not (PermissionReadStatus.Present or PermissionReadStatus.Absent))
            Refusal = "The original POSIX access rules could not be established.";
    }

    public PermissionSnapshot Snapshot { get; }
    public string? Refusal { get; private set; }
    public System.Collections.Immutable.ImmutableArray<PosixAclEntry> BeforeRows { get; }
    /// <summary>
    /// Empty unless the default observation holds a POSIX ACL.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<PosixAclEntry> DefaultRows
        => Snapshot.Defaults.Value?.Acl is PosixAcl acl ? acl.Entries : [];
    public PermissionReadStatus DefaultStatus => Snapshot.Defaults.Status;
    public System.Collections.Immutable.ImmutableArray<PosixAclEntry> ExpectedRows { get; private set; }
    /// <summary>
    /// Rows a prepared rule is compared against: the default ACL for default rules, the access ACL
    /// otherwise.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<PosixAclEntry> RuleBeforeRows => IsDefaultRule ? DefaultRows : BeforeRows;
    public bool IsDefaultRule { get; private set; }
    public bool IsRemoval { get; private set; }
    public bool IsNamedRemoval { get; private set; }
    public ushort? BeforeMode => Snapshot.Mode.Value;
    public ushort? ExpectedMode { get; private set; }
    public Principal? GrantedPrincipal { get; private set; }
    public byte? GrantedRights { get; private set; }
    public byte? EffectiveRights { get; private set; }
    /// <summary>
    /// With no rows the mask is reported as 0 rather than computed.
    /// </summary>
    public byte BeforeMask => RuleBeforeRows.IsEmpty ? (byte)0 : PosixAccessDraft.Mask(RuleBeforeRows);
    /// <summary>
    /// Null until a preparation assigns ExpectedRows, because an unassigned ImmutableArray is
    /// default and counts as IsDefaultOrEmpty.
    /// </summary>
    public byte? ExpectedMask => ExpectedRows.IsDefaultOrEmpty ? null : PosixAccessDraft.Mask(ExpectedRows);
    /// <summary>
    /// False once any Prepare method has run past its guards or Dispose has run.
    /// </summary>
    public bool IsCaptured => _inspection is not null;
    /// <summary>
    /// False again after Submit takes the promise.
    /// </summary>
    public bool IsPrepared => _prepared is not null;

    /// <summary>
    /// Works only on Linux and only for a regular file or directory that is not a link. The
    /// expected file id binds the inspection to the object seen in the listing.
    /// </summary>
    public static LinuxAclGrantReview Capture(ItemRef source, FileIdentity expectedObject, CancellationToken cancellation)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("Bound POSIX ACL changes require Linux.");
        var path = source.FileSystemPath ?? throw new NotSupportedException("Select a local file or folder.");
        if (source.Kind is not (EntryKind.File or EntryKind.Directory) || source.Flags.HasFlag(EntryFlags.Link))
            throw new NotSupportedException("Select a regular local file or folder; a symbolic link is not an ACL target.");
        var subject = new PermissionSubject(source.Parent, path, path,
            new(PermissionAuthorityKind.Local, "local", 0), source.Kind == EntryKind.Directory
                ? PermissionObjectKind.Directory : PermissionObjectKind.File, PermissionLinkPolicy.Inspect, null, null,
            // The listing's file id, so the bound inspection adopts it instead of trusting the path again.
            expectedObject);
        // Owner, group, mode, access, defaults, inheritance and flags are read; audit, times and
        // volume policy are not requested.
        var inspection = new LinuxPermissionService(source.Kind == EntryKind.Directory).Inspect(subject,
            PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode |
            PermissionSections.Access | PermissionSections.Defaults | PermissionSections.Inheritance |
            PermissionSections.Flags, cancellation);
        // If the review cannot be constructed, the inspection is disposed here because nothing
        // else owns it yet.
        try { return new(source, inspection); }
        catch { inspection.Dispose(); throw; }
    }

    /// <summary>
    /// Adds one named entry for a numeric id with rights 0 to 7, to the access ACL or, with
    /// isDefault, to a default ACL. Exceptions before the try leave the inspection held so a
    /// corrected call can follow; once the service is asked to prepare, the inspection is released
    /// on both success and failure.
    /// </summary>
    public void Prepare(string numericId, bool group, byte rights, CancellationToken cancellation, bool isDefault = false)
    {
        if (_prepared is not null) throw new InvalidOperationException("This ACL rule was already prepared.");
        if (Refusal is { } refusal) throw new NotSupportedException(refusal);
        if (_inspection is not { } inspection) throw new ObjectDisposedException(nameof(LinuxAclGrantReview));
        // Only the three low bits are accepted, so 7 passes and 8 is refused.
        if (rights > 0b111) throw new ArgumentOutOfRangeException(nameof(rights));
        if (isDefault && Snapshot.Binding?.Identity.Kind != PermissionObjectKind.Directory)
            throw new NotSupportedException("Default ACL rules require a bound directory.");
        // A default rule needs the default ACL to be known: Present or Absent. Present with no
        // visible rows is refused too.
        if (isDefault && Snapshot.Defaults.Status is not (PermissionReadStatus.Present or PermissionReadStatus.Absent)
            || isDefault && Snapshot.Defaults.Status == PermissionReadStatus.Present && DefaultRows.IsEmpty)
            throw new NotSupportedException("The original directory default ACL could not be established.");
        IsDefaultRule = isDefault;
        IsRemoval = false;
        IsNamedRemoval = false;
        var draft = new PosixAccessDraft(Snapshot, isDefault);
        // CreateDefault runs before validation and adding, so the new entry goes into the default
        // rows.
        if (isDefault) draft.CreateDefault();
        if (draft.ValidateNewPrincipal(group, numericId, out var principal) is { } serviceMessage)
            throw new NotSupportedException(serviceMessage);
        if (!draft.TryAdd(group, numericId, rights, out var index) || index < 0)
            throw new NotSupportedException("The named ACL entry could not be prepared.");
        try
        {
            var (promise, preview) = LinuxPermissionService.Prepare(inspection, _source,
                new PermissionDraft(isDefault ? PermissionScope.DefaultsForNewChildren : PermissionScope.Objects,
                [new ChangePosixAcl(isDefault, draft.Rows)]), acceptSetIdClear: true, cancellation);
            try
            {
                // Expected values come from the service's preview rather than the local draft.
                var rows = isDefault ? PosixAccessDraft.DefaultRows(preview) : LinuxPermissionAcl.AccessRows(preview);
                // Single throws unless the preview holds exactly one row for the principal. That
                // exception passes through both catch blocks, disposing the promise and the
                // inspection.
                var added = rows.Single(entry => entry.Principal == principal);
                // Effective rights combine the added row with the mask of all previewed rows.
                var effective = PosixAccessDraft.EffectiveRights(added, PosixAccessDraft.Mask(rows));
                // State is assigned only after the preview checks succeed, so a failure leaves no
                // prepared promise.
                _prepared = promise;
                ExpectedRows = rows;
                ExpectedMode = preview.Mode.Value;
                GrantedPrincipal = principal;
                GrantedRights = rights;
                EffectiveRights = effective;
            }
            catch { promise.Dispose(); throw; }
        }
        catch
        {
            // A failed preparation still consumes the inspection, so IsCaptured becomes false and
            // later Prepare calls raise ObjectDisposedException.
            inspection.Dispose();
            _inspection = null;
            throw;
        }
        inspection.Dispose();
        _inspection = null;
    }

    // Qualifies exactly one removal of one existing named entry (numeric UID or GID).
    public void PrepareRemoveAccess(string numericId, bool group, CancellationToken cancellation)
    {
        if (_prepared is not null) throw new InvalidOperationException("This ACL rule was already prepared.");
        if (Refusal is { } refusal) throw new NotSupportedException(refusal);
        if (_inspection is not { } inspection) throw new ObjectDisposedException(nameof(LinuxAclGrantReview));
        // Input must be 1 to 10 ASCII digits whose value is below uint.MaxValue. For example,
        // "0042" becomes principal id "42", "4294967295" is refused after parsing, and an
        // 11-character "00000000001" is refused before parsing.
        if (numericId is null || numericId.Length is 0 or > 10 || !numericId.All(char.IsAsciiDigit)
            || !uint.TryParse(numericId, NumberStyles.None, CultureInfo.InvariantCulture, out var numeric) || numeric == uint.MaxValue)
            throw new NotSupportedException("Enter a numeric UID or GID from 0 to 4294967294.");
        var principal = new Principal(group ? PrincipalKind.Group : PrincipalKind.User, numeric.ToString(CultureInfo.InvariantCulture), Snapshot.Subject.Authority.Id);
        // Only a named access entry is removed; a base entry, the mask, or no match at all is refused.
        var draft = new PosixAccessDraft(Snapshot, false);
        var index = -1;
        // The first row whose principal equals the requested one is chosen.
        for (var test = 0; test < draft.Rows.Length; test++)
            if ((draft.Rows[test].Principal == principal)) { index = test; break; }
        // A match that is not a named entry is refused the same way as no match.
        if (index < 0 || !PosixAccessDraft.IsNamed(draft.Rows[index]))
            throw new NotSupportedException("That named access rule is not present on the bound object.");
        var removed = draft.Rows[index];
        // Computed before removal, against the mask of the unchanged rows, so it records what the
        // removed entry actually granted.
        var removedEffective = PosixAccessDraft.EffectiveRights(removed, PosixAccessDraft.Mask(draft.Rows));
        // A failed removal is raised as InvalidOperationException, not NotSupportedException, and
        // leaves the inspection held.
        if (!draft.Remove(index)) throw new InvalidOperationException("Only one named access rule can be removed.");
        IsDefaultRule = false;
        IsRemoval = false;
        IsNamedRemoval = true;
        try
        {
            var (promise, preview) = LinuxPermissionService.Prepare(inspection, _source,
                new PermissionDraft(PermissionScope.Objects, [new ChangePosixAcl(false, draft.Rows)]),
                acceptSetIdClear: true, cancellation);
            try
            {
                _prepared = promise;
                ExpectedRows = LinuxPermissionAcl.AccessRows(preview);
                ExpectedMode = preview.Mode.Value;
                GrantedPrincipal = principal;
                GrantedRights = removed.Rights;
                EffectiveRights = removedEffective;
            }
            catch { promise.Dispose(); throw; }
        }
        catch
        {
            inspection.Dispose();
            _inspection = null;
            throw;
        }
        inspection.Dispose();
        _inspection = null;
    }

    // Removing the only visible default ACL removes the whole default ACL from the directory.
    public void PrepareRemoveDefault(CancellationToken cancellation)
    {
        if (_prepared is not null) throw new InvalidOperationException("This ACL change was already prepared.");
        if (Refusal is { } refusal) throw new NotSupportedException(refusal);
        if (_inspection is not { } inspection) throw new ObjectDisposedException(nameof(LinuxAclGrantReview));
        // Requires a bound directory whose default ACL is Present with at least one row.
        if (Snapshot.Binding?.Identity.Kind != PermissionObjectKind.Directory || Snapshot.Defaults.Status != PermissionReadStatus.Present || DefaultRows.IsEmpty)
            throw new NotSupportedException("Select a directory with a readable default ACL to remove.");
        IsDefaultRule = true;
        IsRemoval = true;
        IsNamedRemoval = false;
        try
        {
            // An empty default entry list asks for the whole default ACL to be removed. This is
            // the only prepare method that passes acceptSetIdClear false; GrantedPrincipal and the
            // rights stay unset.
            var (promise, preview) = LinuxPermissionService.Prepare(inspection, _source,
                new PermissionDraft(PermissionScope.DefaultsForNewChildren,
                    [new ChangePosixAcl(true, System.Collections.Immutable.ImmutableArray<PosixAclEntry>.Empty)]),
                acceptSetIdClear: false, cancellation);
            try
            {
                _prepared = promise;
                ExpectedRows = PosixAccessDraft.DefaultRows(preview);
                ExpectedMode = preview.Mode.Value;
            }
            catch { promise.Dispose(); throw; }
        }
        catch
        {
            inspection.Dispose();
            _inspection = null;
            throw;
        }
        inspection.Dispose();
        _inspection = null;
    }

    /// <summary>Prepares the whole access or default ACL an editor proposes as one reviewed change.</summary>
    public void PrepareChange(ChangePosixAcl change, CancellationToken cancellation)
    {
        if (_prepared is not null) throw new InvalidOperationException("This ACL change was already prepared.");
        if (Refusal is { } refusal) throw new NotSupportedException(refusal);
        if (_inspection is not { } inspection) throw new ObjectDisposedException(nameof(LinuxAclGrantReview));
        if (change.IsDefault && Snapshot.Binding?.Identity.Kind != PermissionObjectKind.Directory)
            throw new NotSupportedException("Default ACL rules require a bound directory.");
        IsDefaultRule = change.IsDefault;
        // Only an empty default change counts as a removal; an empty access change does not.
        IsRemoval = change.IsDefault && change.Entries.IsEmpty;
        IsNamedRemoval = false;
        try
        {
            var (promise, preview) = LinuxPermissionService.Prepare(inspection, _source, new PermissionDraft(change.IsDefault
                ? PermissionScope.DefaultsForNewChildren : PermissionScope.Objects, [change]), acceptSetIdClear: true, cancellation);
            try
            {
                // Here the promise is stored last, after the expected rows and mode are read.
                ExpectedRows = change.IsDefault ? PosixAccessDraft.DefaultRows(preview) : LinuxPermissionAcl.AccessRows(preview);
                ExpectedMode = preview.Mode.Value;
                _prepared = promise;
            }
            catch { promise.Dispose(); throw; }
        }
        finally
        {
            // The inspection is consumed whether preparation succeeds or fails.
            inspection.Dispose();
            _inspection = null;
        }
    }

    /// <summary>
    /// Takes the prepared promise atomically, so only one caller can submit it and any later call
    /// throws. The promise is disposed once SubmitPermissions returns or throws.
    /// </summary>
    public LanteZo.Core.Jobs.Job Submit(LanteZo.Core.Jobs.JobManager jobs)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        var promise = Interlocked.Exchange(ref _prepared, null)
            ?? throw new InvalidOperationException("Review the proposed ACL entry before applying it.");
        try { return jobs.SubmitPermissions(promise); }
        finally { promise.Dispose(); }
    }

    /// <summary>
    /// Each exchange leaves null behind, so repeated or concurrent Dispose calls release the
    /// promise and the inspection at most once each.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _prepared, null)?.Dispose();
        Interlocked.Exchange(ref _inspection, null)?.Dispose();
    }
}
