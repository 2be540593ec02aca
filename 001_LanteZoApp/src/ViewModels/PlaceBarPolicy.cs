/*
 * Builds string keys for places and orders them for a compact place bar. In compact mode it keeps
 * pinned places, then adds up to one unpinned place per group in a fixed priority, then the
 * earliest places, until at least four are chosen. Chosen places come first and the rest follow,
 * each in the original order.
 */
using LanteZo.Core.Resources;

namespace LanteZo.App.ViewModels;

internal static class PlaceBarPolicy
{
    internal const int MaximumPins = 8;

    /// <summary>
    /// The group number leads, and fields are length-prefixed so a colon inside a value cannot
    /// shift field boundaries; a title "Home" yields "4:Home".
    /// </summary>
    internal static string Key(Place place)
    {
        var location = place.Location;
        return string.Concat(
            ((int)place.Group).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ":",
            Field(place.Title),
            Field(location?.Scheme),
            Field(location?.Path),
            Field(location?.Container?.ToString()),
            Field(location?.Session));
    }

    internal static IReadOnlyList<Place> Select(
        IReadOnlyList<Place> all,
        IReadOnlyList<string> pinned,
        bool compact)
    {
        if (!compact)
        {
            return all;
        }
        // Reference equality keeps equal-valued places apart.
        var selected = new HashSet<Place>(ReferenceEqualityComparer.Instance);
        // Only the first eight pinned keys count, and repeated keys collapse.
        var wanted = pinned.Take(MaximumPins).ToHashSet(StringComparer.Ordinal);
        foreach (var place in all)
        {
            if (wanted.Contains(Key(place)))
            {
                selected.Add(place);
            }
        }
        // With five pins the target is five, so no filler is added.
        var target = Math.Max(4, selected.Count);
        foreach (var group in new[]
        {
            PlaceGroup.Collections,
            PlaceGroup.Drives,
            PlaceGroup.Folders,
            PlaceGroup.Bookmarks,
            PlaceGroup.Servers,
            PlaceGroup.Devices
        })
        {
            if (selected.Count >= target)
            {
                break;
            }
            // Takes the earliest place in the list for this group that is not already chosen.
            if (all.FirstOrDefault(place => place.Group == group && !selected.Contains(place)) is { } first)
            {
                selected.Add(first);
            }
        }
        for (var i = 0; selected.Count < target && i < all.Count; i++)
        {
            selected.Add(all[i]);
        }
        return all.Where(selected.Contains).Concat(all.Where(place => !selected.Contains(place))).ToArray();
    }

    /// <summary>
    /// Null becomes "-1:", which differs from an empty string's "0:".
    /// </summary>
    internal static string Field(string? value) =>
        value is null
            ? "-1:"
            : value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + value;
}
