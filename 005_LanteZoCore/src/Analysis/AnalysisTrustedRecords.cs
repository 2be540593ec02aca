/*
 * Immutable analysis records: a root binding carrying locators, identity and init-only traversal
 * settings, and an analyzed object with measured length, link count, optional modification
 * evidence and observed aliases.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public sealed record RootBinding(
    string Id, string Scheme, string DisplayLocator, string CanonicalLocator, string SourceIdentity,
    IdentityAssurance Assurance, string Label)
{
    public AnalysisKind Kind { get; init; }
    public AnalysisNameRules NameRules { get; init; }
    /// <summary>
    /// Falls back to "stay-on-source" when the initializer sets no boundary.
    /// </summary>
    public string TraversalBoundary { get; init; } = "stay-on-source";
    public string? ConnectionIdentityReference { get; init; }
    public AnalysisRootDisposition Disposition { get; init; }
    public string? CoveredByRootId { get; init; }
    public string? CoveredRelativePath { get; init; }
    public string? ObservedObjectIdentity { get; init; }
}
public sealed record AnalysisObject(
    string Id, string VerifiedIdentity, AnalysisMeasurement LogicalLength, AnalysisMeasurement LinkCount,
    DateTimeOffset? ModifiedUtc = null, string? VersionEvidence = null, ulong ModifiedPrecisionTicks = 1)
{
    /// <summary>
    /// Starts empty rather than default, so callers can enumerate it without an IsDefault check.
    /// </summary>
    public ImmutableArray<ulong> ObservedAliases { get; init; } = [];
}
