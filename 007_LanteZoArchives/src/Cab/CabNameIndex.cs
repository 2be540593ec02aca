/*
 * Indexes a directory's file names so a requested name resolves either to its exact spelling or to
 * a single case-insensitive match. The constructor rejects oversized or duplicate listings with an
 * IOException.
 */
namespace LanteZo.Archives.Cab;

internal readonly record struct CabLookup(string? ExactName, bool Ambiguous, CabLeafState State = default);

internal sealed class CabNameIndex
{
    internal const int MaxNames = 65_536;
    internal const int MaxNameUnits = 8 * 1024 * 1024;
    private readonly HashSet<string> exact = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string?> folded = new(StringComparer.OrdinalIgnoreCase);

    internal CabNameIndex(IReadOnlyList<string> names, CancellationToken ct)
    {
        if (names.Count > MaxNames) throw new IOException(CabSetResolver.DirectoryUnavailable);
        int totalUnits = 0;
        for (int i = 0; i < names.Count; i++)
        {
            if (i % 1024 == 0) ct.ThrowIfCancellationRequested();
            var name = names[i];
            // Testing against the remaining budget rather than adding first keeps totalUnits from
            // overflowing.
            if (name.Length > MaxNameUnits - totalUnits || !exact.Add(name)) throw new IOException(CabSetResolver.DirectoryUnavailable);
            totalUnits += name.Length;
            // A second name differing only in case marks the entry null. For example, "A.cab" then
            // "a.cab" leaves it ambiguous.
            if (!folded.TryAdd(name, name)) folded[name] = null;
        }
    }

    internal CabLookup Find(string name)
    {
        if (exact.Contains(name)) return new(name, false);
        // No match yields default, with no name and not ambiguous.
        return folded.TryGetValue(name, out var match) ? new(match, match == null) : default;
    }
}
