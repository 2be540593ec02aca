using System.Collections.Immutable;
using System.Numerics;

namespace LanteZo.Core.Analysis;

/// <summary>One marked path in a duplicate review, with the size it was recorded at and why it is or is not a candidate.</summary>
public sealed record AnalysisDuplicateCandidate(
    ulong PathId,
    string? RootId,
    string Name,
    UInt128? Bytes,
    AnalysisDuplicateCandidateState State);

/// <summary>
/// A metadata-only duplicate estimate over marked paths: candidates whose recorded size another
/// candidate shares, the bytes those groups hold, and the paths whose size was unknown.
/// </summary>
public sealed record AnalysisDuplicateEstimate(
    SessionIdentity Identity,
    AnalysisOrigin Origin,
    NamespaceCoverage Coverage,
    BigInteger KnownBytes,
    int UnknownBytePaths,
    int CandidateObjects,
    ImmutableArray<AnalysisDuplicateCandidate> Rows);
