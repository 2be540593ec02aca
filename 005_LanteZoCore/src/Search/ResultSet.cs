using LanteZo.Core.Resources;

namespace LanteZo.Core.Search;

/// <summary>
/// References found by a search (or kept in a working set): each item where it lives, with the
/// path shown for it. A search adds to the set while it runs; a removal or replacement raises the
/// rewrite mark, so readers that copied earlier rows know to copy them all again.
/// </summary>
public sealed class ResultSet
{
    private readonly object _gate = new();
    private readonly List<(ItemRef Ref, string Path)> _items = [];
    private long _rewrites;

    public ResultSet(string id, string title, string description)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);
        Id = id;
        Title = title;
        Description = description;
    }

    public string Id { get; }

    public string Title { get; set; }

    public string Description { get; }

    /// <summary>True once the search that fills the set finished without stopping early.</summary>
    public bool IsComplete { get; private set; }

    public int Count { get { lock (_gate) return _items.Count; } }

    /// <summary>Raised after references were removed or re-pointed (not for each added row).</summary>
    public event Action? Changed;

    /// <summary>Problems met while the set was filled; lock the list while writing it.</summary>
    public List<string> Issues { get; } = [];

    public void Add(ItemRef item, string path)
    {
        ArgumentNullException.ThrowIfNull(item);
        lock (_gate) _items.Add((item, path));
    }

    public void Complete() { lock (_gate) IsComplete = true; }

    public bool Contains(ItemRef item)
    {
        lock (_gate) return _items.Exists(entry => entry.Ref.Equals(item));
    }

    /// <summary>The rows from <paramref name="start"/> on, with the rewrite mark they belong to.</summary>
    public (List<(ItemRef, string)> Items, long Rewrites) SnapshotFrom(int start)
    {
        lock (_gate)
            return (start >= _items.Count ? [] : _items.GetRange(Math.Max(0, start), _items.Count - Math.Max(0, start)), _rewrites);
    }

    public List<(ItemRef, string)> Snapshot() => SnapshotFrom(0).Items;

    /// <summary>Removes these references (never the items they name); returns how many were removed.</summary>
    public int Remove(IEnumerable<ItemRef> items)
    {
        var remove = items.ToHashSet();
        int removed;
        lock (_gate)
        {
            removed = _items.RemoveAll(entry => remove.Contains(entry.Ref));
            if (removed > 0) _rewrites++;
        }
        if (removed > 0) Changed?.Invoke();
        return removed;
    }

    /// <summary>Points references at where their items went (after a move); the path shown is the new one unless given.</summary>
    public void ReplaceRange(IReadOnlyDictionary<ItemRef, (ItemRef Value, string Search)> replacements)
    {
        var changed = false;
        lock (_gate)
        {
            for (var i = 0; i < _items.Count; i++)
                if (replacements.TryGetValue(_items[i].Ref, out var next))
                {
                    _items[i] = (next.Value, next.Search.Length > 0 ? next.Search : next.Value.FileSystemPath ?? next.Value.ToString());
                    changed = true;
                }
            if (changed) _rewrites++;
        }
        if (changed) Changed?.Invoke();
    }
}

/// <summary>The tag of a result-set row: the referenced item and the path shown for it.</summary>
public sealed record ResultTag(ItemRef Item, string Path) : IProviderSourceIdentity
{
    /// <summary>Where the referenced item lives.</summary>
    public Location Parent => Item.Parent;

    public string? SourceIdentity => Item.ProviderSourceIdentity;

    /// <summary>The item's folder relative to where the search started, when the search recorded it.</summary>
    public string? RelativeFolder => Item.RelativeFolder;

    /// <summary>The size the item had when it was found; null when unknown.</summary>
    public long? ReferenceSize => Item.Size >= 0 ? Item.Size : null;

    /// <summary>The modification time (UTC ticks) the item had when it was found; null when unknown.</summary>
    public long? ReferenceModified => Item.Modified > 0 ? Item.Modified : null;
}
