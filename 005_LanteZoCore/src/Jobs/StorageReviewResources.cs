/*
 * Guards two shared limits for storage review: a pin budget counted under a lock, and one
 * process-wide native slot behind a one-count semaphore. EnterNative takes the slot and binds it
 * to the caller's thread at once. ReserveNativeAsync takes the slot first and returns a
 * reservation whose Enter binds it later. Root inspection is tracked per thread and requires a
 * current native allowance.
 */
#nullable enable
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>The bounded pin pool and process-wide native owner.</summary>
internal static class StorageReviewResources
{
    internal const int PinLimit = 256, NativeSlots = 188;
    private static readonly object PinLock = new();
    private static readonly SemaphoreSlim Native = new(1, 1);
    private static Job? _nativeJob;
    private static int _pins;
    /// <summary>
    /// ThreadStatic gives each thread its own marker, so the one-inspection check applies per
    /// thread.
    /// </summary>
    [ThreadStatic] private static StorageTarget? _inspecting;

    /// <summary>The job owning the process-wide native slot, if any.</summary>
    internal static Job? NativeBlocker => Volatile.Read(ref _nativeJob);

    /// <summary>Reserve pins for a cached identity set.</summary>
    internal static IDisposable ReservePins(int count)
    {
        lock (PinLock)
        {
            // Each request must be 1 to 64 pins and fit in what remains of PinLimit. With 200 pins
            // held, a request for 56 succeeds and one for 57 throws.
            if (count is < 1 or > 64 || count > PinLimit - _pins)
                throw new InvalidOperationException(
                    "The storage review pin allowance is in use; close another review or wait for its job.");
            _pins += count;
        }
        return new Once(() => { lock (PinLock) _pins -= count; });
    }

    /// <summary>Acquire the one native slot and bind it to this thread.</summary>
    internal static IDisposable EnterNative(CancellationToken ct, Job? owner = null)
    {
        // This is checked before waiting, because a thread that already holds an allowance would
        // otherwise block on the semaphore's single taken count.
        if (StorageNativeAllowance.Current is not null)
            throw new InvalidOperationException(
                "Borrow the existing storage native allowance; do not reacquire it.");
        Native.Wait(ct);
        Volatile.Write(ref _nativeJob, owner);
        // If Enter throws, disposing the reservation returns the slot. After a successful Enter
        // the reservation is empty, and disposing it does nothing.
        using var reservation = new StorageNativeReservation(ReleaseNative);
        return reservation.Enter();
    }

    /// <summary>Acquire the native slot before preparatory asynchronous work.</summary>
    internal static async Task<StorageNativeReservation> ReserveNativeAsync(CancellationToken ct)
    {
        if (StorageNativeAllowance.Current is not null)
            throw new InvalidOperationException(
                "Release the current native allowance before another reservation.");
        // The continuation may resume on any thread, so the slot is only counted here; it is bound
        // to a thread later by Enter.
        await Native.WaitAsync(ct).ConfigureAwait(false);
        return new(ReleaseNative);
    }

    private static void ReleaseNative()
    {
        // The owner is cleared before Release, so this release cannot wipe out the next holder's
        // owner write.
        Volatile.Write(ref _nativeJob, null);
        Native.Release();
    }

    /// <summary>Serialize root inspection. The caller must already hold a native slot.</summary>
    internal static IDisposable EnterRootInspection(StorageTarget target)
    {
        StorageNativeAllowance.RequireCurrent();
        if (_inspecting is not null)
            throw new InvalidOperationException("A root inspection is already active.");
        _inspecting = target;
        return new Once(() => _inspecting = null);
    }

    internal static void RequireRootInspection(StorageTarget target)
    {
        StorageNativeAllowance.RequireCurrent();
        // This compares object references, not values, so the target must be the same instance
        // passed to EnterRootInspection.
        if (!ReferenceEquals(_inspecting, target))
            throw new InvalidOperationException(
                "Root inspection requires its reserved review pin allowance.");
    }

    private sealed class Once(Action release) : IDisposable
    {
        /// <summary>
        /// Exchange hands the action to one caller only, so repeated or concurrent disposal
        /// releases at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
    }
}

/// <summary>One already-counted native slot; disposal is the final destination.</summary>
internal sealed class StorageNativeReservation : IDisposable
{
    private readonly object _gate = new();
    private Action? _release;

    public StorageNativeReservation(Action release) => _release = release;

    /// <summary>Bind the reserved slot to this worker thread.</summary>
    internal IDisposable Enter()
    {
        // Under the gate, Enter and Dispose race for the single release action, and whichever
        // takes it owns the slot.
        lock (_gate)
        {
            if (StorageNativeAllowance.Current is not null)
                throw new InvalidOperationException(
                    "A native allowance is already bound to this thread.");
            var release = _release ?? throw new InvalidOperationException(
                "This native reservation was disposed or consumed.");
            _release = null;
            return new StorageNativeAllowance(release);
        }
    }

    public void Dispose()
    {
        Action? release;
        lock (_gate) { release = _release; _release = null; }
        release?.Invoke();
    }
}
