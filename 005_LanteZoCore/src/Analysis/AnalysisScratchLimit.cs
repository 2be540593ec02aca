namespace LanteZo.Core.Analysis;

/// <summary>Which scratch budget was reached.</summary>
public enum AnalysisScratchLimit
{
    Total,
    FreeSpaceReserve,
    Bytes = Total
}
