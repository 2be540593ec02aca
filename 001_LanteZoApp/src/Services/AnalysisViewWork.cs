/*
 * Counts view work entered under an analysis lease and completes one drain task once closing has
 * begun and the count reaches zero. Entry is refused after closing starts or after an unconfirmed
 * close has been recorded. That recorded error becomes the drain task's failure.
 */
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

/// <summary>
/// A mutation-aware view guard under an analysis lease. UI continuations may
/// complete after window/tab closure; lease teardown waits for active work and
/// then releases the dataset. Callers enter this on the UI thread.
/// </summary>
internal sealed class AnalysisViewWork
{
    private readonly object _gate = new();
    private readonly TaskCompletionSource _drained = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private int _active;
    private bool _closing;
    private Exception? _closeError;
    internal bool HasUnconfirmedClose { get { lock (_gate) return _closeError is not null; } }

    internal void RecordUnconfirmedClose(Exception error)
    {
        if (!AnalysisCloseUnconfirmedException.IsPresent(error)) return;
        lock (_gate)
        {
            // Only errors carrying an unconfirmed close are kept, and the first one wins. A close
            // that is waiting with no active work completes now; if the drain task was already
            // set, TrySet leaves it unchanged.
            _closeError ??= error;
            if (_closing && _active == 0) Complete();
        }
    }

    internal static Exception PreserveCloseFailure(Exception? first, Exception next)
    {
        if (first is null) return next;
        // Keeps the first failure unless only the next one is an unconfirmed close; in that case
        // both are wrapped so the unconfirmed kind stays visible.
        if (!AnalysisCloseUnconfirmedException.IsPresent(next)
            || AnalysisCloseUnconfirmedException.IsPresent(first))
            return first;
        return new AnalysisCloseUnconfirmedException(
            new AggregateException(first, next));
    }

    private void Complete()
    {
        Exception? error = _closeError;
        if (error is not null) _drained.TrySetException(error);
        else _drained.TrySetResult();
    }

    internal IDisposable Enter()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_closing, this);
            Exception? closeFailure = _closeError;
            if (closeFailure is not null)
                throw new AnalysisCloseUnconfirmedException(closeFailure);
            _active++;
            return new Owner(this);
        }
    }

    /// <summary>
    /// Like Enter, but answers false instead of throwing once closing has started or a close is
    /// unconfirmed.
    /// </summary>
    internal bool TryEnter([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IDisposable? work)
    {
        lock (_gate)
        {
            if (_closing || _closeError is not null)
            {
                work = null;
                return false;
            }
            _active++;
            work = new Owner(this);
            return true;
        }
    }

    internal Task CloseAsync()
    {
        lock (_gate)
        {
            _closing = true;
            if (_active == 0) Complete();
            // Every call returns the same drain task, which completes at once when no work is
            // active.
            return _drained.Task;
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            if (--_active == 0 && _closing)
                Complete();
        }
    }

    private sealed class Owner : IDisposable
    {
        private AnalysisViewWork? _owner;
        public Owner(AnalysisViewWork owner) => _owner = owner;
        /// <summary>
        /// Swapping the owner to null makes Dispose idempotent, so disposing one entry twice cannot
        /// decrement the count twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release();
    }
}
