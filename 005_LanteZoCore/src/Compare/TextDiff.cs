namespace LanteZo.Core.Compare;

/// <summary>
/// A block of a text comparison: LeftCount lines from LeftStart against RightCount lines from
/// RightStart (zero-based). The blocks of one result cover both sides in order.
/// </summary>
public sealed record DiffBlock(DiffKind Kind, int LeftStart, int LeftCount, int RightStart, int RightCount);

/// <summary>
/// The blocks of a text comparison. Heuristic: some region was aligned on lines unique to both
/// sides rather than by the shortest edit. Approximate: some region could not be aligned at all
/// and stands as an <see cref="DiffKind.Unaligned"/> block.
/// </summary>
public sealed record TextDiffResult(IReadOnlyList<DiffBlock> Blocks, bool Approximate, bool Heuristic);

/// <summary>
/// Line comparison: the shortest edit script (Myers) where the differences are few enough,
/// else alignment on lines that occur once on each side, else an unaligned region.
/// </summary>
public static class TextDiff
{
    /// <summary>The most edits the exact alignment of one region looks for.</summary>
    private const int MaxEdits = 2000;

    /// <summary>The comparison steps the exact alignment may take over a whole comparison.</summary>
    private const long WorkBudget = 200_000_000;

    private const int MaxDepth = 64;

    /// <summary>True when the two lines end differently (one in CRLF, the other in LF, say).</summary>
    public static bool TerminatorDiffers(TextSide left, int leftLine, TextSide right, int rightLine) =>
        !string.Equals(left.Terminators[leftLine], right.Terminators[rightLine], StringComparison.Ordinal);

    /// <summary>
    /// Aligns the lines of both sides. <paramref name="comparer"/> decides which lines are equal;
    /// null compares them ordinally.
    /// </summary>
    public static TextDiffResult Compare(IReadOnlyList<string> left, IReadOnlyList<string> right,
        IEqualityComparer<string>? comparer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        var ids = new Dictionary<string, int>(comparer ?? StringComparer.Ordinal);
        int[] Map(IReadOnlyList<string> lines)
        {
            var mapped = new int[lines.Count];
            for (var i = 0; i < mapped.Length; i++)
            {
                if ((i & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
                if (!ids.TryGetValue(lines[i], out var id)) ids.Add(lines[i], id = ids.Count);
                mapped[i] = id;
            }
            return mapped;
        }
        var run = new Alignment(Map(left), Map(right), ct);
        run.Align(0, left.Count, 0, right.Count, 0);
        return new TextDiffResult(run.Blocks, run.Approximate, run.Heuristic);
    }

    private sealed class Alignment(int[] a, int[] b, CancellationToken ct)
    {
        private long _work;

        internal List<DiffBlock> Blocks { get; } = [];
        internal bool Approximate { get; private set; }
        internal bool Heuristic { get; private set; }

        internal void Align(int aLo, int aHi, int bLo, int bHi, int depth)
        {
            ct.ThrowIfCancellationRequested();
            var prefix = 0;
            while (aLo + prefix < aHi && bLo + prefix < bHi && a[aLo + prefix] == b[bLo + prefix]) prefix++;
            Equal(aLo, bLo, prefix);
            aLo += prefix;
            bLo += prefix;
            var suffix = 0;
            while (aHi - suffix > aLo && bHi - suffix > bLo && a[aHi - suffix - 1] == b[bHi - suffix - 1]) suffix++;
            aHi -= suffix;
            bHi -= suffix;
            if (aLo == aHi || bLo == bHi) Gap(aLo, aHi - aLo, bLo, bHi - bLo, false);
            else if (!Shortest(aLo, aHi, bLo, bHi))
            {
                if (depth < MaxDepth && Anchors(aLo, aHi, bLo, bHi) is { Count: > 0 } anchors)
                {
                    Heuristic = true;
                    int i = aLo, j = bLo;
                    foreach (var (x, y) in anchors)
                    {
                        Align(i, x, j, y, depth + 1);
                        Equal(x, y, 1);
                        i = x + 1;
                        j = y + 1;
                    }
                    Align(i, aHi, j, bHi, depth + 1);
                }
                else
                {
                    Approximate = true;
                    Gap(aLo, aHi - aLo, bLo, bHi - bLo, true);
                }
            }
            Equal(aHi, bHi, suffix);
        }

        /// <summary>The shortest edit script of the region (Myers), or false when it needs too many edits.</summary>
        private bool Shortest(int aLo, int aHi, int bLo, int bHi)
        {
            int n = aHi - aLo, m = bHi - bLo;
            var max = Math.Min(n + m, MaxEdits);
            var offset = max + 1;
            var v = new int[2 * max + 3];
            // trace[d] holds v[-d-1 .. d+1] as it stood before step d.
            var trace = new List<int[]>();
            for (var d = 0; d <= max; d++)
            {
                if (_work > WorkBudget) return false;
                ct.ThrowIfCancellationRequested();
                trace.Add(v[(offset - d - 1)..(offset + d + 2)]);
                for (var k = -d; k <= d; k += 2)
                {
                    var x = k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1]) ? v[offset + k + 1] : v[offset + k - 1] + 1;
                    var y = x - k;
                    var start = x;
                    while (x < n && y < m && a[aLo + x] == b[bLo + y]) { x++; y++; }
                    _work += x - start + 1;
                    v[offset + k] = x;
                    if (x >= n && y >= m)
                    {
                        Emit(trace, aLo, bLo, n, m);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Walks the trace back from the end and adds the script's blocks in order.</summary>
        private void Emit(List<int[]> trace, int aLo, int bLo, int n, int m)
        {
            // Steps from the end back: 0 equal, 1 left only, 2 right only.
            var steps = new List<byte>(n + m);
            int x = n, y = m;
            for (var d = trace.Count - 1; d >= 0 && (x > 0 || y > 0); d--)
            {
                var v = trace[d];
                var at = d + 1;
                var k = x - y;
                var previous = k == -d || (k != d && v[at + k - 1] < v[at + k + 1]) ? k + 1 : k - 1;
                var px = v[at + previous];
                var py = px - previous;
                while (x > px && y > py) { steps.Add(0); x--; y--; }
                if (d > 0) steps.Add(x == px ? (byte)2 : (byte)1);
                x = px;
                y = py;
            }
            int i = aLo, j = bLo;
            for (var s = steps.Count - 1; s >= 0; s--)
            {
                switch (steps[s])
                {
                    case 0: Equal(i++, j++, 1); break;
                    case 1: Gap(i++, 1, j, 0, false); break;
                    default: Gap(i, 0, j++, 1, false); break;
                }
            }
        }

        /// <summary>Lines that occur exactly once on each side, as the longest chain in order on both.</summary>
        private List<(int Left, int Right)> Anchors(int aLo, int aHi, int bLo, int bHi)
        {
            var seen = new Dictionary<int, (int Left, int LeftCount, int Right, int RightCount)>();
            for (var i = aLo; i < aHi; i++)
                seen[a[i]] = seen.TryGetValue(a[i], out var s) ? s with { LeftCount = s.LeftCount + 1 } : (i, 1, -1, 0);
            for (var j = bLo; j < bHi; j++)
                if (seen.TryGetValue(b[j], out var s))
                    seen[b[j]] = s with { Right = j, RightCount = s.RightCount + 1 };
            var pairs = seen.Values.Where(s => s.LeftCount == 1 && s.RightCount == 1)
                .Select(s => (s.Left, s.Right)).OrderBy(p => p.Left).ToList();
            ct.ThrowIfCancellationRequested();
            // Longest increasing run of right positions (patience sorting).
            var tails = new List<int>();
            var back = new int[pairs.Count];
            for (var p = 0; p < pairs.Count; p++)
            {
                int lo = 0, hi = tails.Count;
                while (lo < hi)
                {
                    var mid = (lo + hi) / 2;
                    if (pairs[tails[mid]].Right < pairs[p].Right) lo = mid + 1; else hi = mid;
                }
                back[p] = lo > 0 ? tails[lo - 1] : -1;
                if (lo == tails.Count) tails.Add(p); else tails[lo] = p;
            }
            var chain = new List<(int, int)>(tails.Count);
            for (var p = tails.Count > 0 ? tails[^1] : -1; p >= 0; p = back[p]) chain.Add(pairs[p]);
            chain.Reverse();
            return chain;
        }

        private void Equal(int i, int j, int count)
        {
            if (count == 0) return;
            if (Blocks.Count > 0 && Blocks[^1] is { Kind: DiffKind.Equal } last
                && last.LeftStart + last.LeftCount == i && last.RightStart + last.RightCount == j)
                Blocks[^1] = last with { LeftCount = last.LeftCount + count, RightCount = last.RightCount + count };
            else Blocks.Add(new DiffBlock(DiffKind.Equal, i, count, j, count));
        }

        private void Gap(int i, int leftCount, int j, int rightCount, bool unaligned)
        {
            if (leftCount == 0 && rightCount == 0) return;
            if (Blocks.Count > 0 && Blocks[^1] is { Kind: not DiffKind.Equal } last
                && (last.Kind == DiffKind.Unaligned) == unaligned)
            {
                leftCount += last.LeftCount;
                rightCount += last.RightCount;
                i = last.LeftStart;
                j = last.RightStart;
                Blocks.RemoveAt(Blocks.Count - 1);
            }
            var kind = unaligned ? DiffKind.Unaligned
                : leftCount > 0 && rightCount > 0 ? DiffKind.Change
                : leftCount > 0 ? DiffKind.Delete : DiffKind.Insert;
            Blocks.Add(new DiffBlock(kind, i, leftCount, j, rightCount));
        }
    }
}
