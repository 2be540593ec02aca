/*
 * Records what a scan did with a selected root. ResolveRootCoverageAsync sets Covered and
 * WalkAsync skips Covered roots; most later names alias Active.
 */
namespace LanteZo.Core.Analysis;

/// <summary>What became of a selected root in a scan.</summary>
public enum AnalysisRootDisposition
{
    Active,
    Covered,
    ExcludedPrivateState,
    UnavailablePrivateBoundary,
    Unbaselined,
    Missing,
    Private = Active,
    Selected = Active,
    Observed = Active,
    Required = Active,
    Returned = Active,
    Qualified = Active,
    Resolved = Active,
    ScopedRootEntry = Active,
    Readable = Active,
    PrivateStateExcluded = ExcludedPrivateState
}
