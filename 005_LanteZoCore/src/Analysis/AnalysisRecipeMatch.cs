namespace LanteZo.Core.Analysis;

/// <summary>How an entry answers a recipe.</summary>
public enum AnalysisRecipeMatch
{
    Unknown,
    Candidate,
    NoMatch,
    Excluded,
    OutsideScope
}
