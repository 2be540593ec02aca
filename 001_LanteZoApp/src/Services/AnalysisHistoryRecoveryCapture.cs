/*
 * Owns the store, recovery review, indexed inventory and retention handle behind one recovery
 * choice, which Choose allows only once. Closing disposes the inventory and then the store, trying
 * both even if the first fails. Any failure is reported to the controller and rethrown with
 * protection still held. Otherwise protection is released unless the controller has an unconfirmed
 * close. DisposeAsync caches that close so all callers share it.
 */
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>
/// Store, current selection, protected retention, and indexed bytes owned for
/// one preview-derived recovery choice. Closure waits on the dataset first,
/// then the store/preview, and releases protection last.
/// </summary>
internal sealed class AnalysisHistoryRecoveryCapture : IAsyncDisposable
{
    private readonly AnalysisRollingHistoryController _controller;
    private readonly OwnedAnalysisStore _store;
    private readonly AnalysisIndexedInventory _inventory;
    private readonly IDisposable _protection;
    private int _chosen;
    private Task? _close;

    public AnalysisHistoryRecoveryCapture(
        AnalysisRollingHistoryController controller,
        OwnedAnalysisStore store,
        AnalysisRollingRecoveryReview review,
        AnalysisIndexedInventory inventory,
        IDisposable protection)
    {
        _controller = controller;
        _store = store;
        Review = review;
        _inventory = inventory;
        _protection = protection;
    }

    internal AnalysisRollingHistoryController Controller => _controller;
    internal OwnedAnalysisStore Store => _store;
    internal AnalysisRollingRecoveryReview Review { get; }
    internal AnalysisIndexedInventory Inventory => _inventory;

    internal void Choose()
    {
        if (Interlocked.Exchange(ref _chosen, 1) != 0)
            throw new InvalidOperationException(
                "Obtain a fresh history recovery review.");
    }

    public ValueTask DisposeAsync()
    {
        lock (this)
        {
            return new ValueTask(_close ??= CloseAsync());
        }
    }

    private async Task CloseAsync()
    {
        Exception? failure = null;
        try
        {
            await _inventory.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = error;
        }

        // The store is disposed even after an inventory failure, so one failed release does not
        // leave the other open. When both fail, the two errors are wrapped in one
        // AggregateException; otherwise the single error is kept.
        try
        {
            await _store.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            failure = failure is null
                ? error
                : new AggregateException(failure, error);
        }

        if (failure is not null)
        {
            _controller.RecordHistoryFailure(failure);
            throw failure;
        }

        if (_controller.UnconfirmedClose is null)
            _protection.Dispose();
    }
}
