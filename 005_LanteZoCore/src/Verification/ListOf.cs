using System.Collections;

namespace LanteZo.Core.Verification;

/// <summary>A read-only view over a list built for a report, so callers cannot change it through a cast.</summary>
internal sealed class ListOf<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Count;
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
