/*
 * Captures a user's storage selection as an immutable review and holds a lifetime pin on each
 * distinct root until the review is used or disposed. Prepare resolves the sources to targets and
 * has the adapter inspect each one. Leases are shared between roots with the same observed
 * identity, and the serialized metadata is capped at 2 MiB. Approve and ApproveEfs issue approvals
 * tied to this review's Revision, and Validate and Transfer check them again against the adapter,
 * the live pins, root eligibility, EFS consent and a fresh capture of the sources. Transfer hands
 * the pin owner out at most once under _lock, and Dispose releases it if it was never transferred.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.Diagnostics;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Caller authority that ties one approval to a specific review, action and scope.
/// The ID is an authored revision, not a user secret or capability.
/// </summary>
public sealed record StorageReviewApproval(StorageAction Action, StorageScope Scope, Guid ReviewRevision)
{
    /// <summary>
    /// Left out of the JSON when null. In this file only ApproveEfs sets it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StorageEfsConsent? EfsConsent { get; init; }
}

/// <summary>Storage-specific request fields folded into the common job envelope.</summary>
public sealed record StorageTransformRequest(
    StorageAction Action,
    StorageScope Scope,
    Guid ReviewRevision)
{
    /// <summary>
    /// Starts as Empty rather than a default ImmutableArray, because enumerating a default
    /// ImmutableArray throws.
    /// </summary>
    public ImmutableArray<StorageReviewedRoot> Roots { get; init; } = ImmutableArray<StorageReviewedRoot>.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StorageEfsConsent? EfsConsent { get; init; }
}

/// <summary>A side-effect-free target plus its eligibility, identity and exact pin.</summary>
public sealed record StorageReviewedRoot(
    int SourceIndex,
    int PinIndex,
    StorageObservation Observation);

/// <summary>
/// Immutable, non-executable review of user-selected storage roots. Adapter-owned lease
/// handles are retained by this object; no path, process, command or lease entry is serialized.
/// After submission the captured pins pass to their owning operation.
/// </summary>
public sealed class ReviewedStorageRoots : IDisposable
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes of serialized JSON, counted by MetadataCounter.
    /// </summary>
    public const int MetadataByteLimit = 2 * 1024 * 1024;
    private readonly IStorageTransforms _adapter;
    /// <summary>
    /// Holds the deduplicated leases and the reserved headroom. Transfer or Dispose sets it to null
    /// under _lock, after which OwnsPins is false and every validation fails.
    /// </summary>
    private StorageReviewOwner? _owner;
    /// <summary>
    /// Null when Prepare got no action. ValidateLocked then sees a mismatch with any approval's
    /// action, so a review inspected without an action can't be approved.
    /// </summary>
    private readonly StorageAction? _inspectedAction;
    private readonly object _lock = new();

    /// <summary>
    /// A fresh value for each review. Approvals carry it, so an approval issued by one review fails
    /// validation on another.
    /// </summary>
    public Guid Revision { get; } = Guid.NewGuid();
    internal ReviewedStorageRoots(
        IStorageTransforms adapter,
        StorageAction? action,
        ImmutableArray<StorageTarget> targets,
        ImmutableArray<StorageReviewedRoot> roots,
        StorageReviewOwner owner)
    {
        _adapter = adapter;
        _inspectedAction = action;
        Targets = targets;
        Roots = roots;
        _owner = owner;
        // Kept so ValidateLocked can capture these sources again and compare the result with
        // Targets.
        Sources = [.. targets.Select(t => t.Source)];
    }
    public ImmutableArray<StorageTarget> Targets { get; }
    public ImmutableArray<ItemRef> Sources { get; }
    public ImmutableArray<StorageReviewedRoot> Roots { get; }

    public bool OwnsPins
    {
        get
        {
            lock (_lock) return _owner is not null;
        }
    }

    internal static ReviewedStorageRoots Prepare(
        IStorageTransforms adapter,
        IReadOnlyList<ItemRef> sources,
        StorageAction? action,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(adapter);
        // Checked before any capture or native work, so an unsupported action fails without taking
        // leases.
        if (action is { } requestedAction)
            RequireAction(adapter, requestedAction);
        var targets = StoragePaths.Capture(sources);
        // A first bound check on the targets alone, before any pins are reserved.
        RequireMetadataBound(targets);
        using (StorageReviewResources.EnterNative(ct))
        {
            // Reserves room for one pin per target. On failure the catch disposes the reservation;
            // on success it goes to the owner.
            var reserveHeadroom = StorageReviewResources.ReservePins(targets.Length);
            var leases = new List<IStorageReviewLease>();
            try
            {
                var roots = ImmutableArray.CreateBuilder<StorageReviewedRoot>(targets.Length);
                for (var i = 0; i < targets.Length; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    using var rootWork = StorageReviewResources.EnterRootInspection(targets[i]);
                    var lease = adapter.InspectRoot(targets[i], action, ct)
                        ?? throw new InvalidOperationException("The storage adapter returned no lifetime pin.");
                    // Stays false for a duplicate lease or one that RequireLease rejects, so the
                    // finally block disposes it. Only leases added to the list outlive this
                    // iteration.
                    var ownsLease = false;
                    try
                    {
                        RequireLease(lease, targets[i]);
                        // Deduplication by identity. If targets 0 and 1 resolve to the same
                        // object, root 0 gets PinIndex 0 and keeps its lease. Root 1 finds index
                        // 0, reuses it, and has its own lease disposed.
                        var pinIndex = leases.FindIndex(entry =>
                            entry.Observation.Identity == lease.Observation.Identity);
                        if (pinIndex < 0)
                        {
                            pinIndex = leases.Count;
                            leases.Add(lease);
                            ownsLease = true;
                        }
                        roots.Add(new(i, pinIndex, lease.Observation));
                    }
                    finally
                    {
                        if (!ownsLease)
                            DisposeLease(lease);
                    }
                }
                var capturedRoots = roots.MoveToImmutable();
                // A second bound check that covers the targets together with the observations the
                // adapter returned.
                RequireMetadataBound(new { Targets = targets, Roots = capturedRoots });
                // A pin that died while later roots were being inspected fails the whole review.
                if (leases.Any(l => !l.IsAlive))
                    throw new InvalidOperationException("A storage lifetime pin retired during inspection.");
                ct.ThrowIfCancellationRequested();
                return new ReviewedStorageRoots(
                    adapter,
                    action,
                    targets,
                    capturedRoots,
                    new StorageReviewOwner([.. leases], reserveHeadroom));
            }
            catch
            {
                // Releases every lease this call kept, then the reservation, and rethrows, so a
                // failed Prepare holds nothing.
                foreach (var lease in leases)
                    DisposeLease(lease);
                reserveHeadroom.Dispose();
                throw;
            }
        }
    }

    /// <summary>Create a renderer-held approval only after the immutable sources were captured.</summary>
    public StorageReviewApproval Approve(StorageAction action, StorageScope scope)
    {
        // The approval is built first and checked under the lock. An invalid review throws and no
        // approval is returned.
        var approval = new StorageReviewApproval(action, scope, Revision);
        lock (_lock)
            ValidateLocked(_adapter, approval);
        return approval;
    }

    public StorageReviewApproval ApproveEfs(
        StorageAction action, StorageScope scope, StorageEfsAcknowledgments acknowledgments)
    {
        // Rejects non-EFS actions here, before any consent is captured.
        if (!StorageJournalPolicy.IsEfs(action))
            throw new ArgumentException("Choose an EFS action.", nameof(action));
        // The consent records the identity of each root in Roots order. ValidateLocked rebuilds
        // the same list in the same order.
        var consent = StorageEfsConsent.Capture(
            Revision, action, scope,
            [.. Roots.Select(r => r.Observation.Identity)], acknowledgments);
        var approval = new StorageReviewApproval(action, scope, Revision) { EfsConsent = consent };
        lock (_lock)
            ValidateLocked(_adapter, approval);
        return approval;
    }

    /// <summary>Against the captured action, source, revision, pin and observation.</summary>
    internal void Validate(IStorageTransforms adapter, StorageReviewApproval approval)
    {
        ArgumentNullException.ThrowIfNull(approval);
        lock (_lock)
            ValidateLocked(adapter, approval);
    }

    internal StorageReviewOwner? Transfer(IStorageTransforms adapter, StorageReviewApproval approval)
    {
        lock (_lock)
        {
            // Validation and taking the owner happen under one lock, so only one caller can get
            // the owner. A second Transfer fails in ValidateLocked because _owner is already null.
            ValidateLocked(adapter, approval);
            var owner = _owner;
            _owner = null;
            return owner;
        }
    }

    private void ValidateLocked(IStorageTransforms adapter, StorageReviewApproval approval)
    {
        RequireAction(adapter, approval.Action);
        RequireScope(adapter, approval.Action, approval.Scope);
        // The approval must come from this same adapter instance, this review's Revision and the
        // action that was inspected.
        if (!ReferenceEquals(_adapter, adapter) || approval.ReviewRevision != Revision ||
            _inspectedAction != approval.Action)
            throw new InvalidOperationException(
                "The action or review changed; inspect this exact selection again.");
        if (_owner is null || !_owner.IsAlive)
            throw new InvalidOperationException("The reviewed lifetime pins were released or already consumed.");
        // An ineligible root blocks the whole submission, even though the review itself could be
        // built.
        if (Roots.Any(r => r.Observation.Ineligible is not null))
            throw new InvalidOperationException("Every selected root must be eligible before submission.");
        StorageEfsConsent.Require(
            approval.EfsConsent, Revision, approval.Action, approval.Scope,
            [.. Roots.Select(r => r.Observation.Identity)]);
        // Captures the sources again and compares them element by element with Targets. If any
        // source now resolves to something else, the approval is rejected.
        if (!StoragePaths.Capture(Sources).SequenceEqual(Targets))
            throw new InvalidOperationException(
                "The captured storage sources no longer match the review.");
    }

    internal static void RequireAction(IStorageTransforms adapter, StorageAction action)
    {
        // Rejects integer values cast to the enum that match no declared member.
        if (!Enum.IsDefined(action))
            throw new ArgumentOutOfRangeException(nameof(action), "Choose an explicit storage action.");
        // An EFS action needs an adapter that implements IStorageEfsJobAdapter.
        if (StorageJournalPolicy.IsEfs(action) && adapter is not IStorageEfsJobAdapter)
            throw new NotSupportedException(
                "EFS execution requires its qualified identity, key and output protocol.");
        // Any failure the adapter reports for this action becomes a NotSupportedException carrying
        // its message.
        if (adapter.Unavailable(action) is { } f)
            throw new NotSupportedException(f.Message);
    }

    internal static void RequireScope(
        IStorageTransforms adapter, StorageAction? action, StorageScope scope)
    {
        if (!Enum.IsDefined(scope))
            throw new ArgumentOutOfRangeException(nameof(scope), "Choose an explicit storage scope.");
        // The scope is checked with the adapter only for EncryptEfsFile and DecryptEfsFile on an
        // EFS adapter. Other actions need only a defined scope.
        if (action is StorageAction.EncryptEfsFile or StorageAction.DecryptEfsFile &&
            adapter is IStorageEfsJobAdapter efs && efs.ScopeUnavailable(scope) is { } failure)
            throw new NotSupportedException(failure.Message);
    }

    /// <summary>Validates an adapter-returned lease before its handle owner is recorded.</summary>
    internal static void RequireLease(IStorageReviewLease lease, StorageTarget target)
    {
        var observation = lease.Observation;
        // The lease must be alive and bound to this exact target. Its ObjectId must be 1 to 256
        // characters, and any VolumeBinding at most 128. The directory flag must match the source
        // kind, and both enums must be defined. Any ineligibility must have a defined kind, a code
        // of at most 128 characters and a message of at most 2000.
        if (!lease.IsAlive || lease.Target != target ||
            observation?.Identity is null || string.IsNullOrEmpty(observation.Identity.ObjectId) ||
            observation.Identity.ObjectId.Length > 256 ||
            observation.Identity.VolumeBinding is { Length: > 128 } ||
            observation.IsDirectory != (target.Source.Kind == EntryKind.Directory) ||
            !Enum.IsDefined(observation.Compression) || !Enum.IsDefined(observation.Efs) ||
            observation.Ineligible is { } Failure &&
                (!Enum.IsDefined(Failure.Kind) || Failure.Code is null ||
                 Failure.Code.Length > 128 || Failure.Message is null ||
                 Failure.Message.Length > 2000))
        {
            throw new InvalidOperationException(
                "The storage adapter did not return a bound, valid observation.");
        }
    }

    internal static void RequireMetadataBound<T>(T value)
    {
        // Nothing is kept. Serializing into the counting stream only throws ArgumentException once
        // the JSON would exceed MetadataByteLimit.
        using var counter = new MetadataCounter();
        JsonSerializer.Serialize(counter, value);
    }

    internal static void DisposeLease(IStorageReviewLease lease)
    {
        // Cleanup failures are logged and swallowed, so the disposal loops in Prepare still reach
        // every lease.
        try
        {
            lease.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Storage lifetime pin cleanup failed", ex);
        }
    }

    /// <summary>
    /// The owner is taken under the lock and disposed outside it. Later calls, or calls after
    /// Transfer, do nothing.
    /// </summary>
    public void Dispose()
    {
        StorageReviewOwner? owner;
        lock (_lock)
        {
            owner = _owner;
            _owner = null;
        }
        owner?.Dispose();
    }

    /// <summary>
    /// A write-only stream that keeps a running byte count and stores none of the data.
    /// </summary>
    private sealed class MetadataCounter : Stream
    {
        private long _bytes;

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // Compares against the room left rather than adding first. With _bytes at 2,097,000
            // and a 200-byte buffer, 200 > 152, so it throws. A total exactly at the limit is
            // allowed.
            if (buffer.Length > MetadataByteLimit - _bytes)
                throw new ArgumentException("The captured storage review exceeds the 2 MiB metadata limit.");
            _bytes += buffer.Length;
        }
        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _bytes;
        /// <summary>
        /// Position reports the byte count; setting it is not supported.
        /// </summary>
        public override long Position { get => _bytes; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
