/*
 * Immutable record of one entity's comparison data: a measurement with path counts, identity and
 * version strings, and metadata flags.
 */
namespace LanteZo.Core.Analysis;


internal sealed record AnalysisComparisonAccountingEntity(
    ulong Id,
    ulong? RepresentativePath,
    ulong ObservedPaths,
    AnalysisMeasurement Value,
    ulong? AttributionParent,
    string ObservedIdentity,
    string VersionEvidence,
    DateTimeOffset? ModifiedUtc,
    bool Fresh,
    uint RootMask,
    bool DirectorySelf,
    bool UniformObjectMetadata,
    bool UniformPathMetadata)
{
    /// <summary>
    /// Not a positional parameter, so it defaults to false unless set in an initializer, yet still
    /// counts in record equality.
    /// </summary>
    internal bool DetailsLoaded { get; init; }
}
