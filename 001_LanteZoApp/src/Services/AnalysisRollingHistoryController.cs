/*
 * Holds the controller's shared state and turns finished live sessions into rolling history
 * captures. A single writer semaphore and a pending counter capped at eight serialize all history
 * work. The first unconfirmed close that gets recorded blocks later work. Per-id protection
 * counts, capped at eight in total, shield inventories in use from capture and pruning, and
 * releasing a protection wakes maintenance. Policy reads the settings, ReviewAndApplyAsync writes
 * them after confirmation, and CaptureCompletedAsync runs at most one capture per session.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using LanteZo.App.ViewModels;
using LanteZo.App.Views;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>
/// Converts completed live acquisitions into private rolling history
/// captures. One writer serializes all history work, with at most eight
/// pending requesters.
/// </summary>
internal sealed partial class AnalysisRollingHistoryController
{
    /// <summary>
    /// A protection token created by Protect. Interlocked.Exchange makes the release happen at most
    /// once, even if Dispose is called repeatedly or concurrently.
    /// </summary>
    private sealed class HistoryProtection : IDisposable
    {
        private Guid _inventory; private AnalysisRollingHistoryController? _owner;
        public HistoryProtection(AnalysisRollingHistoryController owner, Guid id)
        { _inventory = id; _owner = owner; }
        public void Dispose() {
            AnalysisRollingHistoryController? owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            // Both the total count and the per-id count drop together. An id whose count reaches 0
            // is removed, so the key set is exactly the set of protected ids.
            lock (owner._protectionGate) { owner._protectionCount--; --owner._protectedHistory[_inventory]; if (owner._protectedHistory[_inventory] == 0) owner._protectedHistory.Remove(_inventory); }
            owner.WakeMaintenance();
        }
    }
    private readonly object _protectionGate = new();
    /// <summary>
    /// Per-id protection counts, read and written only under _protectionGate. Ids are present only
    /// while their count is above 0.
    /// </summary>
    private readonly Dictionary<Guid, int> _protectedHistory = new();
    /// <summary>
    /// Total protections across all ids; Protect refuses once it reaches 8.
    /// </summary>
    private int _protectionCount;
    private AppServices _services;
    private readonly SemaphoreSlim _writer = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Counts callers that are running or waiting for the writer. Each entry point increments it
    /// first and refuses above 8.
    /// </summary>
    private int _pending;
    /// <summary>
    /// The first close-unconfirmed failure, set only through CompareExchange from null and never
    /// cleared here.
    /// </summary>
    private Exception? _unconfirmedClose;
    /// <summary>
    /// Keyed weakly by session, so a cached capture does not keep its session alive.
    /// </summary>
    private readonly ConditionalWeakTable
        <AnalysisSession, Lazy<Task<AnalysisRollingCaptureOutcome>>> _captures = new();
    private readonly object _maintenanceGate = new();
    private readonly SemaphoreSlim _maintenanceWake = new(0, 1);
    private readonly CancellationTokenSource _maintenanceStop = new();
    private Task? _maintenanceTask;
    private AnalysisRollingCaptureOutcome? _lastMaintenance;

    public AnalysisRollingHistoryController(AppServices services)
        => _services = services;

    internal Exception? UnconfirmedClose
        => Volatile.Read(ref _unconfirmedClose);

    /// <summary>
    /// The committed policy. An invalid stored policy falls back to the
    /// default policy.
    /// </summary>
    internal AnalysisRollingHistoryPolicy Policy
    {
        get
        {
            // A stored policy that fails validation, or a missing one, both resolve to the
            // default.
            AnalysisRollingHistoryPolicy? configured = _services.Settings.AnalysisPreferences?.RollingHistory;
            try { configured?.Validate(); }
            catch (ArgumentException) { return AnalysisRollingHistoryPolicy.Default; }
            return configured ?? AnalysisRollingHistoryPolicy.Default;
        }
    }

    /// <summary>
    /// Applies only after exact policy confirmation, and only when the
    /// settings are writable. It does not prune or remove anything itself.
    /// </summary>
    internal async Task<bool> ReviewAndApplyAsync(
        IDialogService dialogs,
        AnalysisRollingHistoryPolicy proposed,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(proposed);
        // The proposal is validated before the dialog, so an invalid policy is never shown for
        // confirmation.
        proposed.Validate();
        if (_services.SettingsReadOnly)
            throw new InvalidOperationException("These settings are read-only.");
        // The policy shown in the dialog is remembered so that a change made during the dialog can
        // be detected once the writer is held.
        AnalysisRollingHistoryPolicy current = Policy;
        if (!await AnalysisRollingHistoryPolicyDialog.ConfirmAsync(
            dialogs, current, proposed,
            _services.Paths.AnalysisHistoryDirectory).ConfigureAwait(true))
            return false;
        // Policy changes are serialized by the single writer.
        if (Interlocked.Increment(ref _pending) > 8)
        {
            Interlocked.Decrement(ref _pending);
            throw new InvalidOperationException("History is busy. Wait for current work and review the policy again.");
        }
        bool entered = false;
        try
        {
            await _writer.WaitAsync(cancellation);
            entered = true;
            // Anything that changed while the dialog was open, whether the policy or the settings
            // becoming read-only, forces a fresh review.
            if (_services.SettingsReadOnly || Policy != current)
                throw new InvalidOperationException(
                    "History policy changed during review. Review the current policy again.");
            // Disabling history is not gated on an unconfirmed close.
            if (proposed.Enabled)
            {
                Exception? close = UnconfirmedClose;
                if (close is not null) throw new AnalysisCloseUnconfirmedException(close);
            }
            // Only RollingHistory is replaced; other analysis preferences are carried over, and
            // missing preferences start from a new instance.
            _services.Settings.AnalysisPreferences =
                (_services.Settings.AnalysisPreferences ?? new())
                with { RollingHistory = proposed };
            // Wakes maintenance so a pass runs under the new policy without waiting for the
            // 30-minute interval.
            WakeMaintenance();
            return true;
        }
        finally
        {
            if (entered) _writer.Release();
            Interlocked.Decrement(ref _pending);
        }
    }

    /// <summary>
    /// Terminal-success hook. Idempotent for one session and safe from both
    /// the UI command and producer-completion callback.
    /// </summary>
    internal Task<AnalysisRollingCaptureOutcome> CaptureCompletedAsync(AnalysisSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // GetValue together with an ExecutionAndPublication Lazy starts CaptureOnceAsync at most
        // once per session. Every caller, including later ones, gets that same task and its cached
        // result, even a refusal.
        return _captures.GetValue(
            session,
            key => new Lazy<Task<AnalysisRollingCaptureOutcome>>(
                () => CaptureOnceAsync(key), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    private async Task<AnalysisRollingCaptureOutcome> CaptureOnceAsync(AnalysisSession session)
    {
        // Any fault or cancellation of the session's completion produces a refusal, before the
        // policy is even read.
        try { await session.Completion.ConfigureAwait(false); }
        catch { return Refused("History was not captured because acquisition failed."); }
        // Rolling history stores only a clean acquisition.
        CancellationToken cancellation = CancellationToken.None;
        if (!Policy.Enabled || _services.SettingsReadOnly)
            return null;
        if (!session.Completion.IsCompletedSuccessfully
            || session.Snapshot().Phase != AnalysisPhase.Finished
            || session.SourceCloseFailures != 0)
            return Refused("History was not captured because the live scan did not finish successfully with confirmed source cleanup.");
        // When eight callers are already pending, the capture is refused with an outcome instead
        // of throwing. Because the task is cached, that session is never captured later.
        if (Interlocked.Increment(ref _pending) > 8)
        {
            Interlocked.Decrement(ref _pending);
            return Refused("History capture was deferred because all history work places are in use.");
        }
        bool entered = false;
        AnalysisDatasetLease? live = null;
        AnalysisSnapshotLease? snapshot = null;
        OwnedAnalysisStore? store = null;
        AnalysisRollingCaptureOutcome? outcome = null;
        Exception? failure = null;
        try
        {
            await _writer.WaitAsync(cancellation).ConfigureAwait(false);
            entered = true;
            AnalysisRollingHistoryPolicy policy = Policy;
            if (!policy.Enabled || _services.SettingsReadOnly) return null;
            // An unconfirmed close gates every history open until it is confirmed.
            Exception? close = UnconfirmedClose;
            if (close is not null) throw new AnalysisCloseUnconfirmedException(close);
            cancellation.ThrowIfCancellationRequested();
            // The dataset lease may be null. In that case the session snapshot is used, and both
            // sources must report Live origin and Finished phase.
            live = await session.AcquireDatasetAsync(cancellation).ConfigureAwait(false);
            bool ready;
            // With no dataset lease the capture falls back to the session's snapshot. Both paths
            // require origin Live and phase Finished.
            if (live is null)
            {
                snapshot = session.AcquireSnapshot();
                ready = snapshot.Snapshot.Origin == AnalysisOrigin.Live
                    && snapshot.Snapshot.Phase == AnalysisPhase.Finished;
            }
            else
            {
                ready = live.Descriptor.Origin == AnalysisOrigin.Live
                    && live.Descriptor.Phase == AnalysisPhase.Finished;
            }
            if (!ready)
            {
                outcome = Refused("Only a completed live acquisition can enter automatic history.");
            }
            else
            {
                store = await AnalysisRollingHistoryAccess.OpenAsync(_services, cancellation)
                    .ConfigureAwait(false);
                // Both branches capture with the default view and the current protected set; they
                // differ only in passing the snapshot or the dataset lease.
                outcome = live is null
                    ? await store.CaptureRollingAsync(
                        policy, snapshot!.Snapshot, AnalysisSavedView.Default,
                        ProtectedHistory(), cancellation).ConfigureAwait(false)
                    : await store.CaptureRollingAsync(
                        policy, live, AnalysisSavedView.Default,
                        ProtectedHistory(), cancellation).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // A capture exception may carry a partial outcome, which is kept and returned in place
            // of a generic refusal.
            failure = exception;
            outcome = (exception as AnalysisRollingCaptureException)?.Outcome;
        }
        finally
        {
            // The store is disposed before the live lease, and the snapshot last. Every dispose
            // failure is combined into the one failure.
            try { if (store is not null) await store.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { failure = failure is null ? exception
                : new AggregateException(failure, exception); }
            try { if (live is not null) await live.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { failure = failure is null ? exception
                : new AggregateException(failure, exception); }
            try { snapshot?.Dispose(); }
            catch (Exception exception) { failure = failure is null ? exception
                : new AggregateException(failure, exception); }
            // The close is recorded before the writer is released, so the next waiting operation
            // already sees it and refuses.
            if (failure is not null && AnalysisCloseUnconfirmedException.IsPresent(failure))
                Interlocked.CompareExchange(ref _unconfirmedClose, failure, null);
            if (entered) _writer.Release();
            Interlocked.Decrement(ref _pending);
        }
        if (failure is not null)
        {
            if (AnalysisCloseUnconfirmedException.IsPresent(failure))
            {
                Interlocked.CompareExchange(ref _unconfirmedClose, failure, null);
                // A close failure always reports NotConfirmed with a fixed detail, even when a
                // partial outcome exists.
                return (outcome ?? Refused("History capture was not confirmed.")) with
                {
                    State = AnalysisRollingCaptureState.NotConfirmed,
                    Detail = "History cleanup could not be confirmed. Keep remaining files and inspect history before retrying."
                };
            }
            // Without an outcome, cancellation and other failures map to different refusal
            // messages, and the message text is truncated at 400.
            return outcome ?? Refused(failure is OperationCanceledException
                ? "History capture stopped. No successful capture is claimed; existing files were kept."
                : "History capture was not confirmed. Existing files were kept. "
                    + AnalysisNames.Display(failure.Message, 400, false));
        }
        return outcome;
    }

    /// <summary>
    /// A refusal carries no ids, no pruned entries and the flag false; the message is the only
    /// content.
    /// </summary>
    private static AnalysisRollingCaptureOutcome Refused(string message)
        => new(AnalysisRollingCaptureState.Refused, null, null, false,
            ImmutableArray<Guid>.Empty, message);


    /// <summary>
    /// Protected snapshot copied under <see cref="_protectionGate"/>.
    /// </summary>
    private IReadOnlySet<Guid> ProtectedHistory()
    {
        // The keys are copied into a new set under the lock, so callers iterate a snapshot that
        // later protections do not alter.
        lock (_protectionGate)
            return new SortedSet<Guid>(_protectedHistory.Keys);
    }

    private IDisposable Protect(Guid id)
    {
        lock (_protectionGate)
        {
            // The cap counts protections, not ids. For example, 8 protections on one id block a
            // protection on any other id.
            if (_protectionCount >= 8)
                throw new InvalidOperationException("History has eight protected views or reviews. Close one before opening another.");
            _protectionCount++;
            _protectedHistory[id] = _protectedHistory.GetValueOrDefault(id) + 1;
        }
        return new HistoryProtection(this, id);
    }

    /// <summary>
    /// Only failures containing a close-unconfirmed exception are recorded, and only the first such
    /// failure is kept.
    /// </summary>
    internal void RecordHistoryFailure(Exception error)
    {
        if (AnalysisCloseUnconfirmedException.IsPresent(error))
            Interlocked.CompareExchange(ref _unconfirmedClose, error, null);
    }
}
