/*
 * Keeps the store, pinned-root delete review and retention handle alive for one reviewed removal,
 * and allows a single choice of it. Disposing runs one shared close. The store is released first,
 * and any failure is reported to the controller and rethrown while protection stays held.
 * Protection is dropped only if the controller has no unconfirmed close.
 */
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>Store/retention preserved for reviewed pinned-root removal.</summary>
internal sealed class AnalysisHistoryOpaqueRemovalCapture : IAsyncDisposable
{
    private readonly AnalysisRollingHistoryController _controller;
    private readonly OwnedAnalysisStore _store;
    private readonly IDisposable _protection;
    private int _chosen;
    private Task? _close;

    public AnalysisHistoryOpaqueRemovalCapture(
        AnalysisRollingHistoryController controller,
        OwnedAnalysisStore store,
        AnalysisRollingOpaqueDeleteReview review,
        IDisposable protection)
    {
        _controller = controller;
        _store = store;
        Review = review;
        _protection = protection;
    }

    internal AnalysisRollingHistoryController Controller => _controller;
    internal OwnedAnalysisStore Store => _store;
    internal AnalysisRollingOpaqueDeleteReview Review { get; }

    internal void Choose()
    {
        if (Interlocked.Exchange(ref _chosen, 1) != 0)
            throw new InvalidOperationException("Obtain a fresh removal review.");
    }

    public ValueTask DisposeAsync()
    {
        lock (this)
        {
            // Caching the task under the lock means repeated or concurrent disposals await the
            // same close instead of disposing the store twice.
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
