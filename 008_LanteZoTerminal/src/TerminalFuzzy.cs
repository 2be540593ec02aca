namespace LanteZo.Terminal;

/// <summary>
/// Filters a list by typed text the way a palette does: every typed character must appear in order,
/// in any case; whole-word and early matches rank first, ties keep the list's order.
/// </summary>
internal static class TerminalFuzzy
{
    internal static List<T> Filter<T>(IReadOnlyList<T> items, string typed, Func<T, string> text)
    {
        var pattern = typed.Trim();
        if (pattern.Length == 0) return [.. items];
        var ranked = new List<(T Item, int Score, int Order)>();
        for (var i = 0; i < items.Count; i++)
            if (Score(text(items[i]), pattern) is { } score)
                ranked.Add((items[i], score, i));
        return [.. ranked.OrderBy(entry => entry.Score).ThenBy(entry => entry.Order).Select(entry => entry.Item)];
    }

    /// <summary>Lower is better; null when the pattern is not a subsequence of the text.</summary>
    internal static int? Score(string text, string pattern)
    {
        // A plain substring beats any scattered match, the earlier the better.
        var at = text.IndexOf(pattern, StringComparison.OrdinalIgnoreCase);
        if (at >= 0) return at == 0 || !char.IsLetterOrDigit(text[at - 1]) ? at : 1000 + at;
        var score = 10_000;
        var position = 0;
        var previous = -2;
        foreach (var wanted in pattern)
        {
            if (char.IsWhiteSpace(wanted)) continue;
            var found = -1;
            for (var i = position; i < text.Length; i++)
                if (char.ToUpperInvariant(text[i]) == char.ToUpperInvariant(wanted)) { found = i; break; }
            if (found < 0) return null;
            // Gaps cost, a character starting a word costs nothing.
            if (found != previous + 1 && (found == 0 || char.IsLetterOrDigit(text[found - 1]))) score += found - position + 1;
            previous = found;
            position = found + 1;
        }
        return score;
    }
}
