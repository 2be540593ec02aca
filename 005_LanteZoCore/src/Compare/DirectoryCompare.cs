using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

/// <summary>The folders and the name rules a comparison of two listings checks names with.</summary>
public sealed record DirectoryNameCheck(Location Left, Location Right, NameEquivalence Names);

/// <summary>
/// What a comparison of two listings found: counts of each outcome, and the names to mark on each
/// side (everything that differs, exists on one side only, could not be decided, or has a name that
/// may match another on the other side).
/// </summary>
public sealed record DirectoryCompareResult(IReadOnlyList<string> LeftMarks, IReadOnlyList<string> RightMarks,
    int Same, int Different, int LeftOnly, int RightOnly, int Unknown, int NameIssues);

/// <summary>Compares two listings of one level: by name, then by the chosen criteria.</summary>
public static class DirectoryCompare
{
    private const int ChunkBytes = 64 * 1024;

    /// <summary>
    /// Pairs the entries by name (through the folders' name rules when <paramref name="names"/> is
    /// given) and compares each pair by size, time (within <paramref name="tolerance"/>) and content;
    /// <paramref name="contentEqual"/> reads two files by their names and answers null when it cannot.
    /// </summary>
    public static async Task<DirectoryCompareResult> CompareAsync(IReadOnlyList<EntryData> left, IReadOnlyList<EntryData> right,
        CompareCriteria criteria, TimeSpan tolerance, Func<string, string, Task<bool?>> contentEqual,
        CancellationToken ct, DirectoryNameCheck? names = null)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        var pairs = names is null
            ? NameEquivalence.Exact(left, right)
            : await Task.Run(() => names.Names.Pair(names.Left, left, names.Right, right, ct), ct).ConfigureAwait(false);
        List<string> leftMarks = [], rightMarks = [];
        int same = 0, different = 0, leftOnly = 0, rightOnly = 0, unknown = 0, nameIssues = 0;
        foreach (var pair in pairs)
        {
            ct.ThrowIfCancellationRequested();
            var flagged = pair.IntoRight?.Flags == true || pair.IntoLeft?.Flags == true;
            if (flagged) nameIssues++;
            if (pair.Left is not { } l)
            {
                rightOnly++;
                rightMarks.Add(pair.Right!.Value.Name);
                continue;
            }
            if (pair.Right is not { } r)
            {
                leftOnly++;
                leftMarks.Add(l.Name);
                continue;
            }
            var verdict = await CompareAsync(l, r, criteria, tolerance, contentEqual).ConfigureAwait(false);
            if (verdict == true && !flagged) { same++; continue; }
            if (verdict == false) different++;
            else if (verdict is null) unknown++;
            else same++;
            leftMarks.Add(l.Name);
            rightMarks.Add(r.Name);
        }
        return new DirectoryCompareResult(leftMarks, rightMarks, same, different, leftOnly, rightOnly, unknown, nameIssues);
    }

    /// <summary>True when equal by every criterion, false when some criterion differs, null when one could not be decided.</summary>
    private static async Task<bool?> CompareAsync(EntryData left, EntryData right, CompareCriteria criteria, TimeSpan tolerance,
        Func<string, string, Task<bool?>> contentEqual)
    {
        if (left.IsContainer != right.IsContainer) return false;
        // Folders match by name; their contents are another level.
        if (left.IsContainer) return true;
        if (criteria.HasFlag(CompareCriteria.Size) && left.Size >= 0 && right.Size >= 0 && left.Size != right.Size) return false;
        bool? result = true;
        if (criteria.HasFlag(CompareCriteria.Size) && (left.Size < 0 || right.Size < 0)) result = null;
        if (criteria.HasFlag(CompareCriteria.Time))
        {
            var order = EntryTimes.Compare(left, right, tolerance);
            if (order is null) result = null;
            else if (order != 0) return false;
        }
        if (criteria.HasFlag(CompareCriteria.Content))
        {
            if (left.Size >= 0 && right.Size >= 0 && left.Size != right.Size) return false;
            var equal = await contentEqual(left.Name, right.Name).ConfigureAwait(false);
            if (equal == false) return false;
            if (equal is null) result = null;
        }
        return result;
    }

    /// <summary>Whether two sources hold the same bytes; read side by side, stopping at the first difference.</summary>
    public static bool ContentEqual(IContentSource left, IContentSource right, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        var length = left.Length;
        if (length != right.Length) return false;
        var a = new byte[ChunkBytes];
        var b = new byte[ChunkBytes];
        for (long offset = 0; offset < length;)
        {
            ct.ThrowIfCancellationRequested();
            var want = (int)Math.Min(ChunkBytes, length - offset);
            if (!ReadFully(left, offset, a.AsSpan(0, want)) || !ReadFully(right, offset, b.AsSpan(0, want)))
                throw new IOException("A file ended before its listed length while it was compared.");
            if (!a.AsSpan(0, want).SequenceEqual(b.AsSpan(0, want))) return false;
            offset += want;
        }
        return true;
    }

    private static bool ReadFully(IContentSource source, long offset, Span<byte> buffer)
    {
        while (buffer.Length > 0)
        {
            var read = source.Read(offset, buffer);
            if (read <= 0) return false;
            offset += read;
            buffer = buffer[read..];
        }
        return true;
    }
}
