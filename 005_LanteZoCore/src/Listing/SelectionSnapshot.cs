using System.Collections;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Listing;

/// <summary>
/// Items captured from a listing (its marked roots, or the focused item) with the store they came
/// from. Visible items come first, so <see cref="Retain(int)"/> of the visible count leaves the
/// hidden ones out. Whoever holds a snapshot releases it; a released snapshot holds no items.
/// </summary>
public sealed class SelectionSnapshot : IReadOnlyList<ItemRef>
{
    private ItemRef[] _items;

    public SelectionSnapshot(IEnumerable<ItemRef> items, EntryStore? store = null)
    {
        _items = [.. items];
        Store = store;
        var parent = _items.Length == 0 ? null : _items[0].Parent;
        CommonParent = parent is not null && _items.All(item => item.Parent == parent) ? parent : null;
    }

    /// <summary>The store the items were captured from, or null when they came from elsewhere.</summary>
    public EntryStore? Store { get; }

    /// <summary>The parent all items share, or null when they have different parents (or none).</summary>
    public Location? CommonParent { get; }

    public bool IsReleased { get; private set; }

    public int Count => _items.Length;

    public ItemRef this[int index] => _items[index];

    /// <summary>A snapshot of its own of the first <paramref name="count"/> items.</summary>
    public SelectionSnapshot Retain(int count)
    {
        ObjectDisposedException.ThrowIf(IsReleased, this);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        return new SelectionSnapshot(_items.Take(count), Store);
    }

    /// <summary>Drops the items; releasing again does nothing.</summary>
    public void Release()
    {
        IsReleased = true;
        _items = [];
    }

    public IEnumerator<ItemRef> GetEnumerator() => ((IEnumerable<ItemRef>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
