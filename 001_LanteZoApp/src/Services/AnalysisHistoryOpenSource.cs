using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>
/// The opened snapshot together with its protected identity and indexed bytes.
/// Disposal releases the byte handle first and then the identity, preserving
/// the Store-independent order required before leaving protected retention.
/// </summary>
internal sealed class AnalysisHistoryOpenSource : IAsyncDisposable
{
    private readonly AnalysisRollingHistoryController _controller;
    private readonly AnalysisIndexedInventory _inventory;
    private readonly IDisposable _protection;
    private Task? _close;

    public AnalysisHistoryOpenSource(
        AnalysisRollingHistoryController controller,
        AnalysisSavedEntry entry,
        AnalysisIndexedInventory inventory,
        IDisposable protection)
    {
        _controller = controller;
        _inventory = inventory;
        _protection = protection;
        Entry = entry;
    }

    internal AnalysisSavedEntry Entry { get; }

    internal Task<AnalysisDatasetLease> AcquireAsync(CancellationToken cancellation) =>
        _inventory.AcquireAsync(cancellation);

    /// <summary>
    /// Concurrent and repeated calls share one close task, so the inventory is disposed once and
    /// every caller sees the same outcome, including a failure.
    /// </summary>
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
            // If the bytes fail to close, the failure is recorded and rethrown before protection
            // is reached, so retention stays held.
            await _inventory.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            _controller.RecordHistoryFailure(error);
            throw;
        }

        // Protection is kept whenever the controller reports an unconfirmed close.
        if (_controller.UnconfirmedClose is null)
            _protection.Dispose();
    }
}
