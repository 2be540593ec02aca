namespace LanteZo.Core.Analysis;

/// <summary>Whether a scan saw a whole namespace. Complete (the default, also read as None: nothing
/// missing) is complete under the scan policy.</summary>
public enum NamespaceCoverage
{
    Complete,
    Partial,
    None = Complete,
    CompleteUnderPolicy = Complete,
    Full = Complete,
    Completed = Complete,
    Exact = Complete
}
