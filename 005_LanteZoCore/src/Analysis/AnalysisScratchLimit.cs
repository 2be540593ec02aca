namespace LanteZo.Core.Analysis;

/// <summary>Which scratch budget was reached.</summary>
public enum AnalysisScratchLimit
{
    Total,
    FreeSpaceReserve,
    Bytes = Total
}

/// <summary>The text a reached scratch limit is reported with.</summary>
internal static class AnalysisScratchLimitText
{
    extension(AnalysisScratchLimit limit)
    {
        internal string Message => limit switch
        {
            AnalysisScratchLimit.FreeSpaceReserve => "Private analysis scratch reached its free-space reserve.",
            _ => "The private analysis scratch budget was reached."
        };
    }
}
