/*
 * Adds EFS-aware job handling, an EFS traversal, a background scope counter and tracking of
 * provider-owner access for certificate backup to WindowsStorageTransforms. EfsJobs wraps the
 * plain adapter: actions that are not EFS go straight to it, while Encrypt and Decrypt go through
 * EFS-specific root inspection, invoker and identity checks, and a native-call wrapper that
 * reports each call's outcome. OpenReviewedEfsRoot wraps an EfsPathBinding in an EfsTraversal,
 * which only enumerates bindings that belong to its own root. ScopeCount walks reviewed roots on
 * its own thread and reports item and byte totals to a sink in batches, then signals End.
 * EfsRecoveryProviderAccess hands out the provider-owner callback only for certificates whose key
 * evidence it has already accepted.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Enumeration;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.Platform.Windows;

internal sealed partial class WindowsStorageTransforms : IStorageTransforms, IStorageEfsSetup
{
    private sealed partial class EfsPathBinding : IStorageEfsObjectLease, IDisposable
    {
        /// <summary>
        /// Holds the state snapshot taken before a native EFS call and the keys observed for it, so
        /// MutationResult can pair them with the state after the call.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        internal struct Observation
        {
            public StorageObservation before;
            public StorageEfsResultKeys observedKeys;
        }

        /// <summary>
        /// Builds the result from the captured before-state and the caller's after-state; the
        /// observation is passed by ref and only read here.
        /// </summary>
        internal static StorageMutationResult MutationResult(StorageObservation after, StorageEffect effect,
            StorageProblem issue, ref Observation observation) => new(
                observation.before, after, effect, issue)
        {
            // After this immediate cipher-boundary return, interruption recovery needs the observed keys;
            // a stale bare state must not be mistaken for a durable already-observed recovery plan.
            NativeCallAttempted = true, EfsKeys = observation.observedKeys,
        };
    }

    /// <summary>
    /// Decorator over the plain adapter: methods check whether the action or pin is EFS and either
    /// delegate unchanged or route to the EFS-specific members of _plain.
    /// </summary>
    private sealed class EfsJobs : IStorageTransforms, IStorageEfsJobAdapter, IStorageEfsFileBackup
    {
        private readonly WindowsStorageTransforms _plain;
        /// <summary>
        /// Passed into recovery.Resolve when an EFS root is opened, so the recovery approval is
        /// decided per job, invoker SID and consent.
        /// </summary>
        private readonly Func<Job, string, StorageEfsConsent, CancellationToken, StorageEfsRecoveryApproval> _recoveryDecision;
        private readonly WindowsEfsKeys.InvokeBackupWizard? _backupWizard;
        /// <summary>
        /// Forwarded to backup; whether it is null also sets the last flag passed to
        /// InspectBackupFiles.
        /// </summary>
        private readonly Action<Action>? _invokeProviderOwner;
        /// <summary>
        /// Optional hook called after every native EFS call made for a job, with the action and
        /// whether the call succeeded.
        /// </summary>
        private readonly Action<StorageAction, bool>? _nativeCallReturnedForQualification;

        public EfsJobs(
            WindowsStorageTransforms adapter,
            Func<Job, string, StorageEfsConsent, CancellationToken, StorageEfsRecoveryApproval>
                recoveryDecision,
            WindowsEfsKeys.InvokeBackupWizard? invokeWizard = null,
            Action<Action>? invokeProviderOwner = null,
            Action<StorageAction, bool>? nativeCallReturnedForQualification = null)
        {
            _plain = adapter;
            _recoveryDecision = recoveryDecision;
            _backupWizard = invokeWizard;
            _invokeProviderOwner = invokeProviderOwner;
            _nativeCallReturnedForQualification = nativeCallReturnedForQualification;
        }

        /// <summary>
        /// Actions that are not EFS use the plain adapter's rules; EFS actions need both host
        /// support and a supported edition, and null means available.
        /// </summary>
        public StorageProblem? Unavailable(StorageAction action)
        {
            if (!StorageJournalPolicy.IsEfs(action))
                return _plain.Unavailable(action);
            if (!SupportsHost(_plain._qualifyNativeArm64) || !EfsEdition.Value)
                return Problem(StorageReasonKind.Prerequisite, "efs-build", EfsEditionReason);
            return null;
        }

        /// <summary>
        /// Enum.IsDefined rejects out-of-range casts such as (StorageScope)99, so only named scopes
        /// reach EFS traversal.
        /// </summary>
        public StorageProblem? ScopeUnavailable(StorageScope scope) => Enum.IsDefined(scope)
            ? null
            : Problem(StorageReasonKind.RefusedPath, "efs-scope", "Choose an explicit EFS scope.");

        public StorageEfsFileBackupReview InspectFiles(ImmutableArray<StorageTarget> targets,
            CancellationToken ct)
            => _plain.InspectBackupFiles(this, targets, ct,
                _invokeProviderOwner is not null);

        public StorageEfsFileBackupResult BackUpFileKey(
            StorageEfsFileBackupReview review, string certificateSha1, nint ownerWindow,
            CancellationToken ct)
            => _plain.BackUpFileKey(
                this, review, certificateSha1, ownerWindow, ct, _backupWizard, _invokeProviderOwner);

        /// <summary>
        /// Only Encrypt and Decrypt take the EFS inspection path; a null or other action is
        /// inspected as plain.
        /// </summary>
        public IStorageReviewLease InspectRoot(StorageTarget target, StorageAction? action,
            CancellationToken ct)
            => action is StorageAction.Encrypt or StorageAction.Decrypt
                ? _plain.InspectEfsRoot(target, action.Value, ct)
                : _plain.InspectRoot(target, action, ct);

        /// <summary>
        /// Returns null for EFS actions or for pins created by an EFS review (those carrying an
        /// invoker SID); only a plain pin with a plain action gets the plain evaluation.
        /// </summary>
        public StorageObservation? EvaluatePinnedRoot(IStorageReviewLease root, StorageAction? action)
            => action is StorageAction.Encrypt or StorageAction.Decrypt ||
                _plain.RequirePin(root).InvokerSid != null
                    ? null
                    : _plain.EvaluatePinnedRoot(root, action);

        public StorageObservation InspectPinnedRoot(IStorageReviewLease root, StorageAction? action,
            CancellationToken ct)
        {
            var pin = _plain.RequirePin(root);
            var efsAction = action is StorageAction.Encrypt or StorageAction.Decrypt;
            // Four cases: plain action with plain pin delegates; a mismatch in either direction is
            // refused below; only an EFS action on an EFS pin continues.
            if (!efsAction && pin.InvokerSid == null) return _plain.InspectPinnedRoot(root, action, ct);
            if (!efsAction || pin.InvokerSid == null)
                throw Refuse("efs-review-action", "Open a new review to switch between EFS and compression.");
            _plain.RequireEfsHost(action.Value);
            StorageReviewResources.RequireRootInspection(pin.Target);
            // The pin records the SID that ran the review, so a different current user makes the
            // pinned review unusable.
            if (EfsInvoker() != pin.InvokerSid)
                throw Changed("efs-invoker", "The invoking EFS user changed; create a new review.");
            using var path = Walk(pin.Target.Path, false, ct);
            // Both the freshly walked leaf and the facts read through the pinned handle must equal
            // the captured identity, so a replaced object at the path or a handle that no longer
            // matches it are both rejected.
            if (path.LeafFacts.Identity != pin.Observation.Identity ||
                Facts(pin.Handle.File, path.Volume.Binding, ct).Identity != pin.Observation.Identity)
                throw Changed("review-stale", "The captured EFS path no longer names its original reviewed object.");
            // Keep this pinned reviewed-root capability compatible with inherited,
            // at-depth and locked-cluster problem mapping. The authority to read the cipher proof is the
            // one computed during EFS admission, not created by this compatibility operation.
            using var windows = _plain.ProtectedWindowsPath(ct);
            // The fresh inspection is merged into the pin for the requested action rather than
            // returned bare.
            return pin.Update(Inspect(path, windows.LeafFacts.Identity, ct, false), action);
        }

        public IStorageTraversal OpenReviewedRoot(IStorageReviewLease root, StorageAction action,
            CancellationToken ct) => _plain.OpenReviewedRoot(root, action, ct);

        public IDisposable StartScopeCount(IReadOnlyList<IStorageReviewLease> roots,
            StorageAction action, StorageScope scope, IStorageScopeCountSink sink)
            => _plain.StartScopeCount(roots, action, scope, sink);

        public IStorageTraversal OpenReviewedEfsRoot(IStorageReviewLease root, Job job,
            int sourceIndex, StorageEfsRecoverySession recovery, CancellationToken ct)
        {
            // The consent's scope is validated before any binding is opened, so an undefined scope
            // fails without touching the filesystem.
            if (ScopeUnavailable(recovery.Consent.Scope) is { } scopeProblem)
                throw new StorageInspectionException(scopeProblem);
            var pin = _plain.RequirePin(root);
            // The binding receives InvokeEfsForJob as its native invoker and a deferred resolver,
            // so recovery approval is asked for only when the binding calls it with its token.
            return new EfsTraversal(_plain.OpenEfsBinding(pin, recovery.Consent, null, true, ct,
                InvokeEfsForJob, sourceIndex,
                token => recovery.Resolve(job, pin.InvokerSid!, _recoveryDecision, token)));
        }

        /// <summary>
        /// The native result is returned unchanged; the qualification hook only observes it.
        /// </summary>
        private EfsNativeReturn InvokeEfsForJob(string path, StorageAction action)
        {
            var result = InvokeEfs(path, action);
            _nativeCallReturnedForQualification?.Invoke(action, result.Succeeded);
            return result;
        }
    }

    /// <summary>
    /// Owns the root binding: disposing the traversal disposes the root.
    /// </summary>
    private sealed class EfsTraversal(WindowsStorageTransforms.EfsPathBinding root) : IStorageTraversal
    {
        public IStorageObjectLease Root => root;
        public IReadOnlyList<StorageObjectIdentity> RootAncestors(CancellationToken ct) =>
            root.Ancestors(ct);
        public IEnumerable<IStorageObjectLease> Children(IStorageObjectLease directory,
            CancellationToken ct)
        {
            // An entry without an object becomes an exception carrying its own problem, or a
            // generic Changed problem when it has none.
            foreach (var entry in Entries(directory, ct))
                yield return entry.Object ?? throw new StorageInspectionException(
                    entry.Problem ?? Problem(StorageReasonKind.Changed, "child-open",
                        "The discovered EFS child could not be admitted."));
        }
        public IEnumerable<StorageTraversalEntry> Entries(IStorageObjectLease directory,
            CancellationToken ct)
        {
            // Rejects leases that are not EfsPathBinding or that came from another traversal's
            // root, so children are enumerated only inside this traversal.
            if (directory is not WindowsStorageTransforms.EfsPathBinding owned ||
                !owned.BelongsTo(root))
                throw new ArgumentException(
                    "The directory does not belong to this EFS traversal.", nameof(directory));
            return owned.EnumerateChildren(ct);
        }
        public void Dispose() => root.Dispose();
    }

    /// <summary>An immutable conservative NTFS layout; non-conflict records its retained sources.</summary>
    /// <param name="Length">Current unnamed-data length in bytes.</param>
    /// <param name="Allocation">Sum of resident and non-resident unnamed-data run clusters.</param>
    /// <param name="Ranges">Physical data-run order, including explicit zero holes.</param>
    internal sealed record SparseLayout(long Length, long Allocation,
        AllocatedRange[] Ranges)
    {
        /// <summary>Hole-only compression can change only physical allocation, never observable data.</summary>
        internal static bool SameHoles(SparseLayout? first, SparseLayout? second) =>
            first is null ? second is null : second is not null &&
                first.Length == second.Length &&
                first.Ranges.AsSpan().SequenceEqual(second.Ranges);
    }

    /// <summary>A maximal physical NTFS run, retained internally but never exposed as bytes.</summary>
    internal readonly record struct AllocatedRange(long Offset, long Length);

    private sealed partial class Traversal : IStorageTraversal
    {
        private readonly WindowsStorageTransforms _adapter;
        private readonly StorageNativeAllowance _allowance;
        private readonly NativePath _path;
        private readonly NativePath _windows;
        private readonly Pin _pin;
        private readonly StorageAction _action;
        private bool _disposed;
        private readonly Frame _root;
        /// <summary>
        /// Child frames opened during traversal, kept alongside the root frame.
        /// </summary>
        private readonly HashSet<Frame> _frames = [];

        internal Traversal(WindowsStorageTransforms adapter, StorageNativeAllowance allowance, Pin pin,
            string path, NativePath heldPath, NativePath windows, StorageAction action)
        {
            _adapter = adapter; _allowance = allowance; _pin = pin; _path = heldPath; _windows = windows;
            _action = action;
            // Leaf facts and the ancestor count are read from heldPath before TakeLeaf is called.
            var leaf = heldPath.LeafFacts; var ancestorCount = heldPath.Nodes.Count;
            var held = heldPath.TakeLeaf();
            // The name is the text after the last backslash; with no backslash LastIndexOf returns
            // -1 and the whole path is used. If the frame constructor throws, the taken leaf is
            // disposed here because no frame owns it.
            try { _root = new(this, null, path, path[(path.LastIndexOf('\\') + 1)..], held, leaf, ancestorCount); }
            catch { held.Dispose(); throw; }
        }

        public IStorageObjectLease Root => _root;

        public IReadOnlyList<StorageObjectIdentity> RootAncestors(CancellationToken ct)
        {
            // Ancestors are revalidated first, so identities are returned only while the held path
            // still matches.
            _root.ValidateAncestors(ct);
            return [.. _path.Nodes.Select(node => node.Facts.Identity)];
        }

        /// <summary>
        /// Guard for traversal operations: fails when disposed, when the review pin was released,
        /// or when the current native allowance is not the one the traversal was created with.
        /// </summary>
        private void Check()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_pin.IsAlive) throw Changed("review-pin", "The reviewed lifetime pin was released during traversal.");
            if (!ReferenceEquals(StorageNativeAllowance.RequireCurrent(), _allowance))
                throw new InvalidOperationException("The traversal requires its original owned native allowance.");
        }
    }

    /// <summary>
    /// Counts items and rewrite bytes under the reviewed roots on a background thread; counters
    /// belong to that thread and reach the sink only through Flush.
    /// </summary>
    private sealed class ScopeCount : IDisposable
    {
        /// <summary>
        /// Attribute masks: any matching bit stops descent, the first tested on a root's attributes
        /// and the second on listed child directories.
        /// </summary>
        private const uint NoDescent = 0x0058_1404, NoDescentListed = 0x005C_1404;
        /// <summary>
        /// Roots have depth 1 and a child folder is pushed only while its parent's depth is below
        /// 63, so folders at depth 63 are listed but their subfolders are only counted.
        /// </summary>
        private const int MaximumDepth = 64;
        /// <summary>
        /// Pending totals are flushed once the item count reaches this many, keeping sink calls
        /// infrequent.
        /// </summary>
        private const int Batch = 4096;
        // FileSystemEnumerable's indexed C# callback is the reviewed no-file-object metadata surface;
        // keep the exact review flags in its conservative uint bit carrier.
        private static readonly EnumerationOptions Listing = new()
        {
            RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None,
            ReturnSpecialDirectories = false, MatchType = MatchType.Win32, BufferSize = 65536,
        };
        private readonly (string Path, bool IsDirectory)[] _roots;
        private readonly StorageAction _action;
        private readonly StorageScope _scope;
        private readonly IStorageScopeCountSink _sink;
        private readonly Thread _thread;
        private long _items, _bytes;
        private readonly CancellationTokenSource _stop = new();

        private ScopeCount((string Path, bool IsDirectory)[] roots, StorageAction action, StorageScope scope,
            IStorageScopeCountSink sink)
        {
            _roots = roots;
            _action = action;
            _scope = scope;
            _sink = sink;
            // A background thread does not keep the process alive if Dispose's join times out.
            _thread = new(Run) { IsBackground = true, Name = "LanteZo storage scope count" };
        }

        internal static ScopeCount Start((string Path, bool IsDirectory)[] roots, StorageAction action,
            StorageScope scope, IStorageScopeCountSink sink)
        {
            var count = new ScopeCount(roots, action, scope, sink);
            count._thread.Start();
            return count;
        }

        /// <summary>
        /// Expected I/O, access, argument and security failures end the count quietly; Flush always
        /// sends partial totals, and End reports completion only if Count finished and no stop was
        /// requested.
        /// </summary>
        private void Run()
        {
            var complete = false;
            try { Count(); complete = true; }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                ArgumentException or NotSupportedException or System.Security.SecurityException) { }
            finally { Flush(); _sink.End(complete && !_stop.IsCancellationRequested); }
        }

        private void Count()
        {
            var folders = new List<string>();
            // Case-insensitive de-duplication and shortest-first order let a walked parent folder
            // be recorded before any root nested inside it.
            foreach (var root in _roots.DistinctBy(root => root.Path, StringComparer.OrdinalIgnoreCase)
                .OrderBy(root => root.Path.Length))
            {
                // After walking C:\A, the prefix "C:\A\" is recorded, so C:\A\b is skipped while
                // C:\AB is still counted because of the trailing backslash.
                if (folders.Any(folder => root.Path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)))
                    continue;
                _sink.WaitWhilePaused(_stop.Token);
                // Refresh fills the attributes; the FileInfo cast below happens only for file
                // roots.
                FileSystemInfo info = root.IsDirectory ? new DirectoryInfo(root.Path) : new FileInfo(root.Path);
                info.Refresh();
                if (!info.Exists) throw new IOException(
                    "A reviewed root is no longer present for counting.");
                // Each root counts as one item; directories add no bytes and files add
                // RewriteLength for the action.
                Add(1, root.IsDirectory ? 0 : RewriteLength(_action, (uint)info.Attributes,
                    ((FileInfo)info).Length));
                // Descends only into directory roots, only for WholeSelected scope, and only when
                // no NoDescent bit is set.
                if (!root.IsDirectory || _scope != StorageScope.WholeSelected ||
                    (info.Attributes & (FileAttributes)NoDescent) != 0) continue;
                folders.Add(root.Path.TrimEnd('\\') + "\\");
                Walk(root.Path);
            }
        }

        private void Walk(string root)
        {
            // An explicit stack walks depth-first without recursion, carrying each folder's depth
            // for the MaximumDepth limit.
            var folders = new Stack<(string Path, int Depth)>();
            folders.Push((root, 1));
            while (folders.TryPop(out var folder))
            {
                _sink.WaitWhilePaused(_stop.Token);
                // A folder that cannot be listed is skipped and the walk continues with the
                // remaining stack.
                try
                {
                    // The transform returns a full path only for directories, so files are counted
                    // without building path strings.
                    foreach (var (child, attributes, length) in new FileSystemEnumerable<
                        (string? Folder, uint Attributes, long Length)>(
                        folder.Path,
                        static (ref entry) => (entry.IsDirectory ? entry.ToFullPath() : null,
                            (uint)entry.Attributes, entry.Length), Listing))
                    {
                        // Checked per entry so a large folder stops promptly after Dispose.
                        _stop.Token.ThrowIfCancellationRequested();
                        if (child is not null)
                        {
                            Add(1, 0);
                            if (folder.Depth < MaximumDepth - 1 && (attributes & NoDescentListed) == 0U)
                                folders.Push((child, folder.Depth + 1));
                        }
                        else
                        {
                            Add(1, RewriteLength(_action, attributes, length));
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Items drive the flush threshold; bytes simply accumulate alongside them.
        /// </summary>
        private void Add(long items, long bytes)
        {
            _items += items;
            _bytes += bytes;
            if (_items >= Batch) Flush();
        }

        private void Flush()
        {
            // Nothing is sent when both totals are zero, so an empty final Flush does not call the
            // sink.
            if (_items is 0 && _bytes is 0) return;
            _sink.Add(_items, _bytes);
            _items = _bytes = 0;
        }

        /// <summary>
        /// Cancels, then waits up to five seconds; the token source is disposed only if the thread
        /// has exited, because a running thread may still read its token.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            if (_thread.Join(TimeSpan.FromSeconds(5))) _stop.Dispose();
        }
    }

    /// <summary>
    /// Tracks the selected certificates whose supported key evidence the invoking user has already shown;
    /// only those may fall back to the provider owner for backup.
    /// </summary>
    internal sealed class EfsRecoveryProviderAccess
    {
        private readonly string _invokerSid;
        /// <summary>
        /// Ordinal set of certificate SHA-1 strings accepted by Record; repeated Record calls add
        /// no duplicates.
        /// </summary>
        private readonly HashSet<string> _accessed = new(StringComparer.Ordinal);

        public EfsRecoveryProviderAccess(string invokerSid) => _invokerSid = invokerSid;

        /// <summary>Records that the invoking process could see the supported key and raw slot proof.</summary>
        internal bool Record(string selectedCertificate, StorageEfsKeyEvidence? compared)
        {
            // Accepts only supported evidence with both certificate and provider association
            // present, gathered for this invoker and the same selected certificate; anything else
            // returns false and records nothing.
            if (compared is not { State: StorageEfsKeyState.Supported, CertificatePresent: true,
                ProviderAssociationPresent: true } || compared.InvokerSid != _invokerSid ||
                compared.CertificateSha1 != selectedCertificate)
                return false;
            _accessed.Add(selectedCertificate);
            return true;
        }

        /// <summary>
        /// Returns the provider owner solely when that exact selected certificate was already recorded.
        /// </summary>
        internal Action<Action>? OwnerForBackup(string certificateSha1,
            Action<Action>? invokeProviderOwner) => _accessed.Contains(certificateSha1)
                ? invokeProviderOwner
                : null;
    }
}
