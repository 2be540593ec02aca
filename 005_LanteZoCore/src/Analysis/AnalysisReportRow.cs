namespace LanteZo.Core.Analysis;
/// <summary>
/// A single diskwide analysis report row. The caller-supplied path
/// identity is stored unchanged in <see cref="Path"/>.
/// </summary>
public sealed record AnalysisReportRow(
AnalysisPathMetadata Path,
string DisplayLocation,
AnalysisTotals Totals,
AnalysisLogicalTotals Logical,
bool NamespaceIncomplete,
bool HasChargesElsewhere,
bool IsFilterContext = false)
{
    /// <summary>True when this row is the reserved (UNNAMED) accounting
    /// group rather than a discovered namespace.</summary>
    public bool IsAccountingGroup { get; init; }

    /// <summary>True when the row's accounted charge includes credit for
    /// lazy files whose measurement is still missing.</summary>
    public bool HasUnmeasuredEvidence { get; init; }

    /// <summary>True when the row's logical-size charge includes credit
    /// for logical-size still missing.</summary>
    public bool HasUnmeasuredLogicalEvidence { get; init; }

    /// <summary>True when the row carries the retained-snapshot
    /// accounting reference (existing provenance/display state but no
    /// current measurement) rather than a current charge.</summary>
    public bool IsAccountingReference { get; init; }

    /// <summary>True for the folder/drive-root row rendered when logical
    /// size was requested for Deep Analysis but the requested logical-size
    /// charge is not applicable/representable, rather than a fake
    /// complete zero.
    /// </summary>
    public bool LogicalNotApplicable { get; init; }
}
