/*
 * Walks a held directory tree one open handle per level, then prepares and applies a single
 * reviewed compression action to each object. Each Frame wraps one held object and is registered
 * with its Traversal until disposed. Before it observes, lists or changes anything, it re-checks
 * every held ancestor against the facts captured when that ancestor was opened. PrepareMutation
 * must run before ApplyAdmitted for the same action, and ApplyAdmitted reports whether a native
 * call may have run. The EFS helper classes re-validate setup files, key evidence and backup
 * targets in the same style.
 */
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Archives;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Recovery;
using System.Collections.Immutable;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Platform.Windows;

sealed partial class WindowsStorageTransforms : IStorageTransforms, IStorageEfsSetup
{
    sealed partial class Traversal : IStorageTraversal
    {
        /// <summary>
        /// One held storage object in the traversal, either a directory or a file. Its facts are
        /// captured at open time in _original and are never refreshed. Its handle starts at
        /// Metadata access and can only be promoted upward.
        /// </summary>
        sealed class Frame : IStorageObjectLease
        {
            internal readonly Traversal Owner;
            internal readonly int Depth;
            readonly Frame? _parent;
            readonly string _name;
            readonly NodeFacts _original;
            /// <summary>
            /// When set, a mismatch was found between the opened object and its directory listing
            /// entry. Every observation of this frame then reports it as ineligible.
            /// </summary>
            readonly StorageProblem? _cursorProblem;
            /// <summary>
            /// Promote can replace this handle with one opened at a higher access level; the old
            /// one is disposed at that point.
            /// </summary>
            Held _handle;
            Access _access = Access.Metadata;
            bool _disposed;
            /// <summary>
            /// The three prepared fields are filled together by PrepareMutation and consumed
            /// together by ApplyAdmitted.
            /// </summary>
            StorageAction? _prepared;
            StorageObservation? _preparedObservation;
            SparseLayout? _preparedSparse;
            internal WindowsStorageDirectoryCursor? Cursor;
            /// <summary>
            /// Guards a cursor so that only one Entries enumeration consumes it at a time.
            /// </summary>
            internal bool Enumerating;
            internal Held Handle => _handle;
            public string Path { get; }
            public StorageObjectIdentity Identity => _original.Identity;
            /// <summary>
            /// Uses the size and attributes captured at open time, not the current ones; a
            /// directory always counts as 0 bytes.
            /// </summary>
            public long RewrittenBytes(StorageAction action) => _original.IsDirectory ? 0 : RewriteLength(action, _original.Attributes, _original.Size);
            /// <summary>
            /// The frame adds itself to the owner's frame set, so Traversal.Dispose can release it
            /// even if the caller never does.
            /// </summary>
            internal Frame(Traversal owner, Frame? parent, string path, string name, Held handle, NodeFacts original, int depth, StorageProblem? cursorProblem = null)
            {
                Owner = owner; _parent = parent; Path = path; _name = name; _handle = handle; _original = original; Depth = depth; _cursorProblem = cursorProblem;
                owner._frames.Add(this);
            }
            void Check()
            {
                Owner.Check();
                ObjectDisposedException.ThrowIf(_disposed, this);
            }
            /// <summary>
            /// Walks from the nearest parent upward, then yields in reverse so the result runs
            /// root-first. For a chain A→B→this, the list is [B, A] and the yields are A, then B.
            /// </summary>
            private IEnumerable<Frame> Parents()
            {
                var parents = new List<Frame>();
                for (Frame? parent = _parent;
                     parent is not null;
                     parent = parent._parent)
                    parents.Add(parent);
                for (int index = parents.Count - 1;
                     index >= 0;
                     index--)
                    yield return parents[index];
            }
            /// <summary>
            /// Root-first identity chain: the captured path nodes, then the parent frames, then
            /// this object itself.
            /// </summary>
            private IEnumerable<StorageObjectIdentity> Ancestry() => Owner._path.Nodes.Select(n => n.Facts.Identity)
                .Concat(Parents().Select(p => p._original.Identity))
                .Append(_original.Identity);
            /// <summary>
            /// Throws on the first held node whose current facts differ from its captured ones,
            /// checking Windows nodes, path nodes and parent frames in that order. Parent frames
            /// must also be undisposed.
            /// </summary>
            internal void ValidateAncestors(CancellationToken ct)
            {
                Check();
                foreach (Node publicNode in Owner._windows.Nodes)
                    Validate(publicNode.Handle.File, publicNode.Facts, ct);
                foreach (Node node in Owner._path.Nodes)
                    Validate(node.Handle.File, node.Facts, ct);
                foreach (Frame parent in Parents())
                {
                    parent.Check();
                    Validate(parent._handle.File, parent._original, ct);
                }
            }

            /// <summary>
            /// An ancestor with no captured volume binding is rejected before any comparison is
            /// made.
            /// </summary>
            private static void Validate(SafeFileHandle handle, NodeFacts expected, CancellationToken ct)
            {
                string binding = expected.Identity.VolumeBinding ?? throw WindowsStorageTransforms.Changed("volume-binding", "The held ancestor has no captured volume binding.");
                NodeFacts current = WindowsStorageTransforms.Facts(handle, binding, ct);
                // Same identity and case flags are required. The object must not be
                // delete-pending, must not have attribute bit 0x400 set, and must not carry any
                // managed attribute.
                if (current.Identity != expected.Identity || current.CaseFlags != expected.CaseFlags
                    || current.DeletePending || (current.Attributes & 0x00000400) != 0 || WindowsStorageTransforms.ManagedAttributes(current.Attributes))
                    throw WindowsStorageTransforms.Changed("ancestor-changed", "A held storage ancestor changed; its remaining subtree is not processed.");
            }
            /// <summary>
            /// Ancestors are validated first, so an observation is never returned for an object
            /// whose parent chain has changed.
            /// </summary>
            public StorageObservation Observe(CancellationToken ct)
            {
                ValidateAncestors(ct);
                return ObserveHandle(_handle.File, ct);
            }

            private StorageObservation ObserveHandle(SafeFileHandle handle, CancellationToken ct)
            {
                var basic = WindowsStorageTransforms.Observe(handle, _original.Identity, Ancestry(),
                    Owner._path.Nodes[0].Facts.Identity, Owner._path.Volume, Owner._windows.LeafFacts.Identity, Owner._action, ct);
                // A cursor mismatch overrides whatever the basic observation reported as
                // ineligibility.
                return _cursorProblem is null ? basic : basic with { Ineligible = _cursorProblem };
            }
            internal StorageObservation RequireEligible(CancellationToken ct)
            {
                StorageObservation observation = Observe(ct);
                return observation.Ineligible is { } problem
                    ? throw new StorageInspectionException(problem)
                    : observation;
            }
            /// <summary>
            /// The action must be this traversal's reviewed action, and the adapter must report it
            /// available by returning null from Unavailable.
            /// </summary>
            private void RequireAction(StorageAction action)
            {
                Check();
                if (action != Owner._action || Owner._adapter.Unavailable(action) is not null)
                    throw new InvalidOperationException("The action does not match this reviewed traversal.");
            }
            public StorageObservation PrepareMutation(StorageAction action, CancellationToken ct)
            {
                RequireAction(action);
                // Any earlier preparation is cleared first, so a throw below leaves nothing
                // prepared.
                _prepared = null;
                _preparedObservation = null;
                _preparedSparse = null;
                StorageObservation observation = Observe(ct);
                if (observation.Ineligible is null && WindowsStorageTransforms.NeedsChange(observation.Compression, action))
                {
                    // A needed change requires a write-capable handle. The object is re-observed
                    // through the new handle because the earlier observation came from the old
                    // one.
                    Promote(Access.Mutation, ct);
                    observation = Observe(ct);
                    // A sparse layout is captured only for files that still need the change after
                    // promotion. ApplyAdmitted compares against it.
                    if (observation.Ineligible is null && !observation.IsDirectory && WindowsStorageTransforms.NeedsChange(observation.Compression, action))
                        _preparedSparse = WindowsStorageTransforms.ReadSparseLayout(_handle.File, ct);
                }
                // The preparation is recorded even when the object is ineligible or needs no
                // change; ApplyAdmitted sorts those cases out.
                _prepared = action;
                _preparedObservation = observation;
                return observation;
            }
            public StorageMutationResult ApplyAdmitted(StorageAction action)
            {
                RequireAction(action);
                // The prepared state must come from a PrepareMutation call for this same action on
                // this frame.
                if (_prepared != action || _preparedObservation is null)
                    throw new InvalidOperationException("Prepare the same held object before durable intent and call admission.");
                StorageObservation before = _preparedObservation;
                SparseLayout? preparedSparse = _preparedSparse;
                // The preparation is consumed before any check below, so every outcome, including
                // failure, needs a fresh PrepareMutation before retrying.
                _prepared = null;
                _preparedObservation = null;
                _preparedSparse = null;
                bool nativeMayHaveRun = false;
                try
                {
                    // State is re-read with no cancellation allowed. If this read throws, the
                    // result reports the prepared observation as "before".
                    before = Observe(CancellationToken.None);
                    if (before.Ineligible is { } newIneligible)
                        return new StorageMutationResult(before, before, StorageEffect.UnverifiedAfterPreparation, newIneligible);
                    if (!WindowsStorageTransforms.NeedsChange(before.Compression, action))
                        return new StorageMutationResult(before, before, StorageEffect.NoChange, null);
                    // Reached when preparation found no change needed, so no mutation handle was
                    // acquired, but a change is needed now.
                    if (_access != Access.Mutation)
                        return new StorageMutationResult(before, before, StorageEffect.NoNativeAttempt, WindowsStorageTransforms.Problem(StorageReasonKind.Changed, "new-preparation-required", "The storage state changed after preparation; no native call was attempted."));
                    var currentSparse = before.IsDirectory ? null : WindowsStorageTransforms.ReadSparseLayout(_handle.File, CancellationToken.None);
                    // Both the hole ranges and the allocation must match what was recorded at
                    // preparation; otherwise the call is refused before it starts.
                    if (!WindowsStorageTransforms.SparseLayout.SameHoles(preparedSparse, currentSparse)
                        || preparedSparse?.Allocation != currentSparse?.Allocation)
                        return new StorageMutationResult(before, before, StorageEffect.NoNativeAttempt, WindowsStorageTransforms.Problem(StorageReasonKind.Changed, "sparse-preparation-changed", "The sparse layout changed after preparation. No native call was attempted."));
                    // No await/dispose/claim boundary between this check and
                    // the handle-bound native invocation.
                    nativeMayHaveRun = true;
                    // From here on, any failure is reported as possibly having changed the item.
                    var call = WindowsCompression.InvokeAdmitted(_handle.File, action, Owner._adapter._compressionSetReturnedForQualification, Owner._adapter._compressionSetPendingForQualification, Owner._adapter._compressionSetStartingForQualification);
                    StorageObservation after = Observe(CancellationToken.None);
                    var afterSparse = after.IsDirectory ? null : WindowsStorageTransforms.ReadSparseLayout(_handle.File, CancellationToken.None);
                    // Compared with the layout read just before the call, not the prepared one;
                    // any hole or layout change leaves the outcome unverified.
                    if (!WindowsStorageTransforms.SparseLayout.SameHoles(currentSparse, afterSparse))
                        return new StorageMutationResult(before, after, StorageEffect.UnverifiedAfterNativeAttempt, WindowsStorageTransforms.Problem(StorageReasonKind.Unknown, "sparse-postcondition-changed", "Sparse state, length or the reported hole ranges changed. Review the file before continuing.")) { NativeCallAttempted = true };
                    return WindowsStorageTransforms.ClassifyCompressionOutcome(action, before, after, call);
                }
                catch (Exception readback)
                {
                    // After the handle-bound native call, never classify re-open,
                    // native-return, or response failure as a pre-call failure.
                    return new StorageMutationResult(before, null,
                        nativeMayHaveRun ? StorageEffect.UnverifiedAfterNativeAttempt : StorageEffect.NoNativeAttempt,
                        WindowsStorageTransforms.Problem(StorageReasonKind.Unknown,
                            nativeMayHaveRun ? "postcondition-unreadable" : "precall-observation-failed",
                            nativeMayHaveRun
                                ? "A native call may have changed this item; its held postcondition could not be established: " + readback.Message
                                : "The held precall observation failed; no native call was attempted: " + readback.Message)) { NativeCallAttempted = nativeMayHaveRun };
                }
            }
            /// <summary>
            /// Makes the frame ready for enumeration. It must be an eligible directory whose own
            /// handle still matches its captured facts, and it needs at least Listing access.
            /// </summary>
            internal void EnsureListing(CancellationToken ct)
            {
                Check();
                if (!RequireEligible(ct).IsDirectory) throw new ArgumentException("Only a held directory has children.");
                Validate(_handle.File, _original, ct);
                if (_access == Access.Metadata) Promote(Access.Listing, ct);
                // A directory whose compression still needs changing must be prepared before
                // descent. The handle is promoted to Mutation first so a new PrepareMutation can
                // proceed, and then the call throws.
                if (WindowsStorageTransforms.NeedsChange(RequireEligible(ct).Compression, Owner._action))
                {
                    if (_access != Access.Mutation) Promote(Access.Mutation, ct);
                    throw WindowsStorageTransforms.Changed("directory-needs-preparation", "The directory default changed before descent; a new prepared call is required.");
                }
            }
            /// <summary>
            /// Reopens the same name under the same parent at a higher access level and swaps the
            /// new handle in. Promotion never lowers access, because Metadata &lt; Listing &lt;
            /// Mutation in enum order.
            /// </summary>
            private void Promote(Access access, CancellationToken ct)
            {
                Check();
                if (_access >= access) return;
                // The cursor was built on the current handle, which promotion would dispose, so
                // any directory being enumerated is refused.
                if (Cursor is not null)
                    throw WindowsStorageTransforms.Changed("cursor-active", "A directory changed after enumeration began; its remaining subtree is not processed.");
                ValidateAncestors(ct);
                // The scratch claim is released on any failure and moved into the new Held only on
                // success.
                using var charge = new ChargeAdoption(Owner._allowance.ClaimScratch());
                SafeFileHandle? newHandle = null;
                try
                {
                    // Mutation adds WriteData and shares only reading. Listing also shares
                    // writing.
                    uint access1 = NtFile.Synchronize | NtFile.ReadAttributes | 0x0001u | (access == Access.Mutation ? NtFile.WriteData : 0);
                    // A top-level frame opens relative to the last held path node.
                    var parent = _parent?._handle.File ?? Owner._path.Nodes[^1].Handle.File;
                    int status = NtFile.TryOpen(parent, _name, access1,
                        access == Access.Mutation ? NtFile.ShareRead : NtFile.ShareRead | NtFile.ShareWrite,
                        NtFile.Open, NtFile.OpenReparsePoint | (_original.IsDirectory ? NtFile.Directory : NtFile.NonDirectory), out newHandle);
                    if (status < 0)
                        throw NtFile.Error(status, "Acquire the held storage mutation/listing handle");
                    // Ancestors and the new handle are re-checked after the open, so an object
                    // that changed during the reopen is never adopted.
                    ValidateAncestors(ct);
                    if (ObserveHandle(newHandle, ct).Ineligible is { } problem)
                        throw new StorageInspectionException(problem);
                    // Once wrapped, the raw handle is nulled so the finally block does not dispose
                    // the handle now owned by promoted.
                    var promoted = new Held(newHandle, charge.Take()); newHandle = null;
                    // The swap happens before the old handle is disposed, so _handle never refers
                    // to a disposed handle.
                    Held old = _handle; _handle = promoted; old.Dispose();
                    promoted.AdoptTraversalCharge();
                    _access = access;
                }
                finally { newHandle?.Dispose(); }
            }
            public void Dispose()
            {
                // Repeated calls do nothing. The frame leaves the owner's set even if disposing
                // the cursor or handle throws.
                if (_disposed) return; _disposed = true;
                try { Cursor?.Dispose(); _handle.Dispose(); }
                finally { Owner._frames.Remove(this); }
            }
        }
        /// <summary>
        /// Holds one disposable charge that ends up either taken exactly once or disposed exactly
        /// once. Interlocked.Exchange makes the two paths exclusive.
        /// </summary>
        sealed class ChargeAdoption : IDisposable
        {
            IDisposable? _charge;
            public ChargeAdoption(IDisposable charge) { _charge = charge; }
            /// <summary>
            /// A second Take, or a Take after Dispose, throws because the field is already null.
            /// </summary>
            internal IDisposable Take() => Interlocked.Exchange(ref _charge, null) ?? throw new InvalidOperationException();
            public void Dispose() => Interlocked.Exchange(ref _charge, null)?.Dispose();
        }
        /// <summary>
        /// Order matters: Promote compares these values with &gt;=.
        /// </summary>
        enum Access { Metadata, Listing, Mutation }
        /// <summary>
        /// Stops at the first child that could not be admitted and throws its recorded problem, or
        /// a generic child-open problem if none was recorded.
        /// </summary>
        public IEnumerable<IStorageObjectLease> Children(IStorageObjectLease directory, CancellationToken ct)
        {
            foreach (StorageTraversalEntry entry in Entries(directory, ct))
                yield return entry.Object ?? throw new StorageInspectionException(entry.Problem ?? Problem(StorageReasonKind.Unknown, "child-open", "The discovered child could not be admitted."));
        }
        /// <summary>
        /// Lazily yields one entry per child of a frame owned by this traversal. Failed children
        /// come back as entries carrying a problem and a retry.
        /// </summary>
        public IEnumerable<StorageTraversalEntry> Entries(IStorageObjectLease directory, CancellationToken ct)
        {
            Check();
            if (directory is not Frame frame || frame.Owner != this) throw new ArgumentException("The directory does not belong to this traversal.", nameof(directory));
            frame.EnsureListing(ct);
            // Frames at depth 64 or deeper are never listed.
            if (frame.Depth >= 64) throw Refuse("depth-limit", "The storage traversal reached the 64-level ancestor/depth limit; additional contents were not discovered.");
            // The cursor persists on the frame, so a later Entries call resumes where an earlier,
            // abandoned one stopped.
            frame.Cursor ??= new WindowsStorageDirectoryCursor(frame.Handle.File);
            // A nested or parallel enumeration of the same frame is refused. The flag is reset in
            // finally when the enumerator is disposed, including after an early break.
            if (frame.Enumerating) throw new InvalidOperationException("This held directory cursor is already being consumed.");
            frame.Enumerating = true;
            try
            {
                while (!frame.Cursor.IsComplete)
                {
                    // Ancestors and eligibility are re-checked before every batch read and again
                    // before every child is opened.
                    frame.ValidateAncestors(ct); frame.RequireEligible(ct);
                    foreach (WindowsStorageDirectoryCursor.Entry entry in frame.Cursor.ReadBatch(ct))
                    {
                        frame.ValidateAncestors(ct); frame.RequireEligible(ct);
                        yield return OpenChildEntry(frame, entry, ct);
                    }
                }
            }
            finally
            {
                frame.Enumerating = false;
            }
        }

        /// <summary>
        /// Opens one listed child relative to the parent handle and wraps it in a new Frame.
        /// Expected open failures are turned into a problem entry instead of being thrown.
        /// </summary>
        private StorageTraversalEntry OpenChildEntry(Frame parent, WindowsStorageDirectoryCursor.Entry entry, CancellationToken ct)
        {
            parent.ValidateAncestors(ct); parent.RequireEligible(ct);
            string spelling = parent.Path + "\\" + entry.Name;
            // Paths longer than 32,767 characters are returned as unsupported without the child
            // being opened.
            if (spelling.Length > 32_767)
                return new StorageTraversalEntry(spelling, entry.IsDirectory, null, Problem(StorageReasonKind.Unsupported, "path-limit", "A discovered storage path exceeds the qualified path bound."));
            Held? child = null;
            try
            {
                child = Open(parent.Handle.File, entry.Name, false, false, ct);
                var facts = Facts(child.File, _path.Volume.Binding, ct);
                // A disagreement between the opened object's facts and the listing entry is
                // carried into the frame, which then stays ineligible.
                StorageProblem? cursorProblem = CompareCursorEntry(facts, entry);
                var frame = new Frame(this, parent, spelling, entry.Name, child, facts, parent.Depth + 1, cursorProblem);
                // The frame now owns the handle, so nulling it stops the finally block from
                // disposing it.
                child = null;
                return new StorageTraversalEntry(spelling, facts.IsDirectory, frame, null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Keeps the low 16 bits of HResult. For example, 0x80070020 & 0xFFFF gives 32,
                // which is labelled sharing-violation and classed Unavailable.
                int code = ex.HResult & 0xFFFF;
                // A StorageInspectionException keeps its own problem. Access denial, codes 2 or 3,
                // and all other codes map to AccessDenied, Changed and Unavailable respectively.
                StorageProblem problem = ex is StorageInspectionException typed ? typed.Problem :
                    Problem(ex is UnauthorizedAccessException ? StorageReasonKind.AccessDenied :
                        code == 2 || code == 3 ? StorageReasonKind.Changed : StorageReasonKind.Unavailable,
                        code == 32 || code == 33 ? "sharing-violation" : "child-open",
                        "A discovered child could not be admitted: " + ex.Message);
                // Retry repeats the whole open, including the parent validation, for the same
                // parent and entry.
                return new StorageTraversalEntry(spelling, entry.IsDirectory, null, problem)
                { Retry = RetryToken => OpenChildEntry(parent, entry, RetryToken) };
            }
            finally
            {
                child?.Dispose();
            }
        }
        /// <summary>
        /// Repeated calls do nothing. The nested finally blocks make sure _path and then _windows
        /// are disposed even if an earlier disposal throws.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Deepest frames are disposed first. ToArray takes a snapshot because each
            // Frame.Dispose removes itself from _frames.
            try { foreach (Frame frame in _frames.OrderByDescending(f => f.Depth).ToArray()) frame.Dispose(); }
            finally { try { _path.Dispose(); } finally { _windows.Dispose(); } }
        }
    }
    /// <summary>
    /// Holds everything captured when an EFS setup file was created. Validate re-confirms all of it
    /// and throws Changed on the first mismatch.
    /// </summary>
    sealed class EfsSetupCheck
    {
        public string invokerSid;
        public NativePath path;
        public string applicationBase;
        public Held directory;
        public NodeFacts directoryFacts;
        public Held canary;
        public StorageObjectIdentity canaryIdentity;
        public string leaf;
        public void Validate(CancellationToken token)
        {
            // The invoker identity is compared first, and the setup path is then validated against
            // that same SID.
            if (EfsInvoker() != invokerSid) throw Changed("efs-invoker", "The invoking identity changed during setup.");
            ValidateSetupPath(path, applicationBase, directory, directoryFacts, invokerSid, token);
            NodeFacts facts = Facts(canary.File, path.Volume.Binding, token);
            // The held file must keep its identity and be a live, non-directory, zero-length
            // object with one link. It must have attribute bit 0x4000 set, bit 0x0400 clear, and
            // no managed attribute.
            if (facts.Identity != canaryIdentity || facts.IsDirectory || facts.DeletePending || facts.Size != 0 || facts.Links != 1
                || (facts.Attributes & 0x4000) == 0
                || (facts.Attributes & 0x0400) != 0 || ManagedAttributes(facts.Attributes))
                throw Changed("efs-setup-changed", "The setup file is no longer the ordinary encrypted zero-byte object that was created.");
            WindowsArchiveNative.RequirePrivateSecurity(canary.File, invokerSid);
            // The captured leaf name is reopened under the held directory and must still resolve
            // to the same identity as the held handle.
            using (StorageNativeAllowance.RequireCurrent().ClaimScratch())
            {
                int exactStatus = NtFile.TryOpen(directory.File, leaf, NtFile.ReadAttributes | NtFile.Synchronize, NtFile.ShareRead | NtFile.ShareWrite | NtFile.ShareDelete,
                    NtFile.Open, NtFile.OpenReparsePoint | NtFile.NonDirectory, out var exactHandle);
                using (exactHandle)
                    if (exactStatus < 0 || WindowsStorageTransforms.Facts(exactHandle, path.Volume.Binding, token).Identity != canaryIdentity)
                        throw Changed("efs-setup-spelling", "The captured setup spelling no longer names the created held file.");
            }
            // Exactly one stream is accepted, the unnamed data stream, and it must be empty.
            ImmutableArray<WindowsEfsStream> streams = WindowsEfsStreams.Read(canary.File, canaryIdentity, false, token, false);
            if (streams.Length != 1 || streams[0].NativeName != "::$DATA" || streams[0].Length != 0)
                throw Changed("efs-setup-streams", "The setup file gained another stream or data; no association is accepted.");
        }
    }
    sealed class EfsKeyFilter
    {
        public string sid;
        public string hash;
        public bool allowProviderAccess;
        /// <summary>
        /// Both SID and certificate hash must match. The key must then be available, or, only when
        /// allowProviderAccess is set, one for which key access can be requested.
        /// </summary>
        public bool Matches(StorageEfsKeyEvidence key) => key.InvokerSid == sid && key.CertificateSha1 == hash
            && (key.State == StorageEfsKeyState.Available
                || allowProviderAccess && WindowsEfsKeys.CanRequestKeyAccess(key));
    }
    /// <summary>
    /// Re-checks that a captured path still leads to the same EFS-encrypted file before that file
    /// is used as a backup target.
    /// </summary>
    sealed class EfsBackupTargetCheck
    {
        public StorageTarget target;
        public NativePath path;
        public NativePath windows;
        public void ValidatePath(CancellationToken token)
        {
            ValidateCapturedEfsPath(path, target.Path, token);
            // Each held Windows node is compared against the facts captured for it, after the
            // target path itself is checked.
            foreach (Node node in windows.Nodes)
                EfsPathBinding.ValidateNode(Facts(node.Handle.File, windows.Volume.Binding, token), node.Facts);
            ValidateTarget(token);
        }
        public void ValidateTarget(CancellationToken token)
        {
            StorageObservation observation = Inspect(path, windows.LeafFacts.Identity, token, false).Basic;
            if (observation.Ineligible is { } problem)
                throw new StorageInspectionException(problem);
            // Anything other than a file known to be encrypted is refused, including an EFS state
            // that cannot be determined.
            if (observation.IsDirectory || observation.Efs != StorageObservationState.Yes)
                throw Refuse("efs-backup-encrypted-file", "The held item is no longer known to be an EFS-encrypted file.");
        }
    }
    struct IoStatus { public nint Status; public nint Information; }
}
