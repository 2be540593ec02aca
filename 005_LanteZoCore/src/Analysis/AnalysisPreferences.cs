namespace LanteZo.Core.Analysis;

/// <summary>Controls view pruning without changing any retained observation.</summary>
public sealed record AnalysisPreferences
{
    /// <summary>The rolling history policy applied to the view.</summary>
    public AnalysisRollingHistoryPolicy RollingHistory { get; init; } = AnalysisRollingHistoryPolicy.Default;

    /// <summary>Whether the options are always shown.</summary>
    public bool AlwaysShowOptions { get; init; }
}
