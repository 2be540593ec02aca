/*
 * Admits one archive task at a time through a single-slot semaphore, with at most eight tasks
 * waiting. The returned reservation frees the slot when disposed.
 */
namespace LanteZo.Core.Archives;

public sealed class ArchiveWorkerQueue
{
    public static ArchiveWorkerQueue Shared { get; } = new();
    private readonly SemaphoreSlim _active = new(1, 1);
    private int _waiting;
    public async ValueTask<IDisposable> EnterAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_active.Wait(0)) return new Reservation(_active);
        int waiting = Interlocked.Increment(ref _waiting);
        try
        {
            // The ninth concurrent waiter fails at once. The counter is decremented in finally,
            // whether the wait succeeds, is cancelled or fails.
            if (waiting > 8)
                throw new ArchiveWriteException(
                    ArchiveWriteReason.BudgetExceeded,
                    "Eight archive tasks are already waiting. Try again when " +
                    "one finishes.");
            await _active.WaitAsync(ct).ConfigureAwait(false);
            return new Reservation(_active);
        }
        finally
        {
            Interlocked.Decrement(ref _waiting);
        }
    }
    private sealed class Reservation(SemaphoreSlim semaphore)
        : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            // Releases at most once, so disposing twice cannot free an extra slot.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                semaphore.Release();
        }
    }
}
