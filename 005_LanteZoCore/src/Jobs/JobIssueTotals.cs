namespace LanteZo.Core.Jobs;

/// <summary>Exact counts of every recorded issue, independent of the bounded retained list.</summary>
public readonly record struct JobIssueTotals(long Total, int Retained, long Info, long Warning, long Error)
{
    /// <summary>
    /// Clamped so a Retained above Total gives zero, never a negative count.
    /// </summary>
    public long Omitted => Math.Max(0, Total - Retained);
}
