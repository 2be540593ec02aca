namespace LanteZo.Core.Analysis;

/// <summary>What became of a selected root in a scan.</summary>
public enum AnalysisRootDisposition
{
    Active,
    Covered,
    ExcludedPrivateState,
    UnavailablePrivateBoundary,
    Private,
    Selected,
    Observed,
    Required,
    Returned,
    Qualified,
    Resolved,
    Unbaselined,
    Missing,
    ScopedRootEntry,
    Readable,
    PrivateStateExcluded = ExcludedPrivateState
}
