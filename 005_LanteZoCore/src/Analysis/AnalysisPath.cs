namespace LanteZo.Core.Analysis;
/// <summary>
/// Bytes of files with a known size are kept apart from counts of files without one, and those
/// counts are grouped by state.
/// </summary>
public sealed record AnalysisLogicalTotals
{
  // Unknowns are numbers of logical files.
  public UInt128 KnownBytes { get; init; }
  public ulong Files { get; init; }
  /// <summary>
  /// checked makes a sum past ulong.MaxValue throw instead of wrapping. An empty map gives 0.
  /// </summary>
  public ulong UnknownFiles => Missing.Values.Aggregate(0UL, (sum, value) => checked(sum + value));
  // The map contains entries only for observed non-known states.
  public System.Collections.Immutable.ImmutableDictionary<MeasurementState, ulong> Missing { get; init; }

  public AnalysisLogicalTotals(UInt128 KnownBytes, ulong Files,
    System.Collections.Immutable.ImmutableDictionary<MeasurementState, ulong> Missing)
  {
    this.KnownBytes = KnownBytes;
    this.Files = Files;
    this.Missing = Missing;
  }

  public void Deconstruct(out UInt128 KnownBytes, out ulong Files,
    out System.Collections.Immutable.ImmutableDictionary<MeasurementState, ulong> Missing)
  {
    KnownBytes = this.KnownBytes;
    Files = this.Files;
    Missing = this.Missing;
  }
}

/// <summary>One direct child: bytes, logical files, and unknown counts always kept apart.</summary>
public sealed record AnalysisLogicalHierarchyRow(AnalysisPathMetadata Path, AnalysisLogicalTotals Totals,
  bool NamespaceIncomplete);
