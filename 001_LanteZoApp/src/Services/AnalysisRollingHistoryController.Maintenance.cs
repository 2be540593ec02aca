/*
 * Runs background pruning of rolling history. StartMaintenance launches one loop that prunes
 * immediately and then waits either 30 minutes or until WakeMaintenance releases the wake
 * semaphore. StopMaintenanceAsync cancels the loop and returns its task. Each pass goes through
 * HistoryWorkAsync, so it competes for the same eight pending places and the single writer as user
 * history work. The last outcome is published for LastMaintenance.
 */
using System.Collections.Immutable;
using System.Threading;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>Serialized pending-removal cleanup and idle maintenance.</summary>
internal sealed partial class AnalysisRollingHistoryController
{
    /// <summary>
    /// Latest maintenance result for UI display.
    /// </summary>
    internal AnalysisRollingCaptureOutcome? LastMaintenance
        => Volatile.Read(ref _lastMaintenance);

    /// <summary>
    /// Starts one idle cleanup task, scheduled every 30 minutes and when
    /// woken after policy or protection changes.
    /// </summary>
    internal void StartMaintenance()
    {
        lock (_maintenanceGate)
        {
            // The loop starts at most once and never after a stop, because the stop token source
            // is never reset.
            if (!_maintenanceStop.IsCancellationRequested && _maintenanceTask is null)
                _maintenanceTask = Task.Run(MaintenanceLoopAsync);
        }
    }

    internal Task StopMaintenanceAsync()
    {
        lock (_maintenanceGate)
        {
            // Cancelling under the same gate means a concurrent StartMaintenance cannot launch a
            // loop after the stop.
            _maintenanceStop.Cancel();
            return _maintenanceTask ?? Task.CompletedTask;
        }
    }

    private void WakeMaintenance()
    {
        lock (_maintenanceGate)
        {
            if (_maintenanceTask is null || _maintenanceStop.IsCancellationRequested) return;
            // The wake semaphore allows a count of at most 1, so repeated wakes before a pass
            // collapse into one. The full exception from extra releases is ignored.
            try { _maintenanceWake.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    private async Task MaintenanceLoopAsync()
    {
        try
        {
            do
            {
                await RunIdleMaintenanceAsync(_maintenanceStop.Token)
                    .ConfigureAwait(false);
                // A timeout and a wake both lead into the next pass. Cancellation ends the wait
                // with an exception that the filter below absorbs.
                await _maintenanceWake.WaitAsync(
                    TimeSpan.FromMinutes(30),
                    _maintenanceStop.Token).ConfigureAwait(false);
            }
            while (!_maintenanceStop.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (_maintenanceStop.IsCancellationRequested) { }
    }

    internal async Task<AnalysisRollingCaptureOutcome> RunIdleMaintenanceAsync(
        CancellationToken cancellation)
    {
        // The early check avoids queueing for the writer when maintenance is off. It is repeated
        // inside because the policy may change while waiting.
        if (!Policy.Enabled || _services.SettingsReadOnly)
            return null;
        AnalysisRollingCaptureOutcome? known = null;
        try
        {
            AnalysisRollingCaptureOutcome? completed = await HistoryWorkAsync(async () =>
            {
                AnalysisRollingHistoryPolicy policy = Policy;
                if (!policy.Enabled || _services.SettingsReadOnly)
                    return null;
                // The acquisition is prepared and released at once, before the store opens;
                // nothing inside uses it.
                await using (await AnalysisIndexedAcquisition.PrepareAsync(
                    _services, cancellation, false, null, true).ConfigureAwait(false)) { }
                await using var store = await AnalysisRollingHistoryAccess
                    .OpenAsync(_services, cancellation).ConfigureAwait(false);
                // Pruning receives a snapshot of the ids that are protected at this moment.
                known = await store.PruneRollingAsync(
                    policy, ProtectedHistory(), cancellation).ConfigureAwait(false);
                return known;
            }, cancellation).ConfigureAwait(false);
            // When the policy is off inside the writer, a null outcome is published.
            Volatile.Write(ref _lastMaintenance, completed);
            return completed;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation by the caller propagates without updating LastMaintenance.
            throw;
        }
        catch (Exception exception)
        {
            RecordHistoryFailure(exception);
            // The outcome comes from the first available source: the exception's own outcome, then
            // a result already returned by pruning, then a Refused message truncated through
            // AnalysisNames.Display at 400.
            AnalysisRollingCaptureOutcome outcome = (exception as AnalysisRollingCaptureException)?.Outcome
                ?? known ?? Refused("Automatic history maintenance was deferred. "
                + AnalysisNames.Display(exception.Message, 400, false));
            // For an unconfirmed close, the outcome becomes NotConfirmed. For example, 3 pruned
            // ids yield "3 private payload removals were confirmed before the cleanup failure."
            if (AnalysisCloseUnconfirmedException.IsPresent(exception))
                outcome = outcome with
                {
                    State = AnalysisRollingCaptureState.NotConfirmed,
                    Detail = "History cleanup could not be confirmed. "
                        + (outcome.Pruned.Length == 0
                            ? "No completed removal is claimed."
                            : $"{outcome.Pruned.Length:N0} private payload removals were confirmed before the cleanup failure.")
                        + " Keep remaining files and inspect history before retrying."
                };
            Volatile.Write(ref _lastMaintenance, outcome);
            return outcome;
        }
    }
}
