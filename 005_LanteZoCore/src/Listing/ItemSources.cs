using LanteZo.Core.Resources;

namespace LanteZo.Core.Listing;

public static class ItemSources
{
	// The distinct parents of the items; more than the limit gives null.
	public static IReadOnlyCollection<Location>? Parents(IReadOnlyList<ItemRef> items, int limit = int.MaxValue)
	{
		// A snapshot that knows its common parent answers directly; otherwise the parents are gathered.
		if (items is SelectionSnapshot snapshot)
		{
			// A known common parent is returned without checking the limit, and an empty snapshot
			// gives an empty set.
			if (snapshot.CommonParent is { } parent)
				return items.Count == 0 ? Array.Empty<Location>() : new[] { parent };
		}
		var parents = new HashSet<Location>();
		foreach (var item in items)
			if (parents.Add(item.Parent) && parents.Count > limit)
				return null;
		return parents;
	}

	/// <summary>
	/// Only a snapshot is released; any other list is left as it is.
	/// </summary>
	public static void Release(IReadOnlyList<ItemRef> items)
	{
		if (items is SelectionSnapshot snapshot)
			snapshot.Release();
	}
}
