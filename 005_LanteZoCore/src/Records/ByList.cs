using System.Collections;

namespace LanteZo.Core.Records;

/// <summary>A read-only view over a list the reader built, so callers cannot change it through a cast.</summary>
internal sealed class ByList<T>(List<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Count;
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
