/*
 * Lets a captured output run one export at a time and coordinates that export with disposal.
 * ExportNewAsync sets _active under _gate, runs the subclass ExportCoreAsync with a token linked
 * to the object's lifetime, and clears the flag when the export ends. DisposeAsync sets _disposed
 * and cancels that lifetime token. Whichever of the two finds the object disposed and idle starts
 * CloseAsync. CloseAsync calls ReleaseAsync once, disposes the lifetime source and completes the
 * task that both disposal and a late export await.
 */
using LanteZo.Core.Threading;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Owns one captured, bounded text artifact and its immutable application devices.
/// </summary>
public abstract class AnalysisCapturedOutput : IAsyncDisposable {
    private readonly object _gate=new object();
    /// <summary>
    /// Separate lock so that DisposeAsync cancelling the source and CloseAsync disposing it never
    /// overlap; _cancelled keeps Cancel from running on a source that is already disposed.
    /// </summary>
    private readonly object _cancelGate=new object();
    private readonly AnalysisIoDevices _devices;
    private readonly CancellationTokenSource _lifetime=new CancellationTokenSource();
    /// <summary>
    /// Completed by CloseAsync, faulted with the close failure if ReleaseAsync threw; continuations
    /// run asynchronously, so awaiters never resume inside CloseAsync.
    /// </summary>
    private readonly TaskCompletionSource _closed=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _disposed,_closing,_active,_cancelled;

    internal AnalysisCapturedOutput(
        DeviceIoScheduler io,
        AnalysisIoDevices devices
    ) {
        Io=io;
        _devices=devices;
    }

    protected DeviceIoScheduler Io { get; }

    public async Task<AnalysisExportReceipt> ExportNewAsync(
        string name,
        AnalysisIoDevices destinationDevices,
        Func<AnalysisExportDestination> createDestination,
        bool redactPaths,
        CancellationToken cancellation=default
    ) {
        ArgumentNullException.ThrowIfNull(destinationDevices); ArgumentNullException.ThrowIfNull(createDestination);
        // Starts from this output's own devices, or the destination's when it has none, then
        // includes each destination key so the export can reach both sets.
        AnalysisIoDevices devices=_devices??destinationDevices;
        foreach(string key in destinationDevices.Keys) {
            devices=devices.Include(key);
        }
        lock(_gate) {
            ObjectDisposedException.ThrowIf(_disposed,this);
            if(_active)
                throw new InvalidOperationException("This captured report already has an export in progress.");
            _active=true;
        }
        // Set only after ExportCoreAsync returns or reports an uncertain outcome; any later
        // failure, such as a close failure rethrown by awaiting _closed, is then wrapped in
        // AnalysisExportUncertainException.
        bool exportStarted=false;
        try {
            try {
                using var call=CancellationTokenSource.CreateLinkedTokenSource(cancellation,_lifetime.Token);
                try {
                    AnalysisExportReceipt receipt=await ExportCoreAsync(name,devices,createDestination,redactPaths,call.Token).ConfigureAwait(false);
                    exportStarted=true;
                    return receipt;
                } catch(AnalysisExportUncertainException) {
                    exportStarted=true;
                    throw;
                }
            } finally {
                // If disposal arrived during the export, BeginClose refused it then, so this
                // exporter starts the close itself and waits for it to finish before returning.
                bool close; bool closed;
                lock(_gate) {
                    _active=false;
                    closed=_disposed;
                    close=BeginClose();
                }
                if(close) await CloseAsync().ConfigureAwait(false);
                if(closed) await _closed.Task.ConfigureAwait(false);
            }
        } catch(Exception error) when(exportStarted && error is not AnalysisExportUncertainException) {
            throw new AnalysisExportUncertainException(name,error);
        }
    }

    protected abstract Task<AnalysisExportReceipt> ExportCoreAsync(
        string name,
        AnalysisIoDevices devices,
        Func<AnalysisExportDestination> createDestination,
        bool redactPaths,
        CancellationToken cancellation
    );

    public ValueTask DisposeAsync() {
        bool close;
        lock(_gate) {
            _disposed=true;
            close=BeginClose();
        }
        try {
            // Cancels any export in flight through its linked token; this is skipped if CloseAsync
            // has already disposed the source.
            lock(_cancelGate) {
                if(!_cancelled) {
                    _cancelled=true;
                    _lifetime.Cancel();
                }
            }
        } finally {
            if(close) _=CloseAsync();
        }
        // Repeated calls return the same task, because BeginClose refuses once closing has begun.
        return new ValueTask(_closed.Task);
    }

    private bool BeginClose() {
        if(!_disposed||_active||_closing) return false;
        _closing=true;
        return true;
    }

    private async Task CloseAsync() {
        Exception? failure=null;
        try {
            await ReleaseAsync().ConfigureAwait(false);
        } catch(Exception error) {
            failure=AnalysisCloseUnconfirmedException.From(error);
        }
        lock(_cancelGate) {
            _cancelled=true;
            _lifetime.Dispose();
        }
        if(failure is null) _closed.TrySetResult(); else _closed.TrySetException(failure);
    }

    protected abstract ValueTask ReleaseAsync();
}
