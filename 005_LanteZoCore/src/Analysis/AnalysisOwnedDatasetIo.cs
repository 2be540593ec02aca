namespace LanteZo.Core.Analysis;

/// <summary>Keeps a requested disk reader alive only while the immutable snapshot owns it.</summary>
internal sealed class AnalysisOwnedDatasetIo<T>(
    T resource,
    Threading.DeviceIoScheduler io,
    AnalysisIoDevices device) : IAsyncDisposable
    where T : class, IAnalysisScratchOwned
{
    private readonly object _gate = new();
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private T? _resource = resource;
    private int _active;
    private bool _disposed;
    private bool _closing;

    /// <summary>Faults when database scratch or owned analysis storage could not be removed.</summary>
    internal Exception? CloseFailure => _closed.Task.IsFaulted ? _closed.Task.Exception?.InnerException : null;

    /// <summary>Runs a captured read while holding response ownership.</summary>
    internal Task<R> RunAsync<R>(Func<T, CancellationToken, R> read, CancellationToken cancellation)
    {
        return UseAsync(captured => AnalysisIo.Run(io, device, token => read(captured, token), cancellation));
    }

    /// <summary>
    /// Reserves one of eight response slots, captures the database while disposal is blocked, releases the lock before reading,
    /// then reopens close only after the page has completed or faulted.
    /// </summary>
    internal Task<R> UseAsync<R>(Func<T, Task<R>> read)
    {
        T captured;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The cap counts queued and running reads together; a ninth caller gets an exception
            // immediately instead of waiting for a slot.
            if (_active >= 8)
            {
                throw new InvalidOperationException("This dataset already has eight queued or running requests.");
            }
            _active++;
            // Captured under the lock so CloseAsync cannot clear the resource between the disposal
            // check and this read.
            captured = _resource!;
        }
        return ReadLeasedAsync(read, captured);

        async Task<R> ReadLeasedAsync(Func<T, Task<R>> read, T captured)
        {
            try
            {
                return await read(captured).ConfigureAwait(false);
            }
            finally
            {
                bool beginClose;
                lock (_gate)
                {
                    _active--;
                    beginClose = BeginClose();
                }
                // The last lease after disposal runs the close itself, so its task completes only
                // after scratch release finishes.
                if (beginClose)
                {
                    await CloseAsync().ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// The owned resource while the owner is open, for callers whose own worker steps check it
    /// again (a profile check) before each use.
    /// </summary>
    internal Task<T> CurrentAsync()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return Task.FromResult(_resource!);
        }
    }

    /// <summary>Stops new leases, then detaches database/storage resources after every lease has been released.</summary>
    public ValueTask DisposeAsync()
    {
        bool beginClose;
        lock (_gate)
        {
            _disposed = true;
            beginClose = BeginClose();
        }
        if (beginClose)
        {
            // Not awaited here; completion or failure reaches callers through _closed.
            _ = CloseAsync();
        }
        return new ValueTask(_closed.Task);
    }

    private bool BeginClose()
    {
        // Close starts at most once, and only after disposal with no lease outstanding, whichever
        // of DisposeAsync or the last lease gets here first.
        if (!_disposed || _active != 0 || _closing)
        {
            return false;
        }
        _closing = true;
        return true;
    }

    private async Task CloseAsync()
    {
        T? resource;
        lock (_gate)
        {
            resource = _resource;
            _resource = null;
        }
        try
        {
            await AnalysisIo.ReleaseScratchAsync(io, device, resource).ConfigureAwait(false);
            _closed.TrySetResult();
        }
        catch (Exception ex)
        {
            // Kept on _closed so CloseFailure and every DisposeAsync awaiter observe it.
            _closed.TrySetException(ex);
        }
    }
}
