namespace LanteZo.Core.Analysis;

/// <summary>Answers whether a filter's root scope holds a given root.</summary>
internal interface IAnalysisRootMembership
{
    AnalysisTruth IsMember(string root);
}
