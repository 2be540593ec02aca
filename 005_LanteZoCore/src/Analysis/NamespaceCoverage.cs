namespace LanteZo.Core.Analysis;

/// <summary>Whether a scan saw a whole namespace.</summary>
public enum NamespaceCoverage
{
    None,
    Partial,
    Complete,
    CompleteUnderPolicy,
    Full = Complete,
    Completed = Complete,
    Exact = Complete
}
