namespace LanteZo.Core.Analysis;

/// <summary>
/// A proof of the exact contents this target used.
/// </summary>
internal sealed record AnalysisPrimaryContentProof(
    ulong PathId,
    string Sha256,
    long BytesRead,
    DateTimeOffset ObservedUtc,
    AnalysisContentEvidenceKind Kind);
