namespace LanteZo.App.Services;

// One directory's file -> git status (repo-relative paths). Equality-compared
// so an unchanged snapshot doesn't re-fire UI updates.
internal sealed class GitStatusSnapshot
{
    private readonly Dictionary<string, GitStatusKind> _entries;

    public GitStatusSnapshot(Dictionary<string, GitStatusKind> entries, bool trackedOnly = false)
    {
        _entries = entries;
        TrackedOnly = trackedOnly;
    }

    // True when this snapshot was rendered from ls-files (no porcelain walk).
    internal bool TrackedOnly { get; }

    internal GitStatusKind ForName(string name) =>
        _entries.GetValueOrDefault(name);

    /// <summary>
    /// Equal counts plus every key of a matching in b means equal contents.
    /// </summary>
    internal static bool Same(GitStatusSnapshot? a, GitStatusSnapshot? b) =>
        ReferenceEquals(a, b) ||
        (a is not null && b is not null && a.TrackedOnly == b.TrackedOnly &&
         a._entries.Count == b._entries.Count &&
         a._entries.All(e => b._entries.TryGetValue(e.Key, out var v) && v == e.Value));
    // The whole folder's strongest change. Reuses the name-keyed parse with an
    // empty prefix.
    internal static GitStatusKind Summary(string status, IReadOnlySet<string>? undecided = null) =>
        Parse("", status, StringComparer.Ordinal, undecided).Strongest();

    /// <summary>
    /// An empty map reads as Clean, so an empty status summarises to Clean.
    /// </summary>
    private GitStatusKind Strongest() =>
        _entries.Count == 0 ? GitStatusKind.Clean : _entries.Values.MaxBy(Rank);

    /// <summary>
    /// Conflicted, Commit and any other kind share the top rank of 6.
    /// </summary>
    internal static int Rank(GitStatusKind kind) => kind switch
    {
        GitStatusKind.None => 0,
        GitStatusKind.Clean => 1,
        GitStatusKind.Unknown => 2,
        GitStatusKind.Untracked => 3,
        GitStatusKind.Added => 4,
        GitStatusKind.Modified => 5,
        _ => 6,
    };

    // `tracked`/`status` are NUL-terminated git outputs (`ls-files -z`,
    // `status --porcelain -z`). Pulled out of the service so the porcelain
    // parser is unit-testable without spawning git.
    internal static GitStatusSnapshot Parse(
        string tracked, string status, StringComparer names,
        IReadOnlySet<string>? undecided = null, string prefix = "", bool trackedOnly = false)
    {
        var entries = new Dictionary<string, GitStatusKind>(names);
        // Split keys as spans into the entries dict via the range overloads
        // (.NET 9+): both the per-line key derivation and the rank check
        // allocate nothing — a ToString() happens only when an entry is stored.
        var lookup = entries.GetAlternateLookup<ReadOnlySpan<char>>();

        static void Record(
            ReadOnlySpan<char> path, GitStatusKind kind,
            Dictionary<string, GitStatusKind>.AlternateLookup<ReadOnlySpan<char>> lookup,
            Dictionary<string, GitStatusKind> entries)
        {
            var slash = path.IndexOf('/');
            // Only the first segment is kept, so a change deep inside a subfolder rolls up to that
            // folder's direct child name.
            var name = slash < 0 ? path : path[..slash];
            if (name.IsEmpty || name.SequenceEqual(".")) return;   // "./"
            // The higher Rank wins, so "a/x" Modified plus "a/y" Untracked leaves "a" as Modified.
            if (!lookup.TryGetValue(name, out var current) || Rank(kind) > Rank(current))
                entries[name.ToString()] = kind;
        }

        // `prefix` (repo-relative, "/"-separated, ends in "/") scopes status
        // entries to one directory; paths outside it are ignored.
        static void RecordUnder(
            ReadOnlySpan<char> path, GitStatusKind kind, string prefix,
            Dictionary<string, GitStatusKind>.AlternateLookup<ReadOnlySpan<char>> lookup,
            Dictionary<string, GitStatusKind> entries)
        {
            // The length check stops the prefix itself from recording an empty name.
            if (path.Length > prefix.Length && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                Record(path[prefix.Length..], kind, lookup, entries);
        }

        // Tracked files are clean by default — status only reports changes, so
        // without this every file outside a changed directory reads as None.
        var t = 0;
        while (t < tracked.Length)
        {
            var nul = tracked.IndexOf('\0', t);
            // The last tracked path may lack a trailing NUL and is still read, while empty fields
            // are skipped.
            if (nul < 0) nul = tracked.Length;
            if (nul > t) Record(tracked.AsSpan(t, nul - t), GitStatusKind.Clean, lookup, entries);
            t = nul + 1;
        }

        var i = 0;
        while (i < status.Length)
        {
            var nul = status.IndexOf('\0', i);
            // An entry without a closing NUL is treated as incomplete and dropped.
            if (nul < 0) break;
            var entry = status.AsSpan(i, nul - i);
            i = nul + 1;
            // A status entry is "XY path", so anything shorter or without the space at index 2 is
            // skipped.
            if (entry.Length < 4 || entry[2] != ' ') continue;
            var x = entry[0];
            var y = entry[1];
            // Conflict checks come first. Commit applies only to worktree-only edits whose full
            // repo-relative path is in undecided.
            var kind =
                x == 'U' || y == 'U' || (x == 'A' && y == 'A') || (x == 'D' && y == 'D') ? GitStatusKind.Conflicted :
                x == '?' && y == '?' ? GitStatusKind.Untracked :
                x == 'A' || y == 'A' ? GitStatusKind.Added :
                x == ' ' && y == 'M' && undecided is { Count: > 0 } && undecided.Contains(entry[3..].ToString()) ? GitStatusKind.Commit :
                GitStatusKind.Modified;
            RecordUnder(entry[3..], kind, prefix, lookup, entries);
            // Renames/copies carry the origin in a second NUL field; it is
            // recorded as Modified.
            if (x is 'R' or 'C' || y is 'R' or 'C')
            {
                // The origin field is consumed even when it falls outside prefix, or it would be
                // parsed as the next entry.
                nul = status.IndexOf('\0', i);
                if (nul < 0) break;
                RecordUnder(status.AsSpan(i, nul - i), GitStatusKind.Modified, prefix, lookup, entries);
                i = nul + 1;
            }
        }
        return new GitStatusSnapshot(entries, trackedOnly);
    }
}
