namespace LanteZo.Core.Analysis;

/// <summary>
/// One named, machine-wide mutex that marks a profile quota slot as held by this process. The
/// slot is free again when the holder disposes it or its process ends.
/// </summary>
internal sealed class AnalysisNativeMutex(string name) : IDisposable
{
    private Mutex? _mutex;
    private bool _owned;
    private bool _disposed;

    /// <summary>Takes the mutex without waiting; false when another holder has it.</summary>
    internal bool TryAcquire()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_owned) return true;
        _mutex ??= new Mutex(false, name);
        try { _owned = _mutex.WaitOne(0); }
        // A holder that ended without releasing leaves the slot to the next taker.
        catch (AbandonedMutexException) { _owned = true; }
        return _owned;
    }

    /// <summary>Releases the mutex when held, then closes it; a failed release is thrown.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var mutex = _mutex;
        _mutex = null;
        if (mutex is null) return;
        try { if (_owned) mutex.ReleaseMutex(); }
        finally { _owned = false; mutex.Dispose(); }
    }
}
