namespace LanteZo.Core.Analysis;

/// <summary>Rolling-history limits an entry breaks.</summary>
[Flags]
public enum AnalysisHistoryLimit
{
    None = 0,
    Age = 1,
    Count = 2,
    Bytes = 4
}
