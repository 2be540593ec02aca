/*
 * Describes one extra allocation by component, basis, method and measurement, turning it into a
 * storage fact and recognising facts that match it.
 */
namespace LanteZo.Core.Analysis;

internal sealed record AnalysisExtraAllocation(string Component, string Basis, string Method, AnalysisMeasurement Measurement, bool IncludedInReportedAllocation = false)
{
    internal StorageFact Fact(string id, string owner, DateTimeOffset observed) => new(id, owner, null, Component, Basis, Measurement, Method, observed,
        System.Collections.Immutable.ImmutableArray<string>.Empty, true);
    /// <summary>
    /// A fact with any includes never matches, even when the other four fields agree.
    /// </summary>
    internal bool Matches(StorageFact fact) => Component == fact.ComponentId && Basis == fact.BasisId && Method == fact.Method && Measurement == fact.Measurement && fact.Includes.IsEmpty;
    internal System.Collections.Immutable.ImmutableArray<string> CoveredComponents => IncludedInReportedAllocation ? [Component] : [];
}
