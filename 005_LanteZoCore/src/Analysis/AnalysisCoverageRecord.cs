/*
 * Immutable records that tally how far an analysis got: enumeration progress, issue outcomes,
 * measurement states, path identity checks and stale scopes, with a separate qualification record.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisCoverageRecord(
    ulong EnumerationRequested,
    ulong EnumerationCompleted,
    ulong EnumerationFailed,
    bool DenominatorFinal,
    ulong Boundaries,
    ulong ExcludedIssues,
    ulong FailedIssues,
    ulong PendingIssues,
    ImmutableDictionary<MeasurementState, ulong> MeasurementStates,
    ulong IdentityVerifiedPaths,
    ulong IdentityUnverifiedPaths,
    ImmutableArray<ulong> StaleScopeNodes)
{
    /// <summary>
    /// Subtraction runs left to right and is checked, so counts that exceed the requested total
    /// throw OverflowException. For example, 10 requested, 7 completed and 4 failed gives 3, then
    /// underflows.
    /// </summary>
    public ulong EnumerationPending => checked(EnumerationRequested - EnumerationCompleted - EnumerationFailed);
    public ImmutableArray<string> StaleRootIds { get; init; } = ImmutableArray<string>.Empty;
    public ImmutableDictionary<AnalysisBoundaryKind, ulong> BoundaryTotals { get; init; } = ImmutableDictionary<AnalysisBoundaryKind, ulong>.Empty;
    /// <summary>
    /// Stays null unless set in an object initializer or a with-expression.
    /// </summary>
    public AnalysisCoverageQualification Qualification { get; init; }
}

public sealed record AnalysisCoverageQualification(
    bool EnumerationKnown,
    ulong EligibleDirectories,
    bool StaleScopesComplete,
    bool HasUnlocatedStaleScopes);
