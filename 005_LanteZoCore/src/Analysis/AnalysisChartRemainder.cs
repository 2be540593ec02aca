/*
 * Value-equal record holding two unsigned 64-bit numbers plus an optional flag.
 */
namespace LanteZo.Core.Analysis;

public sealed record AnalysisChartRemainder(ulong Parent, ulong Offset)
{
    /// <summary>
    /// False unless set by an object initializer or with-expression.
    /// </summary>
    public bool GeometryScope { get; init; }

}
