/*
 * Holds the store, delete review and retention handle for one history-removal plan, allowing that
 * plan to be chosen only once and closing everything once. Disposal shares a single close task.
 * The store is disposed first, and a failure there is recorded on the controller and rethrown
 * while protection stays held. Protection is released only when the controller reports no
 * unconfirmed close.
 */
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>
/// Store, current selection, and protected retention preserved for one
/// history-removal plan and its human-reviewed summary.
/// </summary>
internal sealed class AnalysisHistoryMaintenanceCapture : IAsyncDisposable
{
    private readonly AnalysisRollingHistoryController _controller;
    private readonly OwnedAnalysisStore _store;
    private readonly IDisposable _protection;
    private int _chosen;
    private Task? _close;

    public AnalysisHistoryMaintenanceCapture(
        AnalysisRollingHistoryController controller,
        OwnedAnalysisStore store,
        OwnedAnalysisDeleteReview review,
        IDisposable protection)
    {
        _controller = controller;
        _store = store;
        Review = review;
        _protection = protection;
    }

    internal AnalysisRollingHistoryController Controller => _controller;
    internal OwnedAnalysisStore Store => _store;
    internal OwnedAnalysisDeleteReview Review { get; }

    internal void Choose()
    {
        // Exchange makes the choice one-shot even across threads: the first call sets 1 and
        // passes, and any later call sees 1 and throws.
        if (Interlocked.Exchange(ref _chosen, 1) != 0)
            throw new InvalidOperationException(
                "Obtain a fresh history removal review.");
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
        try
        {
            await _store.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _controller.RecordHistoryFailure(error);
            throw;
        }

        if (_controller.UnconfirmedClose is null)
            _protection.Dispose();
    }
}
