/*
 * Holds one depth-first traversal frame for a path. It has cursors over the path's children,
 * related rows and placement ranges, and Kind steps through placement kinds 0 to 2 before reaching
 * 3. It also keeps the merged bucket and amount evidence.
 */
namespace LanteZo.Core.Analysis;

partial class AnalysisIndexedComparison
{
    partial class ChartState
    {
        private sealed class Frame
        {
            public Frame(ulong id, AnalysisIndexRange children, AnalysisIndexRange relations) => (Id, Children, Relations) = (id, children, relations);
            public ulong Id; public byte Kind;
            public AnalysisIndexRange Children, Relations;
            public ulong NextChild, NextRelation;
            public bool LoadedPlacement;
            public AnalysisIndexRange Placements;
            public ulong NextPlacement;
            public ChartEvidence Bucket, Amount;
        }
    }
}
