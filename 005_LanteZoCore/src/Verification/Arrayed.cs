using System.Collections;

namespace LanteZo.Core.Verification;

/// <summary>A read-only view over an array copied for a report, so callers cannot change it through a cast.</summary>
internal sealed class Arrayed<T>(T[] items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];
    public int Count => items.Length;
    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
