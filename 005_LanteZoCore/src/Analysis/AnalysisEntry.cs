using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>
/// One observed namespace entry of a scan: its raw and display names, kind, identity and version,
/// and the measurements a source could take. Folders a backend bound carry their Ancestry, which
/// the backend re-checks before it reads their children.
/// </summary>
public sealed record AnalysisEntry(
    ImmutableArray<byte> RelativeName,
    string Name,
    ImmutableArray<byte> RawName,
    AnalysisKind Kind,
    string? Identity,
    AnalysisMeasurement LogicalLength,
    AnalysisMeasurement Allocation,
    AnalysisMeasurement Links,
    DateTimeOffset? ModifiedUtc,
    string Version,
    bool? Cloud,
    bool? Compressed,
    string NameEncoding,
    DateTimeOffset? ObservedUtc,
    string? IssueCode,
    ulong ModifiedPrecisionTicks)
{
    public AnalysisAncestry? Ancestry { get; init; }
    public bool IncludedByPolicy { get; init; } = true;
    /// <summary>Complete unless the entry could only be named, not observed.</summary>
    public MeasurementState MetadataState { get; init; } = MeasurementState.Complete;
    public bool? Sparse { get; init; }
    public DateTimeOffset? CreatedUtc { get; init; }
    public ulong? CreatedPrecisionTicks { get; init; }
    public DateTimeOffset? ChangedUtc { get; init; }
    public ulong? ChangedPrecisionTicks { get; init; }
    internal AnalysisExtraAllocation? ExtraAllocation { get; init; }

    /// <summary>
    /// An entry known only by name: every measurement is missing for <paramref name="state"/>, and an
    /// excluded entry is no longer included by policy.
    /// </summary>
    public static AnalysisEntry Unavailable(ImmutableArray<byte> relativeName, ImmutableArray<byte> rawName,
        string nameEncoding, AnalysisKind kind, MeasurementState state, string issueCode)
    {
        var missing = AnalysisMeasurement.Missing(state);
        return new(relativeName, AnalysisRawNames.Decode(nameEncoding, rawName.AsSpan()), rawName, kind, null,
            missing, missing, missing, null, string.Empty, null, null, nameEncoding, null, issueCode, 1)
        {
            MetadataState = state,
            IncludedByPolicy = state != MeasurementState.Excluded
        };
    }

    /// <summary>The entry's times, stamped with the moment it was captured.</summary>
    public AnalysisObservationTimes CaptureTimes(DateTimeOffset observedUtc) => new(observedUtc, ModifiedUtc,
        ModifiedPrecisionTicks, CreatedUtc, CreatedPrecisionTicks, ChangedUtc, ChangedPrecisionTicks);
}

/// <summary>
/// The chain of folders, from an entry up to its source root, that one backend binding observed.
/// Each link keeps the identity and version the folder had when it was read.
/// </summary>
public sealed record AnalysisAncestry(Guid BindingId, ImmutableArray<byte> RelativeName, string? Identity,
    string Version, AnalysisAncestry? Parent);
