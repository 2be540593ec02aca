/*
 * Holds one opened EFS item (a file or directory) plus its held ancestor chain, and drives an
 * encrypt or decrypt of that item. PrepareMutation inspects the item, may resolve the recovery
 * approval, checks key and native status, and records sparse-stream layouts; ApplyAdmitted must
 * follow on the same binding, re-checks all of this, makes the native call through _invoke, and
 * then verifies the result. Directory bindings create child bindings lazily through
 * EnumerateChildren. Children share the root's pin, Windows path and consent, and are disposed
 * with their parent. Every public step first runs Check, so a stale pin, allowance or invoking
 * user stops work before any native call.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Recovery;
using static LanteZo.Platform.Windows.WindowsStorageTransformInterop;

namespace LanteZo.Platform.Windows;

internal sealed partial class WindowsStorageTransforms :
    IStorageTransforms,
    IStorageEfsSetup
{
    internal sealed partial record EfsNativeReturn;

    private sealed partial class EfsPathBinding : IStorageEfsObjectLease
    {
        /// <summary>
        /// Pin shared by the root and every child; Check requires it to stay alive and uses its
        /// invoker SID and adapter for key probes.
        /// </summary>
        private readonly Pin _pin;
        private readonly NativePath _path;
        /// <summary>
        /// Held Windows path nodes shared down the tree; only the root disposes it, and
        /// ValidateSpelling re-checks each of its nodes.
        /// </summary>
        private readonly NativePath _windows;
        private readonly EfsPathBinding? _parent;
        /// <summary>
        /// The top binding of this tree: a root points to itself, a child inherits its parent's
        /// root, which BelongsTo compares by reference.
        /// </summary>
        private readonly EfsPathBinding _root;
        /// <summary>
        /// Leaf facts of the root as first admitted; every binding in the tree compares the pin
        /// handle's current facts against these.
        /// </summary>
        private readonly NodeFacts _reviewedRoot;
        private readonly NodeFacts _admitted;
        /// <summary>
        /// Set when the directory cursor reported a mismatch for this child; Observe then reports
        /// both states as Unknown instead of inspecting.
        /// </summary>
        private readonly StorageProblem? _cursorProblem;
        /// <summary>
        /// The native allowance current at construction; Check refuses once a different instance
        /// becomes current.
        /// </summary>
        private readonly StorageNativeAllowance _allowance;
        private readonly StorageEfsConsent _consent;
        /// <summary>
        /// Mutable because PrepareMutation may fill it once from _resolveRecovery; children receive
        /// the value current when they are created.
        /// </summary>
        private StorageEfsRecoveryApproval? _recovery;
        private readonly bool _requireRecovery;
        private readonly Func<CancellationToken, StorageEfsRecoveryApproval>? _resolveRecovery;
        private readonly Func<string, StorageAction, EfsNativeReturn> _invoke;
        private readonly string _apiPath;
        /// <summary>
        /// Observation stored by PrepareMutation and consumed once by ApplyAdmitted; null means no
        /// usable preparation exists.
        /// </summary>
        private StorageObservation? _prepared;
        /// <summary>
        /// Whether the prepared observation needed a change; ApplyAdmitted refuses to call Windows
        /// if preparation saw nothing to do but the state now differs.
        /// </summary>
        private bool _preparedNeeded;
        /// <summary>
        /// Set once PromoteEfsGuards has run for this binding, so guards are promoted at most once.
        /// </summary>
        private bool _guards;
        /// <summary>
        /// Set by the acceptance callback of StorageKeyWaitException; afterwards
        /// ConfirmKeyReachable no longer raises the key wait.
        /// </summary>
        private bool _keyWaitAccepted;
        private bool _disposed;
        /// <summary>
        /// Live children; each child adds itself on construction and removes itself on disposal.
        /// </summary>
        private readonly HashSet<EfsPathBinding> _children = new();
        private WindowsStorageDirectoryCursor? _cursor;
        /// <summary>
        /// Entries already read from the cursor but not yet turned into child bindings, kept across
        /// enumerations.
        /// </summary>
        private readonly Queue<WindowsStorageDirectoryCursor.Entry> _pendingEntries = new();
        /// <summary>
        /// Guards against two concurrent consumers of the same cursor.
        /// </summary>
        private bool _enumerating;
        internal ImmutableArray<WindowsEfsStream> PreparedStreams { get; private set; } =
            ImmutableArray<WindowsEfsStream>.Empty;

        /// <summary>
        /// Builds a root binding when parent is null, otherwise a child that inherits root,
        /// reviewed root facts and pin, and registers with the parent.
        /// </summary>
        internal EfsPathBinding(
            Pin pin, NativePath path, NativePath windows,
            StorageEfsConsent consent,
            Func<string, StorageAction, EfsNativeReturn> invoke,
            StorageEfsRecoveryApproval? recovery,
            bool requireRecovery,
            Func<CancellationToken, StorageEfsRecoveryApproval>? resolveRecovery,
            EfsPathBinding? parent = null, string? capturedPath = null,
            StorageProblem? cursorProblem = null)
        {
            _pin = pin; _path = path; _windows = windows; _consent = consent;
            _invoke = invoke; _parent = parent;
            _root = parent?._root ?? this;
            // For a root, this is its own leaf; e.g. a child two levels deep still validates
            // against the root's original facts.
            _reviewedRoot = parent?._reviewedRoot ?? path.LeafFacts;
            _cursorProblem = cursorProblem;
            _recovery = recovery;
            _requireRecovery = requireRecovery;
            _resolveRecovery = resolveRecovery;
            _allowance = StorageNativeAllowance.RequireCurrent();
            // Children pass their composed path; a root falls back to the pin's target path.
            Path = capturedPath ?? pin.Target.Path;
            _admitted = path.LeafFacts;
            Identity = _admitted.Identity;
            // The string handed to native EFS calls, derived from the held path and the displayed
            // path.
            _apiPath = EfsApiPath(path, Path);
            parent?._children.Add(this);
        }

        public string Path { get; }
        public StorageObjectIdentity Identity { get; }
        /// <summary>
        /// Size is taken from facts at admission, not re-read; directories report zero.
        /// </summary>
        public long RewrittenBytes(StorageAction action) =>
            _admitted.IsDirectory ? 0 : RewriteLength(action, _admitted.Attributes, _admitted.Size);
        public StorageEfsRecoveryApproval? RecoveryApproval => _recovery;

        /// <summary>
        /// Reference check against the owning adapter, so a binding from another adapter instance
        /// is not accepted.
        /// </summary>
        internal bool IsFrom(WindowsStorageTransforms adapter) =>
            ReferenceEquals(_pin.Adapter, adapter);

        /// <summary>
        /// Reads the user and key associations of an item that is currently EFS encrypted, after
        /// promoting guards; the callback re-observes during the query so a change aborts it.
        /// </summary>
        internal StorageEfsAssociationSnapshot ReadAssociations(CancellationToken ct)
        {
            Check();
            var before = Observe(ct);
            if (before.Ineligible is { } ineligible)
                throw new StorageInspectionException(ineligible, null);
            if (before.Efs != StorageObservationState.Yes)
                throw Refuse("efs-association-state",
                    "The held item is not known to be EFS encrypted.");
            EnsureGuards(ct);
            return WindowsEfsAssociations.Read(
                _apiPath, Identity, _pin.InvokerSid, _pin.Adapter._efsKeys,
                token =>
                {
                    // Runs inside the certificate query; if the item stops being encrypted or
                    // becomes ineligible the read throws a Changed problem.
                    var now = Observe(token);
                    if (now.Efs != StorageObservationState.Yes ||
                        now.Ineligible is not null)
                        throw Changed("efs-association-changed",
                            "The held encrypted item changed during its certificate query.");
                }, ct);
        }

        /// <summary>
        /// Precondition for every operation: not disposed, pin alive, parent not disposed,
        /// allowance unchanged and the same invoking user.
        /// </summary>
        private void Check()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_pin.IsAlive || _parent?._disposed == true ||
                !ReferenceEquals(
                    StorageNativeAllowance.RequireCurrent(), _allowance))
                throw Changed("review-pin",
                    "The EFS path requires its original live review pin and native owner.");
            // Compares the current EFS invoker against the SID captured in the pin, so a change of
            // user between steps stops the binding.
            if (WindowsStorageTransforms.EfsInvoker() != _pin.InvokerSid)
                throw Changed("efs-invoker", "The invoking EFS user changed.");
        }

        /// <summary>
        /// Returns the item's current EFS state for the consented action, validating the held path
        /// spelling and ancestors.
        /// </summary>
        public StorageObservation Observe(CancellationToken ct)
        {
            Check();
            // A cursor problem short-circuits inspection; the directory flag comes from the held
            // leaf facts.
            if (_cursorProblem is { } traversalProblem)
                return new StorageObservation(
                    StorageObservationState.Unknown,
                    StorageObservationState.Unknown,
                    Identity, _path.LeafFacts.IsDirectory, traversalProblem);
            // Children inspect first and validate spelling only when the result is eligible or
            // only marked read-only, so an already ineligible child is reported without a spelling
            // failure.
            if (_parent is not null)
            {
                var child = WindowsStorageTransforms.Inspect(
                    _path, _windows.LeafFacts.Identity, ct)
                    .For(_consent.Action);
                if (child.Ineligible is null ||
                    child.Ineligible.Code == "read-only-file")
                    ValidateSpelling(ct);
                return child;
            }
            // The root validates before inspecting, so any path change throws rather than
            // returning an observation.
            ValidateSpelling(ct);
            return WindowsStorageTransforms.Inspect(
                    _path, _windows.LeafFacts.Identity, ct)
                .For(_consent.Action);
        }

        /// <summary>
        /// First half of a mutation: records the observation and whether a change is needed, for
        /// ApplyAdmitted on this same binding.
        /// </summary>
        public StorageObservation PrepareMutation(
            StorageAction action, CancellationToken ct)
        {
            RequireAction(action);
            // Cleared first so that if any check below throws, ApplyAdmitted finds no preparation
            // and refuses.
            _prepared = null;
            var before = InspectMutationPrerequisites(ct);
            // Recovery approval is resolved lazily only for an encrypt that is actually needed;
            // the item is inspected again because resolution may take time.
            if (before.Ineligible is null && action == StorageAction.Encrypt &&
                WindowsStorageTransforms.NeedsChange(before.Efs, action) &&
                _recovery is null && _resolveRecovery is not null)
            {
                _recovery = _resolveRecovery(ct);
                before = InspectMutationPrerequisites(ct);
            }
            // The recovery key is checked only when a change is still needed after any
            // re-inspection.
            if (before.Ineligible is null &&
                WindowsStorageTransforms.NeedsChange(before.Efs, action))
                RequireRecoveryKey(action, ct);
            _preparedNeeded = before.Ineligible is null &&
                WindowsStorageTransforms.NeedsChange(before.Efs, action);
            _prepared = before;
            return before;
        }

        /// <summary>
        /// Gathers everything a needed change requires: key reachability, guards, native status and
        /// sparse stream layouts, re-observing after each step that could race.
        /// </summary>
        private StorageObservation InspectMutationPrerequisites(
            CancellationToken ct)
        {
            // Reset so a preparation that ends early leaves no stale layouts from an earlier run.
            PreparedStreams = ImmutableArray<WindowsEfsStream>.Empty;
            var before = Observe(ct);
            if (before.Ineligible is null &&
                WindowsStorageTransforms.NeedsChange(before.Efs, _consent.Action))
            {
                // Only the first preparation confirms key reach and promotes guards; if the item
                // changed meanwhile the fresh observation is returned without status or stream
                // reads.
                if (!_guards)
                {
                    ConfirmKeyReachable(before, ct);
                    EnsureGuards(ct);
                    before = Observe(ct);
                    if (before.Ineligible is not null ||
                        !WindowsStorageTransforms.NeedsChange(
                            before.Efs, _consent.Action))
                        return before;
                }
                // Native status must agree with the observed state before stream layouts are
                // captured for ApplyAdmitted to compare.
                RequireNativeStatus(before, ct);
                PreparedStreams = WindowsEfsStreams.Read(
                    _path.Leaf.File, Identity, before.IsDirectory, ct);
                before = Observe(ct);
            }
            return before;
        }

        /// <summary>
        /// Second half of a mutation: re-checks everything without cancellation, calls Windows once
        /// at most, and classifies the outcome by observing afterwards rather than trusting the
        /// native return.
        /// </summary>
        public StorageMutationResult ApplyAdmitted(StorageAction action)
        {
            RequireAction(action);
            var before = _prepared ?? throw new InvalidOperationException(
                "Prepare the same EFS object before durable intent and atomic call admission.");
            // Consumed here so every ApplyAdmitted needs its own fresh PrepareMutation.
            _prepared = null;
            var called = false;
            StorageObservation? after = null;
            StorageEfsResultKeys? observedKeys = null;
            try
            {
                // The prepared observation only proves preparation happened; the decision below
                // uses a fresh observation.
                before = Observe(CancellationToken.None);
                if (before.Ineligible is { } blocked)
                    return new(before, before, StorageEffect.Skipped, blocked);
                if (!WindowsStorageTransforms.NeedsChange(before.Efs, action))
                    return new(before, before, StorageEffect.AlreadyAdmitted, null);
                // Example: preparation saw the item already decrypted, then something encrypted
                // it; the call is refused instead of acting on an unprepared state.
                if (!_preparedNeeded)
                    return new(before, before, StorageEffect.PrepareFailedNoWrite,
                        WindowsStorageTransforms.Problem(StorageReasonKind.Changed,
                            "new-preparation-required",
                            "The EFS state changed after no-op preparation; no native call was attempted."));
                // Sparse layouts must match those captured at preparation, and are kept to compare
                // after the call.
                var boundaries = WindowsEfsStreams.Read(
                    _path.Leaf.File, Identity, before.IsDirectory, CancellationToken.None);
                if (!WindowsEfsStreams.SameSparseLayouts(PreparedStreams, boundaries))
                    return new(before, before, StorageEffect.PrepareFailedNoWrite,
                        WindowsStorageTransforms.Problem(
                            StorageReasonKind.Changed, "efs-sparse-preparation-changed",
                            "The observed sparse stream layouts changed after preparation. No EFS call was attempted."));
                // Recovery key and native status are re-checked, then the item observed once more,
                // as close to the call as possible.
                RequireRecoveryKey(action, CancellationToken.None);
                RequireNativeStatus(before, CancellationToken.None);
                before = Observe(CancellationToken.None);
                if (before.Ineligible is { } changed)
                    return new(before, before,
                        StorageEffect.PrepareFailedNoWrite, changed);
                if (!WindowsStorageTransforms.NeedsChange(before.Efs, action))
                    return new(before, before, StorageEffect.AlreadyAdmitted, null);
                // From here any failure is reported as attempted, since the native call may have
                // had an effect.
                called = true;
                var returned = _invoke(_apiPath, action);
                after = Observe(CancellationToken.None);
                // Only a definite Yes or No state after the call counts; anything else is
                // Unverified.
                if (after.Ineligible is not null ||
                    after.Efs is not (StorageObservationState.Yes or StorageObservationState.No))
                    return Result(after, StorageEffect.Unverified,
                        (after.Ineligible ?? WindowsStorageTransforms.Problem(
                            StorageReasonKind.Unsupported, "efs-postcondition-unknown",
                            "The held EFS effect could not be established.")));
                // After a reviewed encrypt, the resulting associations must match the reviewed key
                // evidence for the invoking user.
                if (_recovery is { } reviewedRecovery &&
                    after.Efs == StorageObservationState.Yes)
                {
                    var associations = ReadAssociations(CancellationToken.None);
                    observedKeys = StorageEfsResultKeys.FromAssociation(
                        associations, reviewedRecovery.InvokerSid);
                    if (!observedKeys.Matches(reviewedRecovery.Evidence))
                    {
                        // Looks for the same user bound to a different certificate to name it in
                        // the message.
                        var other = associations.Users.FirstOrDefault(
                            user => user.Sid == reviewedRecovery.InvokerSid &&
                                user.CertificateSha1 != reviewedRecovery.CertificateSha1);
                        var observed = other is null ?
                            "The resulting association could not be confirmed against the reviewed key."
                            : "Windows associated an unexpected key for this user (" +
                                other.CertificateSha1 + ").";
                        return Result(after, StorageEffect.Unverified, WindowsStorageTransforms.Problem(
                            StorageReasonKind.Mismatch,
                            "efs-recovery-review-required",
                            observed +
                            " The item is encrypted. Review its recovery arrangement before starting further work. Reviewed key " +
                            reviewedRecovery.CertificateSha1 + "."));
                    }
                }
                // The call must not change any sparse stream's state, length or hole ranges.
                var completedBoundaries = WindowsEfsStreams.Read(
                    _path.Leaf.File, Identity, after.IsDirectory,
                    CancellationToken.None);
                if (!WindowsEfsStreams.SameSparseLayouts(
                    boundaries, completedBoundaries))
                    return Result(after, StorageEffect.Unverified, WindowsStorageTransforms.Problem(
                        StorageReasonKind.Unsupported,
                        "efs-sparse-postcondition-changed",
                        "A sparse stream's state, length or reported hole ranges changed. Review the file before continuing."));
                // Observed success wins even over a failed native return, which is still reported
                // as a Busy problem carrying the error code.
                if (!WindowsStorageTransforms.NeedsChange(after.Efs, action))
                    return Result(after, StorageEffect.Applied, returned.Succeeded ? null :
                        WindowsStorageTransforms.Problem(StorageReasonKind.Busy,
                            $"efs-native-{returned.Error}",
                            "The desired held EFS state was observed after a failed native return."));
                // State not reached: a success return gives Unverified, a failure return gives
                // Failed.
                return Result(after,
                    returned.Succeeded ?
                        StorageEffect.Unverified : StorageEffect.Failed,
                    WindowsStorageTransforms.Problem(
                    returned.Succeeded ?
                        StorageReasonKind.Unsupported : StorageReasonKind.Busy,
                    "efs-postcondition",
                    returned.Succeeded ?
                        "Windows returned success without the requested held EFS state. Another item might have changed; stop and inspect the scope." :
                        $"Windows did not establish the requested held EFS state (error {returned.Error})."));
            }
            catch (Exception exception)
            {
                // An inspection failure before the call keeps its own problem and has no after
                // observation.
                if (!called &&
                    exception is StorageInspectionException inspection)
                    return new(before, null, StorageEffect.PrepareFailedNoWrite,
                        inspection.Problem);
                // Other exceptions are wrapped; the call flag decides between unverified
                // postcondition and a no-write precall failure.
                return new(before, after,
                    called ? StorageEffect.Unverified : StorageEffect.PrepareFailedNoWrite,
                    WindowsStorageTransforms.Problem(StorageReasonKind.Unsupported,
                        called ? "efs-postcondition-unreadable" : "efs-precall-failed",
                        called ?
                            $"The complete postcondition of the EFS call could not be verified: {exception.Message}" :
                            $"No EFS call was attempted: {exception.Message}"))
                    {
                        NativeCallAttempted = called,
                        EfsKeys = observedKeys
                    };
            }

            // Every result built after the call flags the attempt and carries any observed keys.
            StorageMutationResult Result(
                StorageObservation observed, StorageEffect effect, StorageProblem? problem) =>
                new(before, observed, effect, problem)
                {
                    NativeCallAttempted = true,
                    EfsKeys = observedKeys
                };
        }

        /// <summary>
        /// A binding only performs the action that was consented to when it was created.
        /// </summary>
        private void RequireAction(StorageAction action)
        {
            if (action != _consent.Action)
                throw new ArgumentException(
                    "This EFS binding belongs to one acknowledged action.",
                    nameof(action));
        }

        /// <summary>
        /// Promotes EFS guards for the held path once per binding.
        /// </summary>
        private void EnsureGuards(CancellationToken ct)
        {
            if (_guards) return;
            WindowsStorageTransforms.PromoteEfsGuards(_path, Path, ct);
            _guards = true;
        }

        /// <summary>
        /// For a decrypt of an encrypted file, reads the associations and, if the user's key needs
        /// a wait, throws so the caller can accept it and prepare again.
        /// </summary>
        private void ConfirmKeyReachable(
            StorageObservation before, CancellationToken ct)
        {
            if (_consent.Action != StorageAction.Decrypt ||
                before.IsDirectory ||
                before.Efs != StorageObservationState.Yes ||
                _keyWaitAccepted) return;
            StorageEfsAssociationSnapshot associations;
            try
            {
                associations = WindowsEfsAssociations.Read(
                    _apiPath, Identity, _pin.InvokerSid, _pin.Adapter._efsKeys,
                    token =>
                    {
                        var now = Observe(token);
                        if (now.Efs != StorageObservationState.Yes ||
                            now.Ineligible is not null)
                            throw Changed("efs-association-changed",
                                "The held encrypted item changed during its certificate query.");
                    }, ct);
            }
            catch (StorageInspectionException)
            {
                // If associations cannot be read here, preparation continues to the native status
                // check instead of failing.
                return;
            }
            // The file name only is passed for the user-facing key wait problem.
            var keyWait = WindowsStorageTransforms.KeyWaitProblem(
                associations, System.IO.Path.GetFileName(Path));
            if (keyWait is not null)
                throw new StorageKeyWaitException(keyWait,
                    () => _keyWaitAccepted = true);
        }

        /// <summary>
        /// Only when recovery is required and the action is encrypt: the approval must exist and
        /// its certificate's private key must be matched for the invoking user.
        /// </summary>
        private void RequireRecoveryKey(StorageAction action, CancellationToken ct)
        {
            if (!_requireRecovery || action != StorageAction.Encrypt) return;
            var approval = _recovery ??
                throw WindowsStorageTransforms.Refuse("efs-recovery-required",
                    "Review the actual EFS setup key and choose its recovery arrangement before encrypting an item.");
            var evidence = _pin.Adapter._efsKeys.ProbeAssociatedCertificate(
                approval.InvokerSid, approval.CertificateSha1, ct);
            if (!approval.Matches(evidence))
                throw new StorageInspectionException(
                    WindowsStorageTransforms.Problem(StorageReasonKind.Mismatch,
                        "efs-recovery-key-unavailable",
                        "The reviewed EFS certificate's exact private key could not be matched for this user. A recovery declaration cannot replace that check."));
        }

        /// <summary>
        /// Cross-checks the native EFS status of the API path against the observation before any
        /// EFS call.
        /// </summary>
        private void RequireNativeStatus(
            StorageObservation before, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!EncryptionStatus(_apiPath, out var raw))
                throw WindowsStorageTransforms.NativeFailure(
                    Marshal.GetLastPInvokeError(), "Inspect EFS native status");
            ct.ThrowIfCancellationRequested();
            // Encrypted observations expect status 1, everything else 0.
            var expected = before.Efs == StorageObservationState.Yes ? 1u : 0u;
            // Status 5 is refused on its own as unsupported before the equality check.
            if (raw == 5)
                throw new StorageInspectionException(
                    WindowsStorageTransforms.Problem(
                        StorageReasonKind.Unsupported, "efs-status-5",
                        "Windows could not determine the EFS status for this path. No EFS call was attempted."));
            // Any other mismatch throws; statuses 2, 3, 4 and 6 are classed as not eligible, the
            // rest as mismatch.
            if (raw != expected)
                throw new StorageInspectionException(
                    WindowsStorageTransforms.Problem(
                        raw is 2 or 3 or 4 or 6 ?
                            StorageReasonKind.NotEligible : StorageReasonKind.Mismatch,
                        $"efs-status-{raw}",
                        $"Windows EFS status {raw} does not admit this change; no EFS call was attempted."));
        }

        /// <summary>
        /// Checks the captured path string, the pin handle against the reviewed root facts, and
        /// each held Windows node against its recorded facts.
        /// </summary>
        private void ValidateSpelling(CancellationToken ct)
        {
            WindowsStorageTransforms.ValidateCapturedEfsPath(_path, Path, ct);
            ValidateNode(WindowsStorageTransforms.Facts(
                _pin.Handle.File, _path.Volume.Binding, ct), _reviewedRoot);
            foreach (var node in _windows.Nodes)
                ValidateNode(WindowsStorageTransforms.Facts(
                    node.Handle.File, _windows.Volume.Binding, ct), node.Facts);
        }

        /// <summary>
        /// Any change of identity, kind or case flags, a pending delete, a reparse point, managed
        /// attributes, or a file with other than one link throws a Changed problem.
        /// </summary>
        internal static void ValidateNode(NodeFacts current, NodeFacts original)
        {
            if (current.Identity != original.Identity ||
                current.IsDirectory != original.IsDirectory ||
                current.CaseFlags != original.CaseFlags ||
                current.DeletePending ||
                (current.Attributes & FileAttributeReparsePoint) != 0 ||
                WindowsStorageTransforms.ManagedAttributes(current.Attributes) ||
                (!current.IsDirectory && current.Links != 1))
                throw Changed("efs-path-changed",
                    "A held EFS item or ancestor changed identity, case mode, links or storage backing; stop and review the scope.");
        }

        /// <summary>
        /// Idempotent; children are disposed first, then the held path, and the outcome is reached
        /// even if a child's disposal throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { foreach (var child in _children.ToArray()) child.Dispose(); }
            finally
            {
                try { _path.Dispose(); }
                finally
                {
                    // Only the root owns the shared Windows path; a child just detaches from its
                    // parent.
                    if (_parent is null) _windows.Dispose();
                    else _parent._children.Remove(this);
                }
            }
        }

        /// <summary>
        /// True when both bindings share the same root, i.e. come from the same held tree.
        /// </summary>
        internal bool BelongsTo(EfsPathBinding root) => ReferenceEquals(_root, root);

        /// <summary>
        /// Returns the identities of every held node except the leaf, after validating the path.
        /// </summary>
        internal IReadOnlyList<StorageObjectIdentity> Ancestors(CancellationToken ct)
        {
            Check();
            ValidateSpelling(ct);
            return _path.Nodes.Take(_path.Nodes.Count - 1)
                .Select(node => node.Facts.Identity).ToArray();
        }

        /// <summary>
        /// Iterator method: the scope, depth and directory checks run on the first MoveNext, not at
        /// the call.
        /// </summary>
        internal IEnumerable<StorageTraversalEntry> EnumerateChildren(
            CancellationToken ct)
        {
            if (_consent.Scope != StorageScope.Selected)
                throw Refuse("efs-scope",
                    "The reviewed EFS scope covers selected items only.");
            // Example: a held path of 64 nodes refuses to descend further.
            if (_path.Nodes.Count >= 64)
                throw Refuse("depth-limit",
                    "The held EFS path reached the 64-level limit. Additional contents were not discovered.");
            RequireDirectory(ct);
            EnsureGuards(ct);
            // The cursor is created once and resumed by later enumerations.
            _cursor ??= new WindowsStorageDirectoryCursor(_path.Leaf.File);
            if (_enumerating)
                throw new InvalidOperationException(
                    "This held EFS directory cursor is already being consumed.");
            _enumerating = true;
            try
            {
                // Refills the queue batch by batch until the cursor is complete and the queue is
                // empty.
                while (_pendingEntries.Count > 0 || !_cursor.IsComplete)
                {
                    if (_pendingEntries.Count == 0)
                    {
                        // The directory is re-observed before each batch read.
                        RequireDirectory(ct);
                        foreach (var entry in _cursor.ReadBatch(ct))
                            _pendingEntries.Enqueue(entry);
                        continue;
                    }
                    // Peek before Dequeue: if opening throws, the entry stays queued and a later
                    // enumeration retries it.
                    var next = OpenChildEntry(_pendingEntries.Peek(), ct);
                    _pendingEntries.Dequeue();
                    yield return next;
                }
            }
            finally { _enumerating = false; }
        }

        /// <summary>
        /// Throws unless the item is eligible and is a directory.
        /// </summary>
        private void RequireDirectory(CancellationToken ct)
        {
            var observed = Observe(ct);
            if (observed.Ineligible is { } problem)
                throw new StorageInspectionException(problem, null);
            if (!observed.IsDirectory)
                throw Refuse("efs-directory",
                    "Only a held EFS directory can enumerate children.");
        }

        /// <summary>
        /// Opens one discovered entry relative to this directory's handle and wraps it in a child
        /// binding, or returns an entry carrying a problem.
        /// </summary>
        private StorageTraversalEntry OpenChildEntry(
            WindowsStorageDirectoryCursor.Entry entry, CancellationToken ct)
        {
            RequireDirectory(ct);
            var childPath = Path + '\\' + entry.Name;
            // Names beyond the qualified length yield a problem entry without opening anything.
            if (childPath.Length > 32767)
                return new StorageTraversalEntry(
                    childPath, entry.IsDirectory, null,
                    WindowsStorageTransforms.Problem(
                        StorageReasonKind.Oversized, "path-limit",
                        "A discovered EFS path exceeds the qualified length."));
            WindowsStorageTransforms.Held? held = null;
            NativePath? path = null;
            try
            {
                held = WindowsStorageTransforms.Open(
                    _path.Leaf.File, entry.Name, false, false, ct);
                var facts = WindowsStorageTransforms.Facts(
                    held.File, _path.Volume.Binding, ct);
                // A mismatch with the cursor entry does not fail here; it is passed to the child
                // as its cursor problem.
                var problem = WindowsStorageTransforms.CompareCursorEntry(
                    facts, entry);
                // Ownership of the handle moves into the path, then the path into the child;
                // nulling each stops the finally block disposing what the child now owns.
                path = _path.BorrowAncestorsAndAppend(
                    new WindowsStorageTransforms.Node(held, facts) { Name = entry.Name });
                held = null;
                var child = new EfsPathBinding(
                    _pin, path, _windows, _consent, _invoke, _recovery,
                    _requireRecovery, _resolveRecovery, this, childPath, problem);
                path = null;
                return new StorageTraversalEntry(
                    childPath, facts.IsDirectory, child, null);
            }
            catch (Exception exception)
                when (exception is System.IO.IOException
                          or UnauthorizedAccessException)
            {
                // The low 16 bits of the HResult select the reason: 2 or 3 mean Changed, others
                // Busy, and 32 or 33 get the sharing-violation code.
                var error = exception.HResult & 0xFFFF;
                // Unauthorized access is a Mismatch; a StorageInspectionException keeps its own
                // problem.
                var problemForChild = exception is StorageInspectionException known
                    ? known.Problem
                    : WindowsStorageTransforms.Problem(
                        exception is UnauthorizedAccessException ?
                            StorageReasonKind.Mismatch :
                            error is 2 or 3 ?
                                StorageReasonKind.Changed : StorageReasonKind.Busy,
                        error is 32 or 33 ? "sharing-violation" : "child-open",
                        $"The discovered EFS child could not be admitted. {exception.Message}");
                // Failed entries carry a retry that repeats this whole open with a new token.
                return new StorageTraversalEntry(
                    childPath, entry.IsDirectory, null, problemForChild)
                {
                    Retry = token => OpenChildEntry(entry, token)
                };
            }
            finally
            {
                // Disposes only what was not handed to a child, i.e. after a failure.
                path?.Dispose();
                held?.Dispose();
            }
        }
    }
}
