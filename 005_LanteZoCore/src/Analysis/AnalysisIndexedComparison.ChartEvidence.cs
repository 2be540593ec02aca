/*
 * Carries a chart item's change and its source row, merges the evidence of several rows, and packs
 * it into one ulong.
 */
namespace LanteZo.Core.Analysis;

partial class AnalysisIndexedComparison
{
    internal readonly record struct ChartEvidence(AnalysisChange? Change, ulong Row)
    {
        internal ChartEvidence Merge(ChartEvidence other) => Change is null ? other : other.Change is null ? this
            : new(Change == other.Change ? Change : AnalysisChange.Unknown, Row == other.Row ? Row : 0);

        /// <summary>
        /// Row 5 with change value 2 packs to 1283; a low byte of 0 means no change.
        /// </summary>
        internal ulong Packed => (Row << 8) | (Change is null ? 0UL : (byte)Change.Value + 1UL);

        internal static ChartEvidence Unpack(ulong value)
        {
            byte change = (byte)value;
            if (change == 0 || !Enum.IsDefined((AnalysisChange)(change - 1))) throw AnalysisIndexedGraph.Invalid();
            return new((AnalysisChange)(change - 1), value >> 8);
        }
    }
}
