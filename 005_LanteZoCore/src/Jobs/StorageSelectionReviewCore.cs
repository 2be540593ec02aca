/*
 * Tracks a storage selection through review: it captures targets for the chosen items and keeps a
 * pin, an observation, a problem and a stale flag per target in parallel arrays indexed like
 * Targets, then derives an approvable state from them. Each Request bumps a revision number.
 * Callers inspect that revision, read State and pass the same revision to Freeze, which throws if
 * anything changed in between. Request can refresh observations from live pins, while InspectAsync
 * runs inspection on a device scheduler. One lock guards all mutable state, and Freeze or Dispose
 * hands the pins and their reserved allowance to a single owner at most once.
 */
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Immutable snapshot for callers; CanApprove is computed by Snapshot on each read, never stored.
/// </summary>
public sealed record StorageSelectionState(
    long Revision,
    StorageAction? Action,
    StorageScope Scope,
    bool Inspecting,
    bool NeedsInspection,
    bool CanApprove,
    int Checked,
    ImmutableArray<StorageSelectionRoot> Roots,
    StorageProblem? Problem);

public sealed partial class StorageSelectionReview : IDisposable
{
    private readonly object _gate = new();
    private readonly IStorageTransforms _adapter;
    /// <summary>
    /// Expected identity per target; RequireObservation rejects any observation whose identity
    /// differs from this entry.
    /// </summary>
    private readonly StorageObjectIdentity[] _bound;
    /// <summary>
    /// Set to null once TakeOwner has moved the pins out, which makes later TakeOwner calls return
    /// null.
    /// </summary>
    private IDisposable? _pinAllowance;
    private readonly IStorageReviewLease?[] _pins;
    private readonly StorageObservation?[] _facts;
    private readonly StorageProblem?[] _errors;
    private readonly bool[] _stale;
    /// <summary>
    /// Incremented by every Request and by a failed InspectAsync; Freeze accepts only the current
    /// value.
    /// </summary>
    private long _revision;
    private bool _needsInspection = true;
    private StorageAction? _action;
    private StorageScope _scope;
    private bool _busy, _disposed, _transferred;
    private int _checked;
    private StorageProblem? _problem;

    public ImmutableArray<StorageTarget> Targets { get; }
    public ImmutableArray<ItemRef> Sources { get; }

    internal StorageSelectionReview(IStorageTransforms adapter, IReadOnlyList<ItemRef> sources)
    {
        _adapter = adapter;
        // The metadata bound is checked on the captured targets before any per-target array is
        // sized from them.
        Targets = StoragePaths.Capture(sources);
        ReviewedStorageRoots.RequireMetadataBound(Targets);
        // Sources follows the captured Targets order, so index i means the same item in every
        // array.
        Sources = [.. Targets.Select(t => t.Source)];
        _pins = new IStorageReviewLease[Targets.Length];
        _facts = new StorageObservation[Targets.Length];
        _bound = new StorageObjectIdentity[Targets.Length];
        _errors = new StorageProblem[Targets.Length];
        _stale = new bool[Targets.Length];
        // Reserves one pin slot per target; the reservation travels with the pins when ownership
        // is taken.
        _pinAllowance = StorageReviewResources.ReservePins(Targets.Length);
    }

    public StorageSelectionState State { get { lock (_gate) return Snapshot(); } }

    public long Request(StorageAction? action, StorageScope scope, bool retry = false)
    {
        // Validation runs before the lock, so an unsupported action or scope throws without
        // bumping the revision.
        if (action is { } requested) ReviewedStorageRoots.RequireAction(_adapter, requested);
        ReviewedStorageRoots.RequireScope(_adapter, action, scope);
        StorageAction? old; bool wasCurrent;
        StorageObservation[] inspected;
        lock (_gate)
        {
            Check();
            old = _action;
            wasCurrent = !_needsInspection;
            _revision++;
            _action = action; _scope = scope;
            _needsInspection = true; _problem = null;
            // Any missing or dead pin, recorded error or stale root, or an explicit retry, leaves
            // NeedsInspection true and defers to a full inspection.
            if (_busy || retry || _pins.Any(p => p is null || !p.IsAlive) || _errors.Any(e => e is not null) || _stale.Any(s => s))
                return _revision;

            // If the last state was inspected and the action is unchanged, the facts are reused
            // even when only the scope changed. For example, Request(Compress, A) then
            // Request(Compress, B) skips evaluation, while Request(Decompress, B) evaluates each
            // root again.
            if (wasCurrent && old == action) { _needsInspection = false; CheckMetadata(); return _revision; }

            var next = Targets;
            inspected = new StorageObservation[next.Length];
            for (int i = 0; i < next.Length; i++)
            {
                var observation = _adapter.EvaluatePinnedRoot(_pins[i]!, action);
                // A null evaluation abandons the whole pass; results gathered so far are dropped
                // and NeedsInspection stays true.
                if (observation is null) return _revision;
                var value = observation;
                // A mismatch throws out of the lock after the revision was already bumped, so the
                // state still asks for inspection.
                RequireObservation(value, _pins[i]!, _bound[i]!, next[i]);
                inspected[i] = value;
            }
            // Results are copied only after every target passes, so _facts never mixes old and new
            // observations.
            Array.Copy(inspected, _facts, inspected.Length);
            _needsInspection = false; CheckMetadata();
            return _revision;
        }
    }

    internal async Task InspectAsync(DeviceIoScheduler io, string device, long revision, CancellationToken ct,
        Action<StorageSelectionState>? progress = null)
    {
        // Inspection stops when either the caller cancels or the scheduler is shutting down.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, io.StoppingToken);
        try
        {
            using var reservation = await StorageReviewResources.ReserveNativeAsync(stop.Token).ConfigureAwait(false);
            await io.RunOwned(device, IoPriority.Interactive,
                token => { using (reservation.Enter()) InspectOwned(revision, token, progress); return true; }, stop.Token).ConfigureAwait(false);
        }
        catch
        {
            // On any failure the revision is invalidated only if no newer Request superseded it,
            // so a stale revision cannot be approved afterwards.
            lock (_gate)
                if (!_disposed && !_transferred && _revision == revision) { _revision++; _needsInspection = true; }
            throw;
        }
    }

    public ReviewedStorageRoots Freeze(long revision)
    {
        lock (_gate)
        {
            Check();
            var state = Snapshot();
            if (revision != _revision || !state.CanApprove)
                throw new InvalidOperationException("This review changed or is not eligible. Inspect its current revision before approval.");
            // Each reviewed root takes its index twice, and every fact is known non-null because
            // CanApprove required an observation for each root.
            var roots = ImmutableArray.ToImmutableArray(_facts.Select((fact, i) => new StorageReviewedRoot(i, i, fact!)));
            ReviewedStorageRoots.RequireMetadataBound(new { Targets, Roots = roots });
            // Ownership is taken before _transferred is set; after this, Check rejects further
            // calls and Dispose finds nothing to release.
            var owner = TakeOwner();
            var result = new ReviewedStorageRoots(_adapter, _action, Targets, roots, owner);
            _transferred = true;
            return result;
        }
    }

    private StorageReviewOwner? TakeOwner()
    {
        if (_pinAllowance is null) return null;
        // Only non-null pins are handed over; the array is then cleared so this review keeps no
        // reference to them.
        var pins = ImmutableArray.ToImmutableArray(_pins.Where(p => p is not null).Cast<IStorageReviewLease>());
        var pinAllowance = _pinAllowance; _pinAllowance = null; Array.Clear(_pins);
        return new StorageReviewOwner(pins, pinAllowance);
    }

    private StorageSelectionState Snapshot()
    {
        var roots = ImmutableArray.ToImmutableArray(_facts.Select((f, i) =>
            new StorageSelectionRoot(i, f, _errors[i], _pins[i]?.IsAlive == true, _stale[i])));
        // Approval needs an action, no review-level problem and, for every root, a live pin, no
        // staleness, no problem and an eligible observation.
        bool approve = !_disposed && !_transferred && !_busy && !_needsInspection && _problem is null &&
            _action is { } action && roots.All(r => r is { Pinned: true, Stale: false, Problem: null, Observation: { Ineligible: null } })
            && roots.All(r => r.Observation is { Compression: StorageObservationState.Clear or StorageObservationState.Unsupported } &&
                action switch
                {
                    StorageAction.Compress => r.Observation.Efs == StorageObservationState.Disabled,
                    StorageAction.Decompress or StorageAction.ChangeFormat =>
                        r.Observation.Efs == StorageObservationState.Clear || r.Observation.Efs == StorageObservationState.Unsupported,
                    _ => true
                });
        return new StorageSelectionState(_revision, _action, _scope, _busy, _needsInspection, approve, _checked, roots, _problem);
    }

    private void CheckMetadata()
    {
        try { ReviewedStorageRoots.RequireMetadataBound(new { Targets, Roots = _facts, Errors = _errors }); }
        catch (ArgumentException)
        {
            // The problem is marked non-error, and clearing NeedsInspection makes the state show
            // this limit instead of asking for another inspection; CanApprove stays false because
            // _problem is set.
            _problem = new(StorageReasonKind.LanteZoBoundary, "review-metadata-limit",
                "The complete selection review exceeds its 2 MiB metadata bound. Close this review and select fewer items.", false);
            _needsInspection = false;
        }
    }

    private static void RequireObservation(StorageObservation observation, IStorageReviewLease pin,
        StorageObjectIdentity expected, StorageTarget target)
    {
        // Identity and directory-ness must still match what was bound at selection time, otherwise
        // the root is reported as changed.
        if (!pin.IsAlive || observation.Identity != expected || observation.IsDirectory != (target.Source.Kind == EntryKind.Directory))
            throw new StorageInspectionException(new StorageProblem(StorageReasonKind.IdentityChanged, "review-stale",
                "The original lifetime binding changed. Close this review and select the item again.", true));
        // Ineligibility reasons must carry a defined kind, a code of at most 128 characters and a
        // message of at most 2000.
        if (!Enum.IsDefined(observation.Compression) || !Enum.IsDefined(observation.Efs) ||
            observation.Ineligible is { } problem && (!Enum.IsDefined(problem.Kind) || problem.Code is null || problem.Code.Length > 128
                || problem.Message is null || problem.Message.Length > 2000))
            throw new InvalidOperationException("Pinned-root observation lost its original binding or valid shape.");
    }

    /// <summary>
    /// Clamps reported codes to 128 and messages to 2000 characters, and replaces undefined kinds
    /// with a fixed kind. An IOException becomes IoFailed with code "inspection-IOException";
    /// NotSupportedException is the only case marked non-error.
    /// </summary>
    private static StorageProblem Describe(Exception ex) => ex is StorageInspectionException inspected
        ? new((StorageReasonKind)(Enum.IsDefined(inspected.Problem.Kind) ? (int)inspected.Problem.Kind : 5),
            inspected.Problem.Code is null ? "inspection-invalid-reason"
                : inspected.Problem.Code.Length > 128 ? inspected.Problem.Code[..128] : inspected.Problem.Code,
            inspected.Problem.Message is null ? "Inspection reason unavailable."
                : inspected.Problem.Message.Length > 2000 ? inspected.Problem.Message[..2000] : inspected.Problem.Message,
            inspected.Problem.IsError)
        : new(ex is UnauthorizedAccessException ? StorageReasonKind.PermissionDenied
            : ex is NotSupportedException ? StorageReasonKind.UnsupportedFilesystem : StorageReasonKind.IoFailed,
            "inspection-" + ex.GetType().Name,
            ex.Message.Length > 2000 ? ex.Message[..2000] : ex.Message, ex is not NotSupportedException);

    /// <summary>
    /// Disposed throws ObjectDisposedException first; a transferred review throws
    /// InvalidOperationException.
    /// </summary>
    private void Check() { ObjectDisposedException.ThrowIf(_disposed, this); if (_transferred) throw new InvalidOperationException("This selection's pins were already transferred."); }

    public void Dispose()
    {
        StorageReviewOwner? owner;
        // While busy, Dispose only marks the review disposed and takes no ownership.
        lock (_gate) { _disposed = true; owner = _busy ? null : TakeOwner(); }
        // The owner is disposed outside the lock.
        owner?.Dispose();
    }
}
