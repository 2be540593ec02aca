/*
 * Four distinct values, 0 to 3; every later name is an alias of one of them.
 */
namespace LanteZo.Core.Analysis;

/// <summary>What a comparison pairs entries by.</summary>
public enum AnalysisComparisonEvidence
{
    InsufficientCompatibility,
    PathBased,
    StructuralOnly,
    CompatibleIdentityAndVersion,
    Structural = StructuralOnly,
    ExplicitParents = StructuralOnly,
    Identity = CompatibleIdentityAndVersion,
    SourceIdentity = CompatibleIdentityAndVersion,
    StableObservations = CompatibleIdentityAndVersion
}
