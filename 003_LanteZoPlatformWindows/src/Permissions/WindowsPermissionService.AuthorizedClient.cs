/*
 * Turns one reviewed security change into an operation that an elevated helper can apply later.
 * PrepareAuthorizedChange checks the inspected snapshot, the draft and the approved revision,
 * takes over the inspection's pin through its lease, and builds an AuthorizedFileMutation that
 * holds the snapshot, the pin and the change. The mutation must pass CheckCurrent, which clears
 * and then sets a ready flag. Observe turns the helper's stored result into a read-back, and
 * Dispose releases the pin, so the pin lives exactly as long as the mutation.
 */
using System;
using System.Threading;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Analysis;
using LanteZo.Platform.Windows.Elevation;

namespace LanteZo.Platform.Windows.Permissions;

internal sealed partial class WindowsPermissionService
{
    /// <summary>
    /// Throws before the lease is taken when any precondition fails. After the lease is taken,
    /// every failure disposes the lease before it is rethrown, so the pin never leaks.
    /// </summary>
    internal static ReviewedPermissionOperation PrepareAuthorizedChange(
        PermissionInspection inspection, ItemRef source, PermissionDraft draft,
        PermissionRevision accepted, bool portable, string? exchangeRoot,
        nint owner, CancellationToken cancellation, bool approveVolumeRoot = false)
    {
        cancellation.ThrowIfCancellationRequested();
        var before = inspection.Snapshot;
        // Refuses a portable run, a host that is not the native file-security host, and a binding
        // that is neither a file nor a volume. ReadOnly must be exactly false, so null is refused
        // as well as true. Also refuses a source path that differs from the inspected locator, and
        // any draft that is not exactly one change with scope Self.
        if (portable || !ElevationBroker.IsNativeFileSecurityHost
            || !CanBindAuthorizedInspection(before) || before.Binding?.Identity is not
                { Kind: PermissionObjectKind.File or PermissionObjectKind.Volume } identity
            || before.Binding.ReadOnly != false || source.FileSystemPath != before.Subject.RawLocator
            || draft.Scope != PermissionScope.Self || draft.Changes.Length != 1)
        {
            throw new NotSupportedException(
                "Review one security change on the original local NTFS file or volume root.");
        }
        var change = draft.Changes[0];
        bool volumeRoot = identity.Kind == PermissionObjectKind.Volume;
        // A volume root passes only when the caller explicitly approves it, the source is a drive,
        // and the change adds or changes one access entry.
        if (volumeRoot && (!approveVolumeRoot
            || source.Kind != EntryKind.Drive
            || change is not (AddWindowsAce or ChangeWindowsAce)))
        {
            throw new NotSupportedException(
                "Approve one discretionary access rule change for the reviewed volume root.");
        }
        // Expected is the section's revision now, and projected is the revision after previewing
        // the change. The approved revision must equal the projection. A projection equal to the
        // current revision, that is a change with no effect, is refused as a conflict.
        var expected = RequireAuthorizedRevision(before, change.Section);
        var projected = RequireAuthorizedRevision(
            PreviewAuthorizedChange(before, change), change.Section);
        if (accepted != projected || projected == expected)
            throw new PermissionBindingConflictException(
                "The projected Windows descriptor differs from the approved change.");
        using var peer = NtfsMetadataPeer.HoldSelf();
        // Applies when the file has more than one hard-link name and its owner is not the
        // requesting user; such a file accepts only a change that strictly restricts its DACL.
        // LinkCount is > 1 is false when the count is null or 1.
        if (!volumeRoot && before.Binding.LinkCount is > 1 && before.Owner.Value?.Id
            != peer.UserSid.Value
            && !StrictlyRestrictsFileAccess(before.Access.Value?.Acl as WindowsDacl, change))
        {
            throw new UnauthorizedAccessException(
                "A file owned by another account has additional hard-link names. Only a strictly restrictive change can be approved.");
        }
        WindowsPermissionToken.Stamp? assignableStamp = null;
        // An owner assignment must name a principal that the requesting token may assign. The
        // stamp of that choice list is kept so that CheckCurrent can refuse the change if the
        // token differs later.
        if (change is AssignPermissionPrincipal { IsOwner: true } assign)
        {
            var owners = peer.ReadOwnerChoices(before.Subject.Authority.Id);
            if (!owners.Choices.Contains(assign.Principal))
                throw new UnauthorizedAccessException(
                    "Select an owner SID assignable by the requesting Windows token.");
            assignableStamp = owners.Stamp;
        }
        var (sections, delta) = AuthorizedDelta(change, expected, projected);
        // A null lease means the inspection has already ended. Once the lease is taken, the pin
        // belongs to this operation and no longer to the inspection.
        var lease = inspection.TransferLease<WindowsInspectionPin>()
            ?? throw new IOException("The authorized inspection has ended. Inspect the item again.");
        try
        {
            var mutation = new AuthorizedFileMutation(
                before, lease, change, sections, delta, assignableStamp,
                portable, exchangeRoot, owner);
            // Rechecks the pinned target at once; expected.Sections must match the revision
            // sections derived from sections, or CheckCurrent throws.
            mutation.CheckCurrent(expected.Sections, cancellation);
            var operation = sections == PermissionSections.Owner ? "owner" : "DACL";
            // The label names the write route. A volume root and an audit change use
            // NtSetSecurityObject. A whole-descriptor write is marked legacy when the inspected
            // DACL lacks auto-inheritance. Any other change uses SetSecurityInfo, labelled "owner"
            // when only the owner section is written and "DACL" otherwise.
            var component = new ReviewedPermissionComponent(
                change,
                expected,
                projected,
                volumeRoot ? "Windows administrator NtSetSecurityObject volume-root DACL"
                    : sections == PermissionSections.Audit
                    ? "Windows administrator NtSetSecurityObject SACL"
                    : WritesAuthorizedDescriptor(before, change)
                    ? HasLegacyDacl(before) ? "Windows administrator NtSetSecurityObject legacy DACL"
                    : "Windows administrator NtSetSecurityObject DACL"
                    : $"Windows administrator SetSecurityInfo {operation}");
            return new ReviewedPermissionOperation(
                PermissionScope.Self,
                [new(source, before.Subject, before.Binding, [component], projected, mutation)]);
        }
        catch
        {
            // Only a failure disposes the lease here. On success the mutation holds the pin, and
            // its Dispose releases it.
            lease.Dispose();
            throw;
        }
    }

    private sealed partial class AuthorizedFileMutation : IBoundPermissionMutation
    {
        public AuthorizedFileMutation(
            PermissionSnapshot original, WindowsInspectionPin pin,
            PermissionDelta delta, PermissionSections sections,
            ElevatedFileSecurityChange change,
            WindowsPermissionToken.Stamp? ownerToken, bool portable,
            string exchangeRoot, nint owner)
        {
            _original = original;
            _pin = pin;
            _delta = delta;
            _sections = sections;
            _change = change;
            _ownerToken = ownerToken;
            _portable = portable;
            _exchangeRoot = exchangeRoot;
            _owner = owner;
        }

        /// <summary>
        /// _ready is cleared first, so any failed check leaves it false. The check refuses a
        /// mutation marked used, different sections, a changed owner-token stamp and a pinned
        /// target that no longer matches, and otherwise returns the original snapshot.
        /// </summary>
        public PermissionSnapshot CheckCurrent(
            PermissionSections requested,
            CancellationToken cancellation)
        {
            _ready = false;
            if (_used
                || requested != AuthorizedRevisionSections(_sections))
                throw new InvalidOperationException(
                    "The reviewed authorization already ran or has different security sections.");
            if (_ownerToken is { } token
                && WindowsPermissionToken.CurrentStamp() != token)
                throw new PermissionBindingConflictException(
                    "The requesting Windows token changed after the owner was reviewed.");
            CheckPinnedSecurityTarget(_original, _pin, true, cancellation);
            _ready = true;
            return _original;
        }

        /// <summary>
        /// The overload without a token forwards with CancellationToken.None.
        /// </summary>
        public PermissionMutationReturn Apply(
            PermissionDelta component) =>
            Apply(component, CancellationToken.None);

        public PermissionReadBack Observe(
            PermissionSections requested)
        {
            // Reports PossiblyChanged with the original snapshot and no revision in several cases:
            // the sections differ, no result was stored, the result carries no observed revision,
            // or an Uncertain result reads back the expected digest.
            if (requested != AuthorizedRevisionSections(_sections)
                || _result is not
                { } result
                || result.ObservedRevision is null
                || (result.Status ==
                        FileSecurityChangeStatus.Uncertain
                    && result.ObservedRevision ==
                        _change.Expected))
                return new(_original,
                    PermissionVerification.PossiblyChanged,
                    false,
                    _detail,
                    false,
                    null);
            // Otherwise the observed revision is reported as Verified. The pin recheck only
            // decides whether the original's namespace moved. Exceptions that neither filter
            // accepts propagate to the caller.
            var moved = false;
            string refusal = null;
            try
            {
                CheckPinnedSecurityTarget(
                    _original, _pin, false, CancellationToken.None);
            }
            catch (PermissionBindingConflictException)
                when (result.Status ==
                    FileSecurityChangeStatus.Verified)
            {
                // A binding conflict after a Verified write means the file was read back, but its
                // names changed since inspection.
                moved = true;
                refusal = "The helper read back security on the original file. Its original namespace changed.";
            }
            catch (Exception exception)
                when (IsAuthorizedChangeFailure(exception))
            {
                // The read-back stands, but a refusal note records that the namespace could not be
                // confirmed.
                refusal = "The helper read back security on the original file. The original namespace could not be confirmed.";
            }
            return new(_original,
                PermissionVerification.Verified,
                moved,
                refusal,
                false,
                new PermissionRevision(
                    requested,
                    result.ObservedRevision));
        }

        public void Dispose() => _pin.Dispose();
    }

    private sealed partial class AuthorizedFileMutation : IBoundPermissionMutation, IDisposable
    {
        private PermissionSnapshot? previous;
        private WindowsInspectionPin? inspection;
        private PermissionDelta? reviewed;
        private PermissionSections? sections;
        private ElevatedFileSecurityChange? request;
        private WindowsPermissionToken.Stamp? tokenChallenge;
        private bool clearReadOnly;
        private string? authority;
        private nint approximate;
        /// <summary>
        /// _ready is set only by a CheckCurrent that passes. While _used is true, CheckCurrent
        /// refuses to run.
        /// </summary>
        private bool _ready, _used;
        /// <summary>
        /// _result holds the helper's apply outcome that Observe reads. _detail is the note Observe
        /// passes on when it reports PossiblyChanged.
        /// </summary>
        private FileSecurityApply _result;
        private string? _detail;
    }

    private sealed partial class AuthorizedFileMutation
    {
        // The reviewed state the constructor binds: the snapshot, its pin, the delta and sections,
        // the elevated change, the owner token stamp, and the helper's portable flag, exchange
        // root and owner window.
        private readonly PermissionSnapshot _original;
        private readonly WindowsInspectionPin _pin;
        private readonly PermissionDelta _delta;
        private readonly PermissionSections _sections;
        private readonly ElevatedFileSecurityChange _change;
        private readonly WindowsPermissionToken.Stamp? _ownerToken;
        private readonly bool _portable;
        private readonly string _exchangeRoot;
        private readonly nint _owner;
    }
}
