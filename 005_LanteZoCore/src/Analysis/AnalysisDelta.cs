using System.Collections.Immutable;
using System.Globalization;

namespace LanteZo.Core.Analysis;

/// <summary>Exact magnitude plus explicit comparison orientation.</summary>
public readonly record struct AnalysisDelta(bool Negative, UInt128 Magnitude)
{
    /// <summary>
    /// Subtracting the smaller value from the larger keeps UInt128 from underflowing. Going from
    /// 100 to 75 gives Negative with Magnitude 25.
    /// </summary>
    public static AnalysisDelta Between(UInt128 previous, UInt128 current) =>
        current >= previous
            ? new(false, current - previous)
            : new(true, previous - current);

    /// <summary>
    /// Zero carries no sign, and shrinkage uses the U+2212 minus sign, as in "−25".
    /// </summary>
    public override string ToString() =>
        (Magnitude == 0 ? "" : Negative ? "−" : "+") +
        Magnitude.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Signed percent change relative to the previous value, or null for an
    /// undefined (zero-basis) comparison.
    /// </summary>
    public double? RelativePercent(UInt128 previous) => previous == 0
        ? null
        : (Negative ? -1.0 : 1.0) * (double)Magnitude / (double)previous * 100.0;
    /// <summary>
    /// Total order for finite deltas: growth is larger than shrinkage, then
    /// magnitudes compare within the selected orientation.
    /// </summary>
    public int CompareTo(AnalysisDelta other)
    {
        // A negative zero is treated as zero, giving the order −30 < −5 < 0 < +5.
        var negative = Negative && Magnitude != 0;
        var otherNegative = other.Negative && other.Magnitude != 0;
        if (negative != otherNegative) return negative ? -1 : 1;
        return negative ? other.Magnitude.CompareTo(Magnitude) : Magnitude.CompareTo(other.Magnitude);
    }
}
/// <summary>Explains whether two already verified values are comparable.</summary>
public sealed record AnalysisComparisonCompatibility(
    bool SamePolicy, bool SameBasis, bool SameScope, bool VerifiedIdentityContext,
    bool PreviousComplete, bool CurrentComplete, ImmutableArray<string> Explanations)
{
    public bool ComparableValues => SamePolicy && SameBasis && SameScope;
    /// <summary>
    /// Totals also need both sides complete, while values only need matching policy, basis and
    /// scope.
    /// </summary>
    public bool ComparableTotals => ComparableValues && PreviousComplete && CurrentComplete;
}
