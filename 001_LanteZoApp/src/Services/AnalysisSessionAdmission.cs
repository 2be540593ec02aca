/*
 * Limits the app to eight analysis places through one shared instance. Acquire reserves a place or
 * throws with the refusal text. It returns a Slot that gives the place back on Dispose, or after a
 * close task passed to CloseAfterAsync succeeds. A failed close keeps the place and sets the
 * failed-close flag. Every change raises Changed outside the lock, which WaitForCapacityAsync uses
 * to wait for a free place.
 */
namespace LanteZo.App.Services;

/// <summary>A process-wide reservation of one scarce analysis-disk place.</summary>
internal sealed class AnalysisSessionAdmission
{
    internal static AnalysisSessionAdmission Shared { get; } = new();
    internal const string FailedCloseMessage =
        "An analysis could not close completely. Its place remains reserved "
        + "until LanteZo restarts.";

    private const int MaximumSessions = 8;

    private readonly object _gate = new();
    private int _reserved;
    private bool _failedClose;

    /// <summary>Raised after reservations or failed-close state changes.</summary>
    internal event Action? Changed;

    internal bool HasFailedClose
    {
        get { lock (_gate) return _failedClose; }
    }

    internal bool HasCapacity
    {
        get { lock (_gate) return _reserved < MaximumSessions; }
    }

    internal string Refusal
    {
        get
        {
            lock (_gate)
            {
                return $"Eight analyses are open or still closing. " +
                    (_failedClose
                        ? "Some could not close completely. Preserve your work and restart LanteZo if no analysis finishes closing."
                        : "Wait for an analysis to finish closing before adding another.");
            }
        }
    }

    internal Slot Acquire()
    {
        lock (_gate)
        {
            if (_reserved >= MaximumSessions)
                throw new InvalidOperationException(Refusal);
            _reserved++;
        }

        NotifyChanged();
        return new Slot(this);
    }

    /// <summary>
    /// Waits until a place is free and returns how many are; 0 when cancelled first. The places
    /// are not reserved, so a caller acquires one afterwards.
    /// </summary>
    internal async Task<int> WaitForCapacityAsync(CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested)
        {
            // Subscribing before checking the count means a release between the check and the
            // await still completes this wait instead of being missed.
            var changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnChanged() => changed.TrySetResult();
            Changed += OnChanged;
            try
            {
                lock (_gate)
                    if (_reserved < MaximumSessions) return MaximumSessions - _reserved;
                // Any change, including one that frees nothing, wakes the loop, which subscribes
                // again and rechecks; cancellation ends it with 0.
                await changed.Task.WaitAsync(cancellation).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            finally { Changed -= OnChanged; }
        }
        return 0;
    }

    private void Release()
    {
        lock (_gate)
            _reserved--;
        NotifyChanged();
    }

    private void FailedClose()
    {
        lock (_gate)
            _failedClose = true;
        NotifyChanged();
    }

    private void NotifyChanged()
    {
        // Each subscriber is called separately from a snapshot of the list, so one throwing
        // handler does not stop the others.
        foreach (Action subscriber in
                 Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { subscriber(); }
            catch (Exception)
            {
                // Admission state remains authoritative for its next operation.
            }
        }
    }

    internal sealed class Slot
    {
        private readonly AnalysisSessionAdmission _owner;
        private int _closing;

        public Slot(AnalysisSessionAdmission owner) => _owner = owner;

        /// <summary>
        /// Gives the place back when it was never transferred to a closure; after a transfer the
        /// closure alone frees it.
        /// </summary>
        public void Dispose()
        {
            // The shared flag lets exactly one of Dispose or CloseAfterAsync take the place back.
            // After a transfer Dispose does nothing, and after Dispose a transfer throws.
            if (Interlocked.Exchange(ref _closing, 1) == 0)
                _owner.Release();
        }

        internal async Task CloseAfterAsync(Task actualClose)
        {
            if (Interlocked.Exchange(ref _closing, 1) != 0)
                throw new InvalidOperationException(
                    "Analysis admission already transferred to closure.");

            try
            {
                await actualClose.ConfigureAwait(false);
            }
            catch
            {
                // A failed close never frees the place, so it stays counted against the eight
                // until restart.
                _owner.FailedClose();
                throw;
            }
            _owner.Release();
        }
    }
}
