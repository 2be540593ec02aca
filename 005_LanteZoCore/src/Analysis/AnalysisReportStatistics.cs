/*
 * Logical and Active each fold a sequence of rows into one grand total. Every counter uses checked
 * addition, so an overflow throws OverflowException instead of wrapping. Missing-measurement
 * counts are merged per MeasurementState key.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

internal static class AnalysisReportStatistics
{
    internal static AnalysisLogicalTotals Logical(
        IEnumerable<AnalysisLogicalTotals> rows)
    {
        UInt128 bytes = 0;
        ulong files = 0;
        var missing = new Dictionary<MeasurementState, ulong>();
        foreach (AnalysisLogicalTotals row in rows)
        {
            bytes = checked(bytes + row.KnownBytes);
            files = checked(files + row.Files);
            foreach (KeyValuePair<MeasurementState, ulong> pair in row.Missing)
            {
                // A key not seen yet starts at zero, so rows {A:2} and {A:3, B:1} give {A:5, B:1}.
                missing[pair.Key] = checked(
                    missing.GetValueOrDefault(pair.Key) + pair.Value);
            }
        }

        return new AnalysisLogicalTotals(
            bytes,
            files,
            missing.ToImmutableDictionary());
    }

    internal static AnalysisTotals Active(IEnumerable<AnalysisTreeItem> rows)
    {
        UInt128 known = 0;
        UInt128 unverified = 0;
        ulong at = 0;
        bool compatible = true;
        var missing = new Dictionary<MeasurementState, ulong>();
        foreach (AnalysisTreeItem row in rows)
        {
            // A row without ReportTotals aborts the whole sum instead of being skipped.
            AnalysisTotals totals = row.ReportTotals
                ?? throw new InvalidOperationException(
                    "The captured scope lacks report accounting.");
            known = checked(known + totals.Known);
            unverified = checked(
                unverified + totals.IdentityUnverified);
            at = checked(at + totals.MatchingPaths);
            // The result is compatible only if every row is, so an empty input stays true with all
            // counts zero.
            compatible &= totals.CompatibleBasis;
            foreach (KeyValuePair<MeasurementState, ulong> pair
                in totals.Missing)
            {
                missing[pair.Key] = checked(
                    missing.GetValueOrDefault(pair.Key) + pair.Value);
            }
        }

        return new AnalysisTotals(
            known,
            unverified,
            at,
            missing.ToImmutableDictionary(),
            compatible);
    }
}
