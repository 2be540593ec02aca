using System.Collections.Concurrent;
using LanteZo.Core.Threading;

namespace LanteZo.Terminal;

/// <summary>
/// Mail from other threads to the terminal shell, delivered on the thread that created
/// this dispatcher. Work is queued and drained by ONE scheduled callback at a time; the
/// drain re-schedules itself while work remains.
/// </summary>
internal sealed class OwnerDispatcher : IUiDispatcher
{
    /// <summary>
    /// The schedule callback given to the constructor.
    /// </summary>
    private Action<Action> _schedule;
    private readonly int _owner;
    private readonly ConcurrentQueue<(Action Deliver, Action? Dropped)> _queue = new();
    private readonly object _gate = new();
    /// <summary>
    /// 1 while a drain is scheduled or running; Schedule calls _schedule only on the 0 to 1 change.
    /// </summary>
    private int _scheduled;
    private volatile bool _stopped;

    /// <param name="schedule">Runs an action on the owner thread without waiting for a
    /// keypress. A refused schedule (shutdown race) drops the round, which is harmless:
    /// the exit tail delivers its own round.</param>
    public OwnerDispatcher(Action<Action> schedule)
    {
        _schedule = schedule;
        _owner = Environment.CurrentManagedThreadId;
    }

    /// <summary>True on the owner's thread.</summary>
    public bool CheckAccess() => Environment.CurrentManagedThreadId == _owner;

    /// <summary>Posts fire-and-forget work. After <see cref="Stop"/> it is DISCARDED (never
    /// run on a stopped owner, never faulted). Callers that must know about a refused post
    /// use <see cref="TryPost"/>.</summary>
    public void Post(Action action) => TryPost(action);

    /// <summary>As <see cref="Post"/>, reporting the refusal: false when the post is
    /// discarded (the dispatcher has been stopped). <paramref name="dropped"/> runs in place
    /// of the work when the dispatcher stops before delivering it, so mail that OWNS cleanup
    /// is never lost. The drop path runs WITHOUT the queue lock.
    /// </summary>
    internal bool TryPost(Action action, Action? dropped = null)
    {
        // The stopped check and the enqueue share the lock with Stop, so no item lands after
        // Stop's emptying loop has begun without Stop seeing it.
        lock (_gate)
        {
            if (_stopped) return false;
            _queue.Enqueue((action, dropped));
        }
        // Scheduled outside the lock; _schedule may run Drain inline.
        Schedule();
        return true;
    }

    private void Schedule()
    {
        // One scheduled drain covers everything enqueued since it began; the drain
        // re-schedules itself while the queue is non-empty (below).
        if (Interlocked.Exchange(ref _scheduled, 1) == 0) _schedule(Drain);
    }

    /// <summary>The terminal host reattached: schedule a drain of whatever is still queued.
    /// A dropped wake callback is harmless.</summary>
    internal void HostReattached()
    {
        // Calls _schedule directly, bypassing the flag: a refused round leaves _scheduled at 1, and
        // Schedule would never call _schedule again.
        if (!_stopped && !_queue.IsEmpty) _schedule(Drain);
    }

    private void Drain()
    {
        try
        {
            // A BATCH limit so one burst of worker chatter cannot starve painting — and
            // anything it left re-schedules below.
            for (var i = 0; i < 32 && _queue.TryDequeue(out var work); i++)
                if (_stopped) { work.Dropped?.Invoke(); }
                else work.Deliver();
        }
        finally
        {
            // Clear the flag so a later post schedules again, and re-schedule while work
            // remains.
            Interlocked.Exchange(ref _scheduled, 0);
            // The flag is cleared before this check, so a post that races in either schedules
            // itself or is seen here.
            if (!_stopped && !_queue.IsEmpty) Schedule();
        }
    }

    /// <summary>Called by the exit tail after its drain has delivered every effect emitted
    /// so far — from then on posts are discarded, and whatever was still queued is dropped
    /// to its <c>Dropped</c> continuation (never delivered).</summary>
    internal void Stop()
    {
        // After this no post can enqueue, so the loop drops every remaining item exactly once.
        lock (_gate) _stopped = true;
        while (_queue.TryDequeue(out var work)) work.Dropped?.Invoke();
    }
}
