/*
 * Describes one item of an analysis tree as an immutable record. Items point to their parent and
 * children by string key rather than by object reference, and Members holds numeric identifiers.
 * Required data comes through the positional parameters; optional details are set with init
 * accessors and otherwise keep their defaults.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisTreeItem(
    string Key,
    string ParentKey,
    string Name,
    ulong? NodeId,
    AnalysisKind Kind,
    bool Synthetic,
    bool Visible,
    UInt128 Value,
    UInt128 LogicalSize,
    ulong Files,
    bool Unknown,
    bool SharedElsewhere,
    string Family,
    ImmutableArray<string> Children,
    ImmutableArray<ulong> Members)
{
    public UInt128 IdentityUnverified { get; init; }

    public MeasurementState MetadataState { get; init; }

    /// <summary>
    /// Defaults to true, unlike the other init-only flags, so an item built without setting it
    /// counts as included.
    /// </summary>
    public bool IncludedByPolicy { get; init; } = true;

    public bool LogicalUnknown { get; init; }

    public string? NameEvidence { get; init; }

    public AnalysisChange? ComparisonChange { get; init; }

    public DateTimeOffset? ModifiedUtc { get; init; }

    public ulong ModifiedPrecisionTicks { get; init; }

    public int? CapturedDepth { get; init; }

    public AnalysisGroupDefinition? GroupDefinition { get; init; }

    public AnalysisGroupingDimension GroupingDimension { get; init; }

    public string? ChargeLocation { get; init; }

    public bool IsFilterContext { get; init; }

    public AnalysisLogicalTotals ReferenceLogical { get; init; }

    public bool NamespaceIncomplete { get; init; }

    internal AnalysisTotals ReportTotals { get; init; }

    internal AnalysisLogicalTotals ReportLogical { get; init; }

    internal bool ReportAccountingReference { get; init; }

    internal AnalysisNode? CapturedNode { get; init; }

    /// <summary>
    /// Null whenever no node was captured.
    /// </summary>
    internal string? CapturedOrderName => CapturedNode?.Name;

    /// <summary>
    /// Synthetic items never qualify, whatever their kind; only real items of the two inline MFT
    /// kinds do.
    /// </summary>
    public bool IsNonFileLeaf =>
        !Synthetic && (
            Kind == AnalysisKind.InlineMftFile
            || Kind == AnalysisKind.MftInlineDataFile
        );
}
