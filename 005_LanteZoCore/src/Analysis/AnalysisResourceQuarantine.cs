/*
 * Keeps one process-wide set of owner objects, matched by reference identity, with adding and
 * counting under one lock. No member removes an owner, and holding the same object twice counts
 * once.
 */
namespace LanteZo.Core.Analysis;

internal sealed class AnalysisResourceQuarantine
{
    internal static readonly AnalysisResourceQuarantine Shared = new();

    private readonly object _gate = new();
    private readonly HashSet<object> _owners = new(
        ReferenceEqualityComparer.Instance);

    internal void Hold(object owner)
    {
        lock (_gate)
        {
            _owners.Add(owner);
        }
    }

    internal int Count
    {
        get
        {
            lock (_gate)
            {
                return _owners.Count;
            }
        }
    }
}
