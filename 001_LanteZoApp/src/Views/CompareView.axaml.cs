/*
 * Finds case-insensitive, non-overlapping occurrences of a term in the left or right text of
 * compare rows, recording row index, side and offset for each hit. Items that aren't CompareRow
 * are skipped, as are unchanged rows when changedOnly is set. Collection stops at a cap, with a
 * truncation flag.
 */
using LanteZo.Core.Compare;

namespace LanteZo.App.Views;

/// <summary>
/// Side here is 0 for left and 1 for right, unlike the side filter passed to Search.
/// </summary>
internal readonly record struct CompareTextMatch(int Row, int Side, int Offset);

internal static class CompareTextSearch
{
    internal const int MaximumStoredMatches = 50000;

    internal static (IReadOnlyList<CompareTextMatch> Matches, bool Truncated) Search(
        IReadOnlyList<object> rows,
        string term,
        int side,
        bool changedOnly,
        CancellationToken cancellationToken)
    {
        var matches = new List<CompareTextMatch>();
        if (term.Length == 0)
        {
            return (matches, false);
        }

        for (var index = 0; index < rows.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (rows[index] is not CompareRow row
                || changedOnly && row.Kind == DiffKind.Equal && !row.EndingDiffers)
            {
                continue;
            }

            for (var itemSide = 0; itemSide < 2; itemSide++)
            {
                // A side filter of 0 searches both texts; 1 keeps only left and 2 only right.
                if (side != 0 && side != itemSide + 1)
                {
                    continue;
                }

                var present = itemSide == 0 ? row.LeftLine is not null : row.RightLine is not null;
                if (!present)
                {
                    continue;
                }

                var text = itemSide == 0 ? row.LeftText : row.RightText;
                var offset = 0;
                while (offset < text.Length)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var found = text.IndexOf(term, offset, StringComparison.OrdinalIgnoreCase);
                    if (found < 0)
                    {
                        break;
                    }

                    // The cap is tested only when a further hit exists, so exactly 50000 hits
                    // returns untruncated.
                    if (matches.Count == MaximumStoredMatches)
                    {
                        return (matches, true);
                    }

                    matches.Add(new CompareTextMatch(index, itemSide, found));
                    // Advancing past the whole term keeps hits non-overlapping: "aa" in "aaaa"
                    // yields offsets 0 and 2.
                    offset = found + Math.Max(1, term.Length);
                }
            }
        }

        return (matches, false);
    }
}
