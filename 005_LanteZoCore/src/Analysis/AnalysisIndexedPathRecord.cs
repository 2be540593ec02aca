/*
 * Pairs an analysis node with its root index and depth.
 */
namespace LanteZo.Core.Analysis;

internal readonly record struct AnalysisIndexedPathRecord(
    AnalysisNode Node, int RootIndex, int Depth);
