using LanteZo.Core.Resources;

namespace LanteZo.Core.Listing;

/// <summary>
/// The entries of one committed listing, in the provider's order. A store never changes after it
/// is committed, except for folder sizes computed later; a refresh commits a new store.
/// </summary>
public sealed class EntryStore
{
    private readonly EntryData[] _entries;
    private Dictionary<string, int>? _byName;

    internal EntryStore(Location location, EntryData[] entries)
    {
        Location = location;
        _entries = entries;
    }

    public Location Location { get; }

    public int Count => _entries.Length;

    public EntryData this[int index] => _entries[index];

    /// <summary>The store index of the entry named exactly <paramref name="name"/>, or -1.</summary>
    public int IndexOf(string name)
    {
        var map = _byName;
        if (map is null)
        {
            map = new Dictionary<string, int>(_entries.Length, StringComparer.Ordinal);
            for (var i = _entries.Length - 1; i >= 0; i--) map[_entries[i].Name] = i;
            _byName = map;
        }
        return map.TryGetValue(name, out var index) ? index : -1;
    }

    /// <summary>Replaces one entry's size (a computed folder size).</summary>
    internal void SetSize(int index, long size, EntryFlags add, EntryFlags remove) =>
        _entries[index] = _entries[index] with { Size = size, Flags = (_entries[index].Flags & ~remove) | add };
}
