/*
 * Recognizes and summarizes component storage facts. Two exact component, basis and method triples
 * mark NTFS named stream and APFS resource fork allocation as extra allocation on an object, and a
 * detailed scan policy that names either basis requests it. Summarize groups a snapshot's facts by
 * component and basis with counts per state. Describe folds those counts into a one-line text for
 * the snapshot's preset.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
namespace LanteZo.Core.Analysis;

/// <summary>
/// Number of facts in each measurement state for one component and basis pair.
/// </summary>
public sealed record AnalysisComponentFacts(string ComponentId, string BasisId,
    ImmutableDictionary<MeasurementState, ulong> States);

public static class AnalysisComponents
{
    internal const string NamedStreamComponent = "named-data-streams";
    internal const string NamedStreamBasis = "ntfs-named-stream-allocation-v1";
    internal const string NamedStreamMethod = "NTFS FileStreamInformation named data stream allocation";
    internal const string ResourceForkComponent = "resource-fork";
    internal const string ResourceForkBasis = "apfs-resource-fork-allocation-v1";
    internal const string ResourceForkMethod = "APFS fgetattrlist resource fork allocation";
    internal const string DarwinTotalAllocationBasis = "darwin-stat-total-blocks-v1";
    internal const string LinuxAllocationBasis = "linux-statx-blocks-v1";
    internal const string WindowsPrimaryAllocationBasis = "windows-primary-allocation-v1";
    public const string UnmeasuredExplanation = "Detailed scans can record named streams on NTFS and resource forks on APFS. Separate extended attribute allocation is unavailable.";

    /// <summary>
    /// Only a fact on an object with no included facts that carries one of the two full triples
    /// counts; a matching component with a different basis or method does not.
    /// </summary>
    internal static bool IsExtraAllocation(StorageFact fact) => fact is { ObjectId: not null, Includes.IsEmpty: true } && (
        fact is { ComponentId: NamedStreamComponent, BasisId: NamedStreamBasis, Method: NamedStreamMethod }
        || fact is { ComponentId: ResourceForkComponent, BasisId: ResourceForkBasis, Method: ResourceForkMethod });
    /// <summary>
    /// Needs the preset to be exactly "detailed" and at least one of the two basis ids in the
    /// policy.
    /// </summary>
    internal static bool ExtraAllocationRequested(ScanPolicy policy) => policy.ComponentPreset == "detailed"
        && (policy.BasisIds.Contains(NamedStreamBasis) || policy.BasisIds.Contains(ResourceForkBasis));

    /// <summary>
    /// Groups are ordered by component and then basis with ordinal comparison, giving a stable
    /// order; a state with no facts in a group has no key rather than a zero count.
    /// </summary>
    public static ImmutableArray<AnalysisComponentFacts> Summarize(AnalysisSnapshot snapshot) => snapshot.Facts
        .GroupBy(f => new { f.ComponentId, f.BasisId }).OrderBy(g => g.Key.ComponentId, StringComparer.Ordinal)
        .ThenBy(g => g.Key.BasisId, StringComparer.Ordinal).Select(g => new AnalysisComponentFacts(g.Key.ComponentId,
        g.Key.BasisId, g.GroupBy(f => f.Measurement.State).ToImmutableDictionary(states => states.Key, states => (ulong)states.Count())))
        .ToImmutableArray();

    /// <summary>
    /// Known facts are counted apart and every other state counts as unavailable, so 3 Known and 2
    /// Failed facts read "3 known, 2 unavailable"; sums are checked against overflow.
    /// </summary>
    public static string Describe(AnalysisSnapshot snapshot)
    {
        ulong known = 0, unavailable = 0;
        foreach (var component in Summarize(snapshot))
            foreach (var state in component.States)
                if (state.Key == MeasurementState.Known) known = checked(known + state.Value);
                else unavailable = checked(unavailable + state.Value);
        return (snapshot.Policy.ComponentPreset == "detailed" ? "Detailed allocation" : "Standard allocation")
            + $" · recorded component facts: {known:N0} known, {unavailable:N0} unavailable. "
            + (snapshot.Policy.ComponentPreset == "detailed" ? UnmeasuredExplanation
                : "Named streams and resource forks are not separately measured.");
    }
}
