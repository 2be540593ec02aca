using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

public sealed partial class StorageSelectionReview
{
    /// <summary>
    /// Inspects every root for the revision asked for, on the device's own thread: a root not yet pinned is
    /// pinned and bound to the object it names, a pinned one is observed again through its pin. Each root's
    /// result is published as it comes; a newer request or a disposal stops the pass.
    /// </summary>
    private void InspectOwned(long revision, CancellationToken ct, Action<StorageSelectionState>? progress)
    {
        StorageAction? action;
        lock (_gate)
        {
            Check();
            if (_busy) throw new InvalidOperationException("This review is already being inspected.");
            if (_revision != revision) throw new OperationCanceledException("A newer request replaced this inspection.");
            _busy = true;
            _checked = 0;
            action = _action;
        }
        StorageReviewOwner? orphan = null;
        try
        {
            for (int i = 0; i < Targets.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                StorageObservation? fact = null;
                StorageProblem? error = null;
                bool stale = false;
                IStorageReviewLease? pin;
                lock (_gate) pin = _pins[i];
                try
                {
                    // One root at a time is inspected under the native slot this pass holds.
                    using var rootWork = StorageReviewResources.EnterRootInspection(Targets[i]);
                    if (pin is null || !pin.IsAlive)
                    {
                        if (pin is not null) ReviewedStorageRoots.DisposeLease(pin);
                        pin = _adapter.InspectRoot(Targets[i], action, ct);
                        ReviewedStorageRoots.RequireLease(pin, Targets[i]);
                        lock (_gate)
                        {
                            _pins[i] = pin;
                            _bound[i] ??= pin.Observation.Identity;
                        }
                        fact = pin.Observation;
                    }
                    else
                    {
                        fact = _adapter.InspectPinnedRoot(pin, action, ct);
                    }
                    RequireObservation(fact, pin, _bound[i], Targets[i]);
                }
                catch (Exception ex) when (ex is StorageInspectionException or IOException or UnauthorizedAccessException or NotSupportedException)
                {
                    fact = null;
                    error = Describe(ex);
                    stale = ex is StorageInspectionException { Problem.Kind: StorageReasonKind.IdentityChanged };
                }
                StorageSelectionState state;
                lock (_gate)
                {
                    if (_disposed || _transferred || _revision != revision)
                        throw new OperationCanceledException("The review changed during its inspection.");
                    _facts[i] = fact;
                    _errors[i] = error;
                    _stale[i] = stale;
                    _checked = i + 1;
                    state = Snapshot();
                }
                progress?.Invoke(state);
            }
            lock (_gate)
            {
                if (_revision == revision)
                {
                    _needsInspection = false;
                    CheckMetadata();
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                _busy = false;
                // A review disposed while it was inspected gives its pins back now.
                if (_disposed) orphan = TakeOwner();
            }
            orphan?.Dispose();
            if (progress is not null)
            {
                StorageSelectionState final;
                lock (_gate) final = Snapshot();
                progress(final);
            }
        }
    }
}
