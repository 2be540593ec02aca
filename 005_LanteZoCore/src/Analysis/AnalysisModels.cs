/*
 * Immutable records describe analysis results: tree nodes linked by numeric parent id and root id,
 * storage facts pairing a measurement with its method and observation time, and issues keyed by
 * code with an optional node.
 */
using System;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisNode(
    ulong Id,
    string RootId,
    ulong ParentId,
    string Name,
    AnalysisKind Kind,
    string? ObjectId = null,
    bool? Sparse = null,
    bool? Compressed = null,
    bool? Cloud = null)
{
    public MeasurementState MetadataState { get; init; }

    /// <summary>
    /// Defaults to true, so a node counts as included unless set otherwise.
    /// </summary>
    public bool IncludedByPolicy { get; init; } = true;

    public string NameEncoding { get; init; } = "utf8";

    /// <summary>
    /// Empty unless set; NameEncoding defaults separately.
    /// </summary>
    public ImmutableArray<byte> RawName { get; init; } = [];

    public AnalysisObservationTimes Times { get; init; }

    public ImmutableArray<string> IssueCodes { get; init; } = [];

    public string? ObservedIdentity { get; init; }
}

public sealed record StorageFact(
    string Id,
    string? ObjectId,
    ulong? DirectoryId,
    string ComponentId,
    string BasisId,
    AnalysisMeasurement Measurement,
    string Method,
    DateTimeOffset ObservedUtc,
    ImmutableArray<string> Includes,
    bool MayShareExtents = true);

public sealed record AnalysisIssue(
    string Code,
    ulong? NodeId = null,
    MeasurementState State = MeasurementState.Failed)
{
    public string? RootId { get; init; }
}
