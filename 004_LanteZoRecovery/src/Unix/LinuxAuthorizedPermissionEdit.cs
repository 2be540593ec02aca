/*
 * Reads one Linux item's security state through a privileged broker, maps it onto the shared
 * permission snapshot, and packages a single reviewed change as a mutation bound to that item.
 * Inspect takes the broker target from an ordinary inspection, asks the broker for sections chosen
 * by file kind, checks the item's stamp, and builds the snapshot with FromBroker. Prepare checks a
 * draft against that snapshot and the accepted revision, converts the change into a native broker
 * call, and hands the target to a Mutation once. The Mutation re-checks the stamp, applies the
 * call, and remembers which broker state Observe should verify afterwards.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;

namespace LanteZo.Recovery.Unix;

/// <summary>
/// Reviews and applies one authorized Linux item change through the privileged
/// helper.
/// </summary>
internal sealed class LinuxAuthorizedPermissionEdit : IDisposable
{
    /// <summary>
    /// Label written as the source of every observation that FromBroker builds.
    /// </summary>
    private const string Source = "Authorized Linux security observation";
    /// <summary>
    /// Compared with the broker target's Identity.Kind so Inspect can choose which sections to
    /// request.
    /// </summary>
    private const int RegularFileType = 0x8000;
    private const int DirectoryFileType = 0x4000;
    private readonly LinuxPermissionBroker _broker;
    /// <summary>
    /// Broker snapshot read at inspection; later stamp checks and the broker write are measured
    /// against it.
    /// </summary>
    private readonly LinuxBrokerSnapshot _reviewed;
    /// <summary>
    /// Cleared either by Prepare, when ownership moves to a Mutation, or by Dispose, so the target
    /// is never disposed by both.
    /// </summary>
    private LinuxBrokerTarget? _target;

    /// <summary>
    /// Private; callers obtain an instance only through Inspect, after the stamp check has passed.
    /// </summary>
    private LinuxAuthorizedPermissionEdit(
        LinuxPermissionBroker broker,
        LinuxBrokerTarget target,
        PermissionSnapshot ordinary,
        LinuxBrokerSnapshot reviewed)
    {
        _broker = broker;
        _target = target;
        _reviewed = reviewed;
        // Values read by the broker are overlaid on the ordinary inspection's snapshot.
        Snapshot = FromBroker(ordinary, reviewed);
    }

    internal PermissionSnapshot Snapshot { get; }

    /// <summary>
    /// If any step throws, the target is disposed here; on success the returned edit owns it.
    /// </summary>
    internal static LinuxAuthorizedPermissionEdit Inspect(
        LinuxPermissionBroker broker, PermissionInspection inspection,
        CancellationToken cancellation)
    {
        var target = LinuxPermissionService.TakeBrokerTarget(inspection, cancellation);
        try
        {
            // Regular files read protection flags, directories read protection flags and the
            // default ACL, and every other kind reads the default ACL instead.
            var sections = LinuxBrokerSections.Mode | LinuxBrokerSections.ExtendedAttributes |
                (target.Identity.Kind == RegularFileType
                    ? LinuxBrokerSections.Flags
                    : target.Identity.Kind == DirectoryFileType
                        ? LinuxBrokerSections.Flags | LinuxBrokerSections.Defaults
                        : LinuxBrokerSections.Defaults);
            var reviewed = broker.Inspect(target, sections, cancellation);
            // A conflict here means the item changed between the broker read and the re-read
            // stamp.
            CheckStamp(target, reviewed);
            return new LinuxAuthorizedPermissionEdit(
                broker, target, inspection.Snapshot, reviewed);
        }
        catch
        {
            target.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Every command first needs a writable binding on a directory or regular file, a read flags
    /// value, and both immutable and append-only among the known flag bits.
    /// </summary>
    internal bool CanEdit(string command)
    {
        var binding = Snapshot.Binding;
        if (binding is not { ReadOnly: false, Identity.Kind: PermissionObjectKind.Directory or PermissionObjectKind.Regular } ||
            Snapshot.Flags.Value is not { } flags ||
            (flags.KnownBits & (LinuxPermissionBits.ImmutableObject |
                LinuxPermissionBits.AppendOnly)) !=
                (LinuxPermissionBits.ImmutableObject | LinuxPermissionBits.AppendOnly))
            return false;
        // Protection edits also need every flag bit known, for example KnownBits equal to
        // uint.MaxValue.
        if (command is "protection")
            return flags.KnownBits == uint.MaxValue;
        // All other commands are refused while immutable or append-only is set, while the access
        // ACL was read but is not POSIX, or while the default ACL is opaque.
        if ((flags.Bits & (LinuxPermissionBits.ImmutableObject |
                LinuxPermissionBits.AppendOnly)) != 0 ||
            (Snapshot.Access.Status != PermissionReadStatus.Absent &&
                Snapshot.Access.Value?.Acl is not PosixAcl) ||
            Snapshot.Defaults.Value?.Acl is OpaquePermissionAcl)
            return false;
        // Default ACL edits apply only to directories whose default ACL is absent or POSIX; owner
        // or group changes on a regular file need its file capabilities to be known.
        return command switch
        {
            "mode" or "acl" => true,
            "defaults" => binding.Identity.Kind == PermissionObjectKind.Directory &&
                (Snapshot.Defaults.Status == PermissionReadStatus.Absent ||
                    Snapshot.Defaults.Value?.Acl is PosixAcl),
            "owner" or "group" => binding.Identity.Kind == PermissionObjectKind.Directory ||
                Known(Snapshot.FileCapabilities),
            _ => false,
        };
    }

    /// <summary>Preview the broker change against the authorized snapshot.</summary>
    internal PermissionSnapshot Preview(
        PermissionDelta change,
        bool acceptSetIdClear = true) => LinuxPermissionService.PreviewBrokerChange(
            Snapshot, change, acceptSetIdClear);

    /// <summary>Inspect the sections required by a change.</summary>
    internal PermissionSections SectionsFor(PermissionDelta change)
    {
        // The summary, protection and the change's own section are always included, so the
        // revision covers what the change touches.
        var sections = PermissionSections.Summary | PermissionSections.Protection |
            change.Section;
        // Access is added for every change except a flag change, which includes it only when it is
        // already known.
        if (change is not ChangePermissionFlags || Known(Snapshot.Access))
            sections |= PermissionSections.Access;
        // Known defaults and file capabilities join the revision so that a change to them also
        // shows up as a conflict.
        if (Known(Snapshot.Defaults))
            sections |= PermissionSections.Defaults;
        if (Known(Snapshot.FileCapabilities))
            sections |= PermissionSections.FileCapabilities;
        return sections;
    }

    internal ReviewedPermissionOperation Prepare(
        ItemRef source,
        PermissionDraft draft,
        bool acceptClear,
        PermissionRevision accepted,
        CancellationToken cancellation)
    {
        // Preconditions: the source path equals the reviewed subject's locator, there is exactly
        // one change, and the scope is CurrentView only for a default ACL change.
        cancellation.ThrowIfCancellationRequested();
        // Authorized mode is intentionally a single change on the original
        // item; the scope must match whether that change targets the default ACL.
        var changes = draft.Changes;
        if (source.FileSystemPath != Snapshot.Subject.RawLocator ||
            changes.Length != 1 ||
            draft.Scope != (changes[0] is ChangePosixAcl { IsDefault: true }
                ? PermissionScope.CurrentView
                : PermissionScope.OriginalItem))
            throw new NotSupportedException(
                "Review one authorized change on the original object.");
        var change = changes[0];
        var preview = Preview(change, acceptClear);
        var sections = SectionsFor(change);
        // A null revision is treated as metadata that these sections still need but that has not
        // been read.
        var at = PermissionRevision.Read(Snapshot, sections);
        if (at is null)
            throw new NotSupportedException(
                "The requested change still depends on unread security metadata.");
        // The accepted revision may be either the current one or the
        // previewed result of this change.
        var predecessor = PermissionRevision.Read(preview, sections);
        // Example: a caller that accepted the previewed result after applying it still passes,
        // because predecessor is built from the preview.
        if (at.Value != accepted && predecessor != accepted)
            throw new PermissionBindingConflictException(
                "The authorized change no longer matches the review.");
        // The native call is built from the preview, so a mode change sends the final mode the
        // preview computed.
        var native = ToNative(change, preview);
        // Taking the target atomically makes a second Prepare, or a Prepare after Dispose, throw
        // instead of sharing the target.
        var target = Interlocked.Exchange(ref _target, default) ??
            throw new InvalidOperationException("The reviewed object's binding has already been used.");
        var mutation = new Mutation(
            _broker, target, _reviewed, Snapshot, change, native);
        try
        {
            // If the stamp no longer matches, disposing the mutation also disposes the target it
            // now owns.
            mutation.CheckCurrent(sections, cancellation);
            return new ReviewedPermissionOperation(
                draft.Scope,
                [
                    new ReviewedPermissionTarget(
                        source,
                        Snapshot.Subject,
                        Snapshot.Binding,
                        [
                            new ReviewedPermissionComponent(
                                change, at.Value, accepted,
                                "Linux permissions broker"),
                        ],
                        accepted,
                        mutation),
                ]);
        }
        catch
        {
            mutation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Does nothing once Prepare has moved the target into a Mutation.
    /// </summary>
    public void Dispose() =>
        Interlocked.Exchange(ref _target, default)?.Dispose();

    /// <summary>
    /// Present and Absent both count as known; a null observation or any other status does not.
    /// </summary>
    private static bool Known<T>(PermissionObservation<T>? observation) where T : struct =>
        observation?.Status is PermissionReadStatus.Present or PermissionReadStatus.Absent;

    /// <summary>
    /// Owner and group IDs are parsed as decimal with the invariant culture, and a non-numeric ID
    /// throws; an owner change leaves the group null and a group change leaves the owner null.
    /// </summary>
    private static LinuxBrokerChange ToNative(
        PermissionDelta change, PermissionSnapshot expected) => change switch
        {
            ChangePermissionMode => new LinuxBrokerChange.Mode(
                expected.Mode!.Value!.Value),
            AssignPermissionPrincipal assign => assign.IsOwner
                ? new LinuxBrokerChange.Ownership(
                    uint.Parse(assign.Principal.Id,
                        CultureInfo.InvariantCulture), null)
                : new LinuxBrokerChange.Ownership(null,
                    uint.Parse(assign.Principal.Id,
                        CultureInfo.InvariantCulture)),
            // An empty default ACL is sent as empty bytes rather than encoded.
            ChangePosixAcl { IsDefault: true, Entries.IsEmpty: true } => new LinuxBrokerChange.Acl(
                true, []),
            ChangePosixAcl acl => new LinuxBrokerChange.Acl(
                acl.IsDefault,
                LinuxPermissionAcl.Encode(acl.Entries,
                    expected.Subject.Authority.Id).Bytes),
            // The second mask selects the touched bits that are being cleared.
            ChangePermissionFlags flags => new LinuxBrokerChange.Protection(
                (uint)flags.Bits, (uint)(flags.TouchedBits & ~flags.Bits)),
            _ => throw new NotSupportedException(
                "This change has no Linux broker operation."),
        };

    /// <summary>
    /// Every replaced observation carries Source and the same timestamp, and Capabilities is reset
    /// to empty.
    /// </summary>
    private static PermissionSnapshot FromBroker(
        PermissionSnapshot ordinary, LinuxBrokerSnapshot result)
    {
        var now = DateTimeOffset.UtcNow;
        var authority = ordinary.Subject.Authority.Id;
        // A present ACL is decoded for the subject's authority, while an opaque one keeps the raw
        // bytes; any other status carries no value, only an error number when one applies.
        PermissionObservation<PermissionAclValue> Acl(
            LinuxBrokerAttribute value) => value.Status == LinuxBrokerReadStatus.Present
            ? new PermissionObservation<PermissionAclValue>(
                PermissionReadStatus.Present, Source, now,
                new PermissionAclValue(LinuxPermissionAcl.Decode(
                    value.Bytes.AsSpan(), authority)))
            : new PermissionObservation<PermissionAclValue>(
                Status(value.Status), Source, now,
                value.Status == LinuxBrokerReadStatus.Opaque ? new PermissionAclValue(
                    new OpaquePermissionAcl(value.Bytes)) : null,
                null, Error(value.Error));
        // A read-only mount is policy, not a file bit; it marks the binding
        // read-only instead of appearing among the protection flags.
        var mountReadOnly = (result.MountAttributes & LinuxBrokerMount.ReadOnly) != 0;
        // ReadOnly comes only from the mount attribute, replacing whatever the ordinary inspection
        // reported.
        var updated = ordinary with
        {
            Binding = ordinary.Binding with
            {
                LinkCount = result.LinkCount,
                ReadOnly = mountReadOnly,
            },
        };
        updated = updated with { Owner = new PermissionObservation<LanteZo.Core.FileSystem.Principal>(
            PermissionReadStatus.Present, Source, now,
                new LanteZo.Core.FileSystem.Principal(
                    LanteZo.Core.FileSystem.PrincipalKind.User,
                    result.Uid.ToString(CultureInfo.InvariantCulture),
                    authority)) };
        updated = updated with { Group = new PermissionObservation<LanteZo.Core.FileSystem.Principal>(
            PermissionReadStatus.Present, Source, now,
                new LanteZo.Core.FileSystem.Principal(
                    LanteZo.Core.FileSystem.PrincipalKind.Group,
                    result.Gid.ToString(CultureInfo.InvariantCulture),
                    authority)) };
        // Masking with 0xFFF keeps the permission and special bits and drops the type bits, so
        // 0x81A4 becomes 0x1A4.
        updated = updated with { Mode = new PermissionObservation<ushort>(
            PermissionReadStatus.Present, Source, now,
            (ushort)(result.Mode & 0xFFFu)) };
        updated = updated with { Access = Acl(result.Access) };
        updated = updated with { Defaults = Acl(result.Defaults) };
        // Flags are given a value only when the broker read them as present.
        updated = updated with { Flags = new PermissionObservation<PermissionFlagsValue>(
            Status(result.Flags.Status), Source, now,
            result.Flags.Status == LinuxBrokerReadStatus.Present ?
                new PermissionFlagsValue(result.Flags.Bits, result.Flags.Known,
                    // Immutable and append-only are offered only on a writable
                    // mount whose flag bits are all known.
                    (!mountReadOnly && result.Flags.Known == uint.MaxValue
                        ? LinuxPermissionBits.ImmutableObject |
                            LinuxPermissionBits.AppendOnly : 0)) : null,
            null, Error(result.Flags.Error)) };
        updated = updated with { FileCapabilities = new PermissionObservation<PermissionFileCapabilities>(
            Status(result.Capabilities.Status), Source, now,
            result.Capabilities.Status == LinuxBrokerReadStatus.Present
                ? new PermissionFileCapabilities(result.Capabilities.Bytes)
                : null,
            null, Error(result.Capabilities.Error)) };
        updated = updated with { Capabilities = ImmutableArray<PermissionCapability>.Empty };
        return updated;
    }

    /// <summary>Map the helper's read statuses onto the shared permission
    /// model.</summary>
    private static PermissionReadStatus Status(LinuxBrokerReadStatus status) => status switch
    {
        LinuxBrokerReadStatus.Unrequested => PermissionReadStatus.Unrequested,
        LinuxBrokerReadStatus.Present => PermissionReadStatus.Present,
        LinuxBrokerReadStatus.Absent => PermissionReadStatus.Absent,
        LinuxBrokerReadStatus.NotApplicable or LinuxBrokerReadStatus.Unsupported or
            LinuxBrokerReadStatus.Opaque => PermissionReadStatus.Unsupported,
        LinuxBrokerReadStatus.Denied => PermissionReadStatus.Denied,
        LinuxBrokerReadStatus.Incomplete => PermissionReadStatus.Partial,
        _ => PermissionReadStatus.Error,
    };

    /// <summary>Treat a nonzero value in the errno range as an error number,
    /// dropping a negative sign.</summary>
    private static int? Error(int error) => error is >= -4095 and <= 4095 and not 0
        ? Math.Abs(error)
        : null;

    /// <summary>
    /// The broker mode is cast to ushort to match the stamp's field.
    /// </summary>
    private static void CheckStamp(LinuxBrokerTarget target, LinuxBrokerSnapshot snapshot)
    {
        // Any change in identity, mode, ownership, links, size, attributes
        // or times since the snapshot was read is a conflict.
        var expected = new LinuxBrokerStamp(
            snapshot.Identity, (ushort)snapshot.Mode, snapshot.Uid, snapshot.Gid,
            snapshot.LinkCount, snapshot.Size, snapshot.Attributes,
            snapshot.AttributeMask, snapshot.ChangeSeconds,
            snapshot.ChangeNanoseconds, snapshot.ModificationSeconds,
            snapshot.ModificationNanoseconds);
        if (LinuxPermissionService.ReadBrokerStamp(target) != expected)
            throw new PermissionBindingConflictException(
                "The original item's security or filesystem state changed. Inspect it again.");
    }

    /// <summary>
    /// Owns the target from Prepare until Dispose; Apply must receive the same delta that was
    /// reviewed, and Observe then reports on what Apply recorded.
    /// </summary>
    private sealed class Mutation(
        LinuxPermissionBroker broker,
        LinuxBrokerTarget target,
        LinuxBrokerSnapshot review,
        PermissionSnapshot original,
        PermissionDelta change,
        LinuxBrokerChange native) : IBoundPermissionMutation
    {
        /// <summary>
        /// A setter error equal to this, when the setter may have committed, is reported as a
        /// binding conflict.
        /// </summary>
        private const int StaleError = -116;
        private readonly LinuxPermissionBroker _broker = broker;
        private readonly LinuxBrokerTarget _target = target;
        private readonly LinuxBrokerSnapshot _review = review;
        private readonly PermissionSnapshot _original = original;
        private readonly PermissionDelta _change = change;
        private readonly LinuxBrokerChange _native = native;
        /// <summary>
        /// Snapshot that Observe verifies; null makes verification Unknown.
        /// </summary>
        private LinuxBrokerSnapshot? _observed;
        private string? _detail;

        public PermissionSnapshot CheckCurrent(
            PermissionSections sections, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            CheckStamp(_target, _review);
            // Returns the reviewed snapshot rather than re-reading it, once the stamp still
            // matches.
            return _original;
        }

        public PermissionMutationReturn Apply(PermissionDelta component) =>
            Apply(component, CancellationToken.None);

        public PermissionMutationReturn Apply(
            PermissionDelta component, CancellationToken cancellation)
        {
            // Blocks sending the prepared native call for any delta other than the reviewed one.
            if (component != _change)
                throw new InvalidOperationException(
                    "The native operation differs from the reviewed change.");
            // Reset first so an observation from an earlier attempt cannot be verified after this
            // one.
            _observed = null;
            try
            {
                var outcome = _broker.Apply(_target, _review, _native, cancellation);
                _detail = outcome.Detail;
                // When the setter may have committed, the reviewed snapshot is checked; after a
                // directory mutation or an incomplete write, the broker's own observation is
                // checked; in any other state there is nothing to verify.
                _observed = outcome.State switch
                {
                    LinuxBrokerWriteState.SetterMayHaveCommitted => _review,
                    LinuxBrokerWriteState.DirectoryMutationMayHaveOccurred or
                        LinuxBrokerWriteState.Incomplete => outcome.Observed,
                    _ => null,
                };
                // A setter error takes priority; otherwise the verification error is used, and
                // Error drops zero and out-of-range values, for example -13 becomes 13.
                var error = Error(outcome.SetterError != 0
                    ? outcome.SetterError : outcome.VerificationError);
                return new PermissionMutationReturn(
                    error,
                    outcome.State == LinuxBrokerWriteState.Unchanged,
                    outcome.State == LinuxBrokerWriteState.SetterMayHaveCommitted &&
                        outcome.SetterError == StaleError,
                    _detail);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Only a cancellation of this call's own token is reported as stopping before any
                // change.
                return new PermissionMutationReturn(
                    CanceledBeforeChange: true);
            }
            catch (DBusException exception)
            {
                // A transport failure cannot tell an uncommitted call from a
                // lost response, so the commit is treated as possible.
                _observed = _review;
                // The refusal text is kept so both this return and later Observe calls carry it.
                _detail = exception.PermissionsRefusal;
                return new PermissionMutationReturn(
                    CanceledBeforeChange: exception.Name == "System.Error.ECANCELED",
                    BindingConflict: exception.Name == "System.Error.ESTALE",
                    Detail: _detail);
            }
        }

        public PermissionReadBack Observe(PermissionSections sections)
        {
            // Without an observation the original snapshot is returned with Unknown verification.
            if (_observed is not { } observed)
                return new PermissionReadBack(
                    _original,
                    PermissionVerification.Unknown,
                    false,
                    _detail);
            // Throws a binding conflict when the item's current stamp differs from the observed
            // snapshot.
            CheckStamp(_target, observed);
            return new PermissionReadBack(
                FromBroker(_original, observed),
                PermissionVerification.Verified,
                false,
                _detail);
        }

        /// <summary>
        /// Releases the target that Prepare moved out of the edit.
        /// </summary>
        public void Dispose() => _target.Dispose();
    }
}
