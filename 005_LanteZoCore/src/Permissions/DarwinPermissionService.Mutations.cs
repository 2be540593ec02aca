/*
 * Performs one reviewed permission change on macOS and reads the result back, either through a
 * retained descriptor of the object (DescriptorMutation) or through its pinned parent directory
 * handle and leaf name (ParentMutation). On each route a check leaves an observation that a single
 * Apply consumes. Apply re-reads and compares the object before the native setter runs, and
 * Observe then stores the post-call read as the baseline for the next check. Shared fields hold
 * the last observation, a sticky folder-changed flag and a dispatched or pending marker, which
 * lets the fallback of MacMaterializationPolicy.Run report whether the native call was reached.
 * DirectoryWatch wraps a kqueue vnode filter polled without blocking, so a directory change
 * between reads is detected. TreeDirectory uses a namespace-only watch.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal sealed partial class DarwinPermissionService : IPermissionService
{
    /// <summary>
    /// Pairs the raw entry with the permission snapshot read from it, so SameObservation can
    /// compare a later read against an earlier one as a unit.
    /// </summary>
    private sealed record LaneObservation(Entry Entry, PermissionSnapshot Snapshot);

    private sealed partial class DescriptorMutation : IBoundPermissionMutation
    {
        /// <summary>
        /// Each check admits at most one dispatch, because this consumes the observation in
        /// _checked and a second Apply without a new check throws. Everything is re-read and
        /// compared before the native call, and any mismatch or read failure returns a refusal
        /// instead of calling.
        /// </summary>
        public PermissionMutationReturn Apply(PermissionDelta change)
        {
            LaneObservation prior = _checked ?? throw new InvalidOperationException("The Darwin descriptor must be rechecked before dispatch.");
            // Cleared before any further work, so a throwing component lookup or a refused
            // dispatch still leaves no stale check behind.
            _checked = null;
            // Matched by reference rather than equality, so only the exact delta instance that was
            // reviewed finds its component and its Before sections.
            ReviewedPermissionComponent component = _components.FirstOrDefault(item => ReferenceEquals(item.Change, change)) ?? throw new InvalidOperationException("Darwin requires the original reviewed component.");
            return MacMaterializationPolicy.Run(CancellationToken.None, () =>
            {
                LaneObservation observation;
                try
                {
                    if (!GroupAuthorityMatches(_groupAuthority, CancellationToken.None))
                        return new PermissionMutationReturn(null, false, true, null, false);
                    observation = ReadDescriptor(component.Before.Sections);
                    // Refuses if the object differs from the checked observation, if its name no
                    // longer leads to it, or if the requested mode sets bit 1024 while InFileGroup
                    // rejects the observed snapshot.
                    if (!SameObservation(prior, observation, component.Before.Sections) ||
                        !NameMatches(observation.Entry) ||
                        (change is ChangePermissionMode mode &&
                        (mode.Bits & 1024) != 0 &&
                        !InFileGroup(observation.Snapshot)))
                        return new PermissionMutationReturn(null, false, true, null, false);
                    // On an "hfs" binding the snapshot is re-admitted with the requested mode
                    // swapped in, so a mode that would fail exchange admission throws here and
                    // becomes a refusal before any call is made.
                    if (change is ChangePermissionMode owner && _binding.FileSystem == "hfs")
                        CheckExchangeAdmission(observation.Snapshot with
                        {
                            Mode = observation.Snapshot.Mode with { Value = owner.Bits }
                        });
                }
                catch (Exception ex) when (ex is ReadFailure or IOException or
                    NotSupportedException or UnauthorizedAccessException)
                {
                    // Only these read-side failures become a refusal; any other exception
                    // propagates.
                    return new PermissionMutationReturn(null, false, true,
                        null, false);
                }
                // Set before the native call, so if the Run fallback is reached it reports that
                // the call may have happened rather than a refusal.
                _dispatched = true;
                // A flags change that touches only bit 0x8000 goes through SetHidden with the
                // current flags; any other flags change patches the observed flags and writes them
                // as a whole.
                int result = change switch
                {
                    ChangePermissionMode posix => Fchmod(_descriptor,
                        posix.Bits),
                    ChangePermissionTimes times => SetTimes(_descriptor, null, times),
                    ChangePermissionFlags flags when flags.TouchedBits ==
                        0x8000ul => SetHidden(_descriptor,
                            observation.Entry.Flags, flags.Bits != 0),
                    ChangePermissionFlags flags => SetProtectedFlags(_descriptor,
                        PatchFlags(observation.Entry.Flags, flags)),
                    ApplyDarwinAcl apply => SetAcl(_descriptor, null, apply),
                    AssignPermissionPrincipal reassignment => SetGroup(_descriptor,
                        null, _subject, reassignment),
                    _ => throw new InvalidOperationException(
                        "The component is outside the Darwin descriptor route.")
                };
                return NativeResult(result);
            }, (_, _) =>
                _dispatched ? new PermissionMutationReturn(null, false, false) :
                    new PermissionMutationReturn(null, false, true));
        }
        /// <summary>
        /// Reads the object back after Apply. Both the Run fallback and these read failures produce
        /// a Stale, unavailable result through Unverified.
        /// </summary>
        public PermissionReadBack Observe(PermissionSections sections)
        {
            try
            {
                return MacMaterializationPolicy.Run(CancellationToken.None, () =>
                {
                    // The flush refusal is recorded but does not stop the read, so the snapshot is
                    // still returned when verification is unavailable.
                    string? refusal = FlushRefusal(_descriptor, _subject.RawLocator);
                    LaneObservation observed = ReadDescriptor(sections);
                    // Sticky: once a name check fails, every later read-back of this mutation
                    // reports the folder change.
                    _folderChanged |= !NameMatches(observed.Entry);
                    // Only a read that follows a dispatch becomes the baseline _previous. The flag
                    // is then reset, so a further read with no call in between leaves the baseline
                    // alone.
                    if (_dispatched) _previous = observed;
                    _dispatched = false;
                    if (refusal is not null)
                        return new PermissionReadBack(observed.Snapshot,
                            PermissionVerification.Unavailable, _folderChanged,
                            refusal, false);
                    return new PermissionReadBack(observed.Snapshot,
                        PermissionVerification.SameObject, _folderChanged,
                        _folderChanged ?
                            "The retained object was verified. Its original name or folder changed." : null,
                        false);
                }, (_, reason) => Unverified(sections, reason));
            }
            catch (Exception ex) when (ex is ReadFailure or IOException or
                NotSupportedException or UnauthorizedAccessException)
            {
                return Unverified(sections, ex.Message);
            }
        }
        /// <summary>
        /// Validates the descriptor against the pin in two passes. Mount, acting user, identity and
        /// owner are checked before the security read, and entry and mount are checked again
        /// afterwards, so a change during ReadSnapshot throws rather than returning a mixed
        /// observation.
        /// </summary>
        private LaneObservation ReadDescriptor(PermissionSections sections)
        {
            Mount mount = ReadMount(_descriptor);
            if (EffectiveUser() != _user || mount != _pin.Mount)
                throw new PermissionBindingConflictException("The retained object's mount or acting user changed.");
            Entry entry = ReadEntry(_descriptor, null);
            if (!SameIdentity(entry, _pin.Entry) || entry.Owner != _user)
                throw new PermissionBindingConflictException("The retained descriptor no longer corroborates the reviewed identity or owner.");
            // The link count comes from the live entry rather than the pin, so adding or removing
            // a hard link does not by itself break this route; SameIdentity ignores links as well.
            PermissionBinding live = _binding with { LinkCount = entry.Links };
            PermissionSnapshot snapshot = ReadSnapshot(_subject, live, sections,
                _descriptor, null, entry, mount);
            CheckExchangeAdmission(snapshot);
            // Whole-entry equality, which is stricter than SameIdentity: any change to the entry
            // during the security read counts as a conflict.
            if (ReadEntry(_descriptor, null) != entry || ReadMount(_descriptor) != _pin.Mount)
                throw new PermissionBindingConflictException("The retained descriptor changed while its security was read.");
            return new LaneObservation(entry, snapshot);
        }
        /// <summary>
        /// Checks the path side. The pinned directory must still be the same directory on the same
        /// parent mount, and its leaf must name the same object. ReadFailure or IOException yields
        /// false; other exceptions pass through.
        /// </summary>
        private bool NameMatches(Entry entry)
        {
            try
            {
                SafeFileHandle directory = OpenDirectory(_pin.Directory);
                try
                {
                    return (UnixFiles.Stat(directory)?.Identity == _pin.Identity)
                        && ReadMount(directory) == _pin.ParentMount
                        && SameIdentity(ReadEntry(directory, _pin.Leaf), entry);
                }
                finally { directory.Dispose(); }
            }
            catch (Exception ex) when (ex is ReadFailure or IOException)
            {
                return false;
            }
        }
        /// <summary>
        /// Compares object, file system and kind only, so differences in mode, owner or links
        /// between the two entries do not affect the result.
        /// </summary>
        private static bool SameIdentity(Entry first, Entry second) =>
            first.Object == second.Object && first.FileSystem == second.FileSystem &&
            first.Kind == second.Kind;
        private PermissionReadBack Unverified(PermissionSections sections, string reason) =>
            new(Unavailable(_subject, sections, PermissionReadStatus.Stale,
                reason, null), PermissionVerification.Unavailable, false,
                $"The original Darwin descriptor could not be verified after the call. {reason}", false);
        public void Dispose() => _pin.Dispose();
    }

    /// <summary>
    /// Changes the object through the pinned parent handle and leaf name with the *At calls. It
    /// also watches that parent with a kqueue, so a namespace event between reads counts as a
    /// conflict or as a folder change.
    /// </summary>
    private sealed class ParentMutation : IBoundPermissionMutation
    {
        private readonly PermissionSubject subject;
        private readonly PermissionBinding binding;
        private readonly InspectionPin pin;
        private readonly uint user;
        private readonly ImmutableArray<ReviewedPermissionComponent> components;
        private readonly DarwinGroupAuthority groupAuthority;
        /// <summary>
        /// Created on the pin's handle in the constructor and drained at each check, dispatch and
        /// read-back.
        /// </summary>
        private readonly DirectoryWatch _watch;
        /// <summary>
        /// _checked holds the observation for the next Apply. _previous holds the read-back after
        /// the last dispatched call, and the next check is compared against it.
        /// </summary>
        private LaneObservation? _checked, _previous;
        /// <summary>
        /// Set just before the native call and cleared by ReadBack. While it is non-null, the Run
        /// fallback treats the call as reached.
        /// </summary>
        private ReviewedPermissionComponent? _pending;
        /// <summary>
        /// Remembered after a verified call leaves a directory group- or other-writable, so later
        /// reads keep passing that mode to AdmitEntry.
        /// </summary>
        private ushort? _expectedWritableDirectory;
        private PermissionRevision? _expectedDirectoryAcl;
        private bool _folderChanged;
        public ParentMutation(PermissionSubject subject, PermissionBinding binding, InspectionPin pin, uint user, ImmutableArray<ReviewedPermissionComponent> components, DarwinGroupAuthority groupAuthority) { this.subject = subject; this.binding = binding; this.pin = pin; this.user = user; this.components = components; this.groupAuthority = groupAuthority; _watch = new DirectoryWatch(this.pin.Handle); }
        /// <summary>
        /// Clears _checked first so a failed check leaves nothing for Apply to consume. Read
        /// failures are converted into PermissionBindingConflictException.
        /// </summary>
        public PermissionSnapshot CheckCurrent(PermissionSections sections, CancellationToken cancellation)
        {
            _checked = null;
            try { _checked = ReadBefore(sections, cancellation); return _checked.Snapshot; }
            catch (Exception ex) when (ex is ReadFailure or IOException or NotSupportedException or UnauthorizedAccessException) { throw new PermissionBindingConflictException(ex.Message); }
        }
        /// <summary>
        /// The first TakeChanges discards events queued earlier, and the second, after ReadLane,
        /// detects a change during the read. The fallback throws IOException, which CheckCurrent
        /// turns into a conflict. Before any dispatch _previous is null, so only a quiet watch is
        /// required.
        /// </summary>
        private LaneObservation ReadBefore(PermissionSections sections, CancellationToken ct) => MacMaterializationPolicy.Run(ct, () =>
        {
            if (!GroupAuthorityMatches(this.groupAuthority, ct)) throw new PermissionBindingConflictException("The ordinary macOS group credential changed.");
            _watch.TakeChanges();
            LaneObservation first = ReadLane(sections);
            if (!_watch.TakeChanges() && (_previous is null || SameObservation(_previous, first, sections))) return first;
            throw new PermissionBindingConflictException("The original entry or parent changed before the next call.");
        }, (_, reason) => throw new IOException(reason));
        public PermissionMutationReturn Apply(PermissionDelta change)
        {
            // As on the descriptor route, one check allows exactly one Apply.
            LaneObservation prior = _checked ?? throw new InvalidOperationException("Darwin requires a current checked binding before dispatch.");
            _checked = null;
            ReviewedPermissionComponent component = components.FirstOrDefault(item => ReferenceEquals(item.Change, change)) ?? throw new InvalidOperationException("Darwin requires the original reviewed component.");
            return MacMaterializationPolicy.Run(CancellationToken.None, () =>
            {
                LaneObservation observation;
                try
                {
                    if (!GroupAuthorityMatches(groupAuthority, CancellationToken.None))
                        return new PermissionMutationReturn(null, false, true, null, false);
                    observation = ReadLane(component.Before.Sections);
                    // Also refuses if the watch saw any event since the check, even when the
                    // re-read observation matches.
                    if (!SameObservation(prior, observation, component.Before.Sections) ||
                        (change is ChangePermissionMode mode &&
                        (mode.Bits & 1024) != 0 && !InFileGroup(observation.Snapshot)) ||
                        _watch.TakeChanges())
                        return new PermissionMutationReturn(null, false, true, null, false);
                }
                catch (Exception ex) when (ex is ReadFailure or IOException or NotSupportedException or UnauthorizedAccessException) { return new PermissionMutationReturn(null, false, true, null, false); }
                _pending = component;
                // Mode goes through ChangeModeAt with AtNoFollowAny. Every flags change goes
                // through MacFinderHidden.SetFlagsAt on the patched flags, with no separate
                // hidden-only case.
                int result = change switch
                {
                    ChangePermissionMode posix => ChangeModeAt(pin.Handle, pin.Leaf, posix.Bits, AtNoFollowAny),
                    ChangePermissionTimes times => SetTimes(pin.Handle, pin.Leaf, times),
                    ChangePermissionFlags flags => MacFinderHidden.SetFlagsAt(pin.Handle, pin.Leaf, PatchFlags(observation.Entry.Flags, flags)), ApplyDarwinAcl apply => SetAcl(pin.Handle, pin.Leaf, apply), AssignPermissionPrincipal reassignment => SetGroup(pin.Handle, pin.Leaf, subject, reassignment), _ => throw new InvalidOperationException("The component is outside the Darwin parent route.") };
                return NativeResult(result);
            }, (_,_) => _pending is null ? new PermissionMutationReturn(null, false, true, null, false) : new PermissionMutationReturn(null, false, false));
        }
        public PermissionReadBack Observe(PermissionSections sections)
        {
            try { return MacMaterializationPolicy.Run(CancellationToken.None, () => ReadBack(sections), (_, reason) => Unverified(sections, reason)); }
            catch (Exception ex) when (ex is ReadFailure or IOException or NotSupportedException or UnauthorizedAccessException) { return Unverified(sections, ex.Message); }
        }
        PermissionReadBack ReadBack(PermissionSections sections)
        {
            // Drains events caused around the call before reading; they are folded into
            // _folderChanged instead of failing the read.
            bool keepMetadataName = _watch.TakeChanges();
            // Falls back to the remembered writable mode or ACL revision when the pending change
            // is not of that kind, so a directory that an earlier call made writable is still
            // admitted.
            ushort? expectedBits = _pending?.Change is ChangePermissionMode mode ? mode.Bits : _expectedWritableDirectory;
            PermissionRevision? expectedAcl = _pending?.Change is ApplyDarwinAcl ? _pending.Expected : _expectedDirectoryAcl;
            // The refusal is only reported after the read, as on the descriptor route.
            string? refusal = FlushRefusal(pin.Handle, subject.RawLocator);
            LaneObservation observed = ReadLane(sections, expectedBits, expectedAcl);
            _folderChanged |= keepMetadataName | _watch.TakeChanges();
            if (_pending is not null)
            {
                _previous = observed;
                // Because + binds before &, the mask is 18, the group-write and other-write bits.
                // Mode 0775 is 509, and 509 & 18 = 16, so it is remembered. Mode 0755 is 493, and
                // 493 & 18 = 0, so it is not. It is also remembered only when the read revision
                // equals the reviewed Expected.
                if (observed.Entry.Kind == PermissionObjectKind.Directory &&
                    expectedBits == observed.Entry.Mode && (observed.Entry.Mode & 2 + 16) != 0)
                    if (RequireRevision(observed.Snapshot, _pending.Expected.Sections) == _pending.Expected) _expectedWritableDirectory = expectedBits;
                // The ACL expectation is kept only when the read-back revision equals it exactly.
                if (observed.Entry.Kind == PermissionObjectKind.Directory && expectedAcl is PermissionRevision expected)
                    if (RequireRevision(observed.Snapshot, expected.Sections) == expected) _expectedDirectoryAcl = expected;
                // Cleared after the read-back so the next Apply's fallback starts from not
                // reached.
                _pending = null;
            }
            if (refusal is not null)
                return new PermissionReadBack(observed.Snapshot,
                    PermissionVerification.Unavailable, _folderChanged, refusal,
                    false);
            return new PermissionReadBack(observed.Snapshot,
                PermissionVerification.SameObject, _folderChanged,
                _folderChanged ?
                "The reviewed entry matched after the call. The original parent directory changed during the operation." : null,
                false);
        }
        /// <summary>
        /// Reports the snapshot as Stale with verification unavailable, and never as a folder
        /// change.
        /// </summary>
        PermissionReadBack Unverified(PermissionSections sections, string reason) => new(Unavailable(subject, sections, PermissionReadStatus.Stale, reason, null), PermissionVerification.Unavailable, false, $"The change may have reached another object. The original Darwin binding could not be verified. {reason}", false);
        private LaneObservation ReadLane(
            PermissionSections sections,
            ushort? expectedWritableDirectory = null,
            PermissionRevision? expectedDirectoryAcl = null)
        {
            if (EffectiveUser() != user) throw new PermissionBindingConflictException("The ordinary Darwin user changed.");
            Mount mount = ReadMount(pin.Handle);
            if (mount != this.pin.Mount) throw new PermissionBindingConflictException("The original Darwin mount changed.");
            // admit the namespace before the entry, then re-read.
            Entry parent = ReadAdmittedParent(pin.Handle, this.pin.Identity, mount, user, subject.Authority.Id);
            Entry entry = ReadEntry(pin.Handle, pin.Leaf);
            // Unlike the descriptor route, the link count must equal the pinned one and the file
            // system id must equal the mount's, so adding a hard link breaks this binding.
            if (entry.Object != this.pin.Entry.Object ||
                entry.FileSystem != mount.Id ||
                entry.Kind != this.pin.Entry.Kind ||
                entry.Owner != user ||
                entry.Links != this.pin.Entry.Links)
                throw new PermissionBindingConflictException("The original entry no longer matches its reviewed identity or authority.");
            PermissionSnapshot snapshot = ReadSnapshot(subject, binding,
                sections, pin.Handle, pin.Leaf, entry, mount);
            // The final argument is true only for a directory whose read revision equals the
            // expected ACL revision exactly.
            AdmitEntry(snapshot, entry, user, expectedWritableDirectory,
                entry.Kind == PermissionObjectKind.Directory &&
                expectedDirectoryAcl is { } expected &&
                RequireRevision(snapshot, expected.Sections) == expected);
            // Reopens the directory by path and compares it against the handle's view: directory
            // identity, mount, the "." entry against the admitted parent, and the leaf against the
            // entry just read. A rename or replacement during the read therefore throws.
            SafeFileHandle current = OpenDirectory(this.pin.Directory);
            try
            {
                if (UnixFiles.Stat(current)?.Identity != this.pin.Identity ||
                    ReadMount(current) != mount || ReadEntry(pin.Handle, ".") != parent ||
                    ReadEntry(pin.Handle, pin.Leaf) != entry)
                    throw new PermissionBindingConflictException("The original Darwin namespace changed while reading security.");
                return new LaneObservation(entry, snapshot);
            }
            finally { current.Dispose(); }
        }
        /// <summary>
        /// Disposes the watch before the pin whose handle it observes.
        /// </summary>
        public void Dispose() { _watch.Dispose(); pin.Dispose(); }
    }

    /// <summary>
    /// Wraps a kqueue holding one vnode filter on a directory handle. The handle's numeric value
    /// serves as the event identifier, and the watch does not own that handle.
    /// </summary>
    private sealed class DirectoryWatch : IDisposable
    {
        private const short VnodeFilter = -4;
        private const ushort AddAndClear = 0x0001 | 0x0020;
        private const ushort ErrorOrEof = 0x4000 | 0x8000;
        private const uint Watched = 0x01 | 0x02 | 0x08 | 0x20 | 0x40;
        /// <summary>
        /// A subset of Watched. An event carrying any of these bits makes TakeChanges throw, while
        /// note bits 0x02 and 0x08 only report a change.
        /// </summary>
        private const uint Invalidated = 0x01 | 0x20 | 0x40;
        private readonly SafeFileHandle _queue;
        private readonly nuint _identifier;
        internal unsafe DirectoryWatch(SafeFileHandle parent, bool namespaceOnly = false)
        {
            // Watched without bit 0x08, so those events are not registered.
            const uint NamespaceEvents = 0x01 | 0x02 | 0x20 | 0x40;
            int queue = Kqueue();
            if (queue < 0) throw WatchFailure();
            // Owned by the watch and closed by Dispose.
            _queue = new SafeFileHandle((nint)queue, true);
            _identifier = (nuint)parent.DangerousGetHandle();
            try
            {
                // A failure here or at registration disposes the queue before rethrowing, so a
                // failed constructor leaves no open queue.
                if (SetDescriptorFlags(_queue, 2, 0, 0, 0, 0, 0, 0, 1) != 0) throw WatchFailure();
                // Added with clear semantics, so retrieving an event resets the filter and a later
                // poll reports only new activity.
                var change = new VnodeEvent { Identifier = _identifier, Filter = VnodeFilter, Flags = AddAndClear, Note = namespaceOnly ? NamespaceEvents : Watched };
                if (Kevent(_queue, &change, 1, null, 0, null) != 0) throw WatchFailure();
            }
            catch { _queue.Dispose(); throw; }
        }
        /// <summary>
        /// Polls with a zero timeout for at most one event, so it never blocks. Returns false when
        /// nothing is pending and true for a plain change. An unexpected identifier or filter, an
        /// error or end-of-file flag, or an invalidating note throws
        /// PermissionBindingConflictException.
        /// </summary>
        internal unsafe bool TakeChanges()
        {
            Timespec wait = default;
            VnodeEvent observed;
            int count = Kevent(_queue, null, 0, &observed, 1, &wait);
            if (count < 0) throw WatchFailure();
            if (count == 0) return false;
            if (observed.Identifier != _identifier || observed.Filter != VnodeFilter || (observed.Flags & ErrorOrEof) != 0 || (observed.Note & Invalidated) != 0)
                throw new PermissionBindingConflictException("The original parent directory watch was invalidated.");
            return true;
        }
        public void Dispose() => _queue.Dispose();
        /// <summary>
        /// Must be built right after the failing native call, so that the last P/Invoke error is
        /// the one reported.
        /// </summary>
        private static IOException WatchFailure() => new($"The Darwin directory watch failed (errno {Marshal.GetLastPInvokeError()}).");
    }

    private sealed partial class TreeDirectory : IDisposable
    {
        /// <summary>
        /// Namespace-only watch, so events with note bit 0x08 on this directory are not seen.
        /// </summary>
        private readonly DirectoryWatch _watch;
        private bool _namespaceChanged;
        internal PermissionSubject Subject { get; }
        internal PermissionBinding Binding { get; }
        internal Entry Entry { get; }
        internal PermissionRevision Baseline { get; }
        internal SafeFileHandle Handle { get; }
        internal DarwinAcl ProjectedAcl { get; }
        /// <summary>
        /// Takes ownership of handle on failure: if the watch cannot be created, the handle is
        /// disposed before the exception propagates.
        /// </summary>
        internal TreeDirectory(PermissionSubject subject, PermissionBinding binding, Entry entry, PermissionRevision baseline, SafeFileHandle handle, DarwinAcl projectedAcl)
        {
            Subject = subject; Binding = binding; Entry = entry; Baseline = baseline; Handle = handle; ProjectedAcl = projectedAcl;
            try { _watch = new DirectoryWatch(handle, namespaceOnly: true); } catch { handle.Dispose(); throw; }
        }
        /// <summary>
        /// Sticky: each read drains the pending event and ORs it in, so once true it stays true.
        /// </summary>
        internal bool NamespaceChanged => _namespaceChanged |= _watch.TakeChanges();
    }
}
