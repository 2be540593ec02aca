/*
 * Immutable record pairing an analysis selection with first and last offsets and a synthetic row
 * count.
 */
namespace LanteZo.Core.Analysis;

public sealed record AnalysisCapturedTableRange(
    AnalysisSelection Selection,
    ulong FirstOffset,
    ulong LastOffset,
    ulong SyntheticRows);
