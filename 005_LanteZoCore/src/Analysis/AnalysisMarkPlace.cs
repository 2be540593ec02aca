namespace LanteZo.Core.Analysis;

/// <summary>Where a marked entry stands in the current view; the value indexes a count table.</summary>
public enum AnalysisMarkPlace
{
    InScope,
    Elsewhere,
    HiddenByFilter,
    Missing,
    Current = InScope,
    Visible = InScope,
    Included = InScope,
    VisibleOutsideScope = Elsewhere,
    RetainedElsewhere = Elsewhere,
    Filtered = HiddenByFilter,
    Excluded = HiddenByFilter,
    NoLongerPath = Missing
}
