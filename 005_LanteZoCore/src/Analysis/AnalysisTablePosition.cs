/*
 * Immutable record holding a parent id, an offset and a total count.
 */
namespace LanteZo.Core.Analysis;

public sealed record AnalysisTablePosition(
    ulong ParentId,
    ulong Offset,
    ulong Total);
