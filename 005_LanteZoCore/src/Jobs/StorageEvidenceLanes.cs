namespace LanteZo.Core.Jobs;

/// <summary>
/// Bounds how much storage evidence is read at once: a few directory cursors, and a few journal
/// envelopes (one journal or review artifact each) open together. A caller waits for its lane.
/// </summary>
internal static class StorageEvidenceLanes
{
    private static readonly SemaphoreSlim Cursors = new(2, 2);
    private static readonly SemaphoreSlim Envelopes = new(4, 4);

    /// <summary>Holds a cursor lane until disposed.</summary>
    internal static IDisposable EnterCursor(CancellationToken ct) => Enter(Cursors, ct);

    /// <summary>Holds an envelope lane until disposed.</summary>
    internal static IDisposable EnterEnvelope(CancellationToken ct) => Enter(Envelopes, ct);

    private static Lane Enter(SemaphoreSlim lanes, CancellationToken ct)
    {
        lanes.Wait(ct);
        return new Lane(lanes);
    }

    private sealed class Lane(SemaphoreSlim lanes) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) lanes.Release();
        }
    }
}
