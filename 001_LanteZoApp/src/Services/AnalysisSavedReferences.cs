/*
 * Keeps weak references to views showing a saved snapshot and, when that snapshot is removed,
 * tells each live view to forget it on the UI thread. Views can be collected without untracking,
 * and dead entries are pruned whenever targets are added or removed.
 */
using LanteZo.Core.Analysis;
using LanteZo.Core.Threading;

namespace LanteZo.App.Services;

/// <summary>
/// Weak routing from a deleted saved snapshot to the tabs and tree badges that
/// reference it, avoiding a service cycle while preserving independent copies.
/// </summary>
internal sealed class AnalysisSavedReferences
{
    private readonly object _gate = new();
    private readonly List<WeakReference<IAnalysisSavedReferenceTarget>> _targets = [];
    private readonly IUiDispatcher _ui;

    public AnalysisSavedReferences(IUiDispatcher ui)
    {
        _ui = ui;
    }

    internal void Track(IAnalysisSavedReferenceTarget target)
    {
        lock (_gate)
        {
            _targets.RemoveAll(reference => !reference.TryGetTarget(out _));
            _targets.Add(new WeakReference<IAnalysisSavedReferenceTarget>(target));
        }
    }

    internal void Untrack(IAnalysisSavedReferenceTarget target)
    {
        lock (_gate)
        {
            _targets.RemoveAll(reference =>
                !reference.TryGetTarget(out var existing) ||
                ReferenceEquals(existing, target));
        }
    }

    /// <summary>
    /// Delivery runs inline when already on the UI thread; otherwise it is posted and the method
    /// returns at once. The returned task can therefore complete before any target is told, and a
    /// failing post or target is ignored.
    /// </summary>
    internal Task RemovedAsync(Guid id, string name, bool comparison)
    {
        if (_ui.CheckAccess())
        {
            Deliver();
            return Task.CompletedTask;
        }

        try { _ui.Post(Deliver); }
        catch { }
        return Task.CompletedTask;

        void Deliver()
        {
            IAnalysisSavedReferenceTarget[] targets;
            // Live targets are copied under the lock and called outside it, so a target that
            // tracks or untracks during its callback cannot change the list being walked.
            lock (_gate)
            {
                targets = _targets
                    .Select(reference => reference.TryGetTarget(out var target)
                        ? target
                        : null)
                    .OfType<IAnalysisSavedReferenceTarget>()
                    .ToArray();
            }

            foreach (var target in targets)
            {
                try { target.ForgetSavedReference(id, name, comparison); }
                catch { }
            }
        }
    }
}
