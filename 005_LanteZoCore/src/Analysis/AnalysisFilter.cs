/*
 * Holds one compiled three-valued predicate together with what it needs from items. Parse runs the
 * nested Parser once and keeps its closure, Needs and NamespaceOnly, and Evaluate only calls that
 * closure. Not, And and Or are the three-valued logic the closures combine with, and ParseBytes
 * turns decimal byte thresholds with units into exact UInt128 counts.
 */
using System.Globalization;

namespace LanteZo.Core.Analysis;

/// <summary>A compiled shell-independent structured predicate.</summary>
public sealed partial class AnalysisFilter
{
    private readonly Func<AnalysisFilterItem, AnalysisTruth> _evaluate;
    internal AnalysisFilterNeeds Needs { get; }
    internal bool NamespaceOnly { get; }
    public bool IsNamespaceOnly => NamespaceOnly;

    private AnalysisFilter(Func<AnalysisFilterItem, AnalysisTruth> evaluate, AnalysisFilterNeeds needs, bool namespaceOnly)
    { _evaluate = evaluate; Needs = needs; NamespaceOnly = namespaceOnly; }

    public AnalysisTruth Evaluate(AnalysisFilterItem item) => _evaluate(item);

    /// <summary>Parses filter text into a compiled predicate.</summary>
    public static AnalysisFilter Parse(string text, TimeZoneInfo zone, bool caseSensitive = false,
        bool comparison = false, IReadOnlyList<RootBinding>? roots = null,
        AnalysisRootScopeIndex? rootScopes = null, bool allowDateOnly = true,
        IReadOnlyDictionary<string, string>? rootDisplayIds = null)
    {
        var parser = new Parser(text, zone, caseSensitive, comparison, roots, rootScopes, allowDateOnly, rootDisplayIds);
        // Arguments are evaluated left to right, so parser.Parse() runs before Needs and
        // NamespaceOnly are read; reading them earlier would see values from before any term was
        // parsed.
        return new AnalysisFilter(parser.Parse(), parser.Needs, parser.NamespaceOnly);
    }

    /// <summary>Combines this filter with a restored panel filter snapshot.</summary>
    internal AnalysisFilter WithPanelFilter(string? snapshot)
    {
        // A null snapshot leaves the filter unchanged.
        if (snapshot is null) return this;
        var mask = AnalysisPanelFilter.Restore(snapshot);
        return new(item =>
        {
            var current = Evaluate(item);
            // A False result skips the panel match; otherwise the panel mask is combined with AND.
            // The combined filter never counts as namespace-only.
            return current == AnalysisTruth.False ? AnalysisTruth.False : And(current, AnalysisPanelFilter.Match(mask, item.Node));
        }, Needs, false);
    }

    /// <summary>
    /// NOT keeps Unknown as Unknown. In AND any False wins, in OR any True wins, and every other
    /// mix is Unknown.
    /// </summary>
    public static AnalysisTruth Not(AnalysisTruth v) => v == AnalysisTruth.Unknown ? AnalysisTruth.Unknown : v == AnalysisTruth.True ? AnalysisTruth.False : AnalysisTruth.True;
    public static AnalysisTruth And(AnalysisTruth a, AnalysisTruth b) => a == AnalysisTruth.False || b == AnalysisTruth.False ? AnalysisTruth.False : a == AnalysisTruth.True && b == AnalysisTruth.True ? AnalysisTruth.True : AnalysisTruth.Unknown;
    public static AnalysisTruth Or(AnalysisTruth a, AnalysisTruth b) => a == AnalysisTruth.True || b == AnalysisTruth.True ? AnalysisTruth.True : a == AnalysisTruth.False && b == AnalysisTruth.False ? AnalysisTruth.False : AnalysisTruth.Unknown;

    /// <summary>Parses exact decimal byte text into an overflow-safe value.</summary>
    public static UInt128 ParseBytes(string text)
    {
        var i = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i]) || (i < text.Length && text[i] == '.')) i++;
        var digits = text[..i]; var suffix = text[i..].ToUpperInvariant();
        var unit = suffix switch { "B" or "" => 1UL, "KB" => 1_000UL, "MB" => 1_000_000UL, "GB" => 1_000_000_000UL, "TB" => 1_000_000_000_000UL, "KIB" => 1024UL, "MIB" => 1_048_576UL, "GIB" => 1_073_741_824UL, "TIB" => 1_099_511_627_776UL, _ => throw new FormatException("Unknown byte suffix.") };
        var parts = digits.Split('.');
        // The number needs at most one dot, a non-empty whole part, and one to three fractional
        // digits.
        if (parts.Length > 2 || parts[0].Length == 0 || parts.Length == 2 && (parts[1].Length is < 1 or > 3) || parts.Any(p => p.Any(c => !char.IsAsciiDigit(c)))) throw new FormatException("Invalid byte threshold.");
        // checked makes values past UInt128 throw OverflowException.
        var whole = checked(UInt128.Parse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture) * unit);
        if (parts.Length == 2)
        {
            uint denominator = parts[1].Length == 1 ? 10u : parts[1].Length == 2 ? 100u : 1000u;
            var fractional = checked(UInt128.Parse(parts[1], CultureInfo.InvariantCulture) * unit);
            // For 1.5KiB, 1024 plus 5 × 1024 / 10 = 512 gives 1536; for 1.1KiB, 1024 % 10 is not
            // zero, so it throws.
            if (fractional % denominator != 0) throw new FormatException("Threshold must resolve to whole bytes.");
            whole = checked(whole + fractional / denominator);
        }
        return whole;
    }

    private static AnalysisTruth Truth(bool value) => value ? AnalysisTruth.True : AnalysisTruth.False;
}
