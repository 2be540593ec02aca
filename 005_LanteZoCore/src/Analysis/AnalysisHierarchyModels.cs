namespace LanteZo.Core.Analysis;

using System;
using System.Collections.Immutable;
using System.Numerics;

/// <summary>Identity-only Cached/Ready React row; one logical <see cref="LanteZo.Core.Persistence.NodeId"/>.</summary>
public sealed record AnalysisHierarchyRow(
    AnalysisPathMetadata Path, AnalysisTotals Totals,
    bool NamespaceIncomplete, bool HasChargesElsewhere,
    bool IsMatch = false, bool IsVisible = true, AnalysisTruth FilterTruth = AnalysisTruth.True)
{
	/// <summary>
	/// Defaults to zero totals with an empty per-state map, so rows created without an initializer
	/// report no logical size.
	/// </summary>
	public AnalysisLogicalTotals Logical { get; init; } = new(UInt128.Zero, 0UL, ImmutableDictionary<MeasurementState, ulong>.Empty);
	/// <summary>
	/// Both default from Path.Times when it is present; a null Times gives a null time and zero
	/// precision ticks, and either value can still be overridden at init.
	/// </summary>
	public DateTimeOffset? ModifiedUtc { get; init; } = Path.Times?.ModifiedUtc; public ulong ModifiedPrecisionTicks { get; init; } = Path.Times?.ModifiedPrecisionTicks ?? 0UL;
	/// <summary>Engine-internal: true when this row was promoted under a filter/budget, making ancestor controls enabled.</summary>
	public bool IsFilterContext { get; init; }
	/// <summary>Row has a counterpart projection evidence child (hardlink alias, source-path copy, container item, or surfaced evidence) whose treatment/size is not decided.</summary>
	public bool HasUnmeasuredEvidence { get; init; }
	/// <summary>The unmeasured counterpart is specifically logical-size evidence (hardlink / source-path copy), so its LogicalBytes total is a reference not exact disk.</summary>
	public bool HasUnmeasuredLogicalEvidence { get; init; }
}

public sealed record AnalysisHierarchyBucket(ulong ParentId, AnalysisHierarchyBucketKind Kind, AnalysisTotals Totals, ulong Objects, ulong ObservedAliases, ulong Charges)
{
	/// <summary>
	/// Unlike the row's Logical, this has no initializer and stays at its type's default unless it
	/// is set.
	/// </summary>
	public AnalysisLogicalTotals ReferenceLogical { get; init; }
}
