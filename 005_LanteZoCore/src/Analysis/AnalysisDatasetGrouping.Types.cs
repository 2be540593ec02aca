/*
 * Declares the dataset group result record, whose shared totals default to zero with a compatible
 * basis, plus private stage and event enums for the grouping class.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisDatasetGroup(
    AnalysisGroupDefinition Definition,
    AnalysisGroupKind Kind,
    AnalysisTotals Totals,
    AnalysisLogicalTotals Logical,
    ulong Members,
    ulong Charges)
{
    public AnalysisTotals Shared { get; init; } = new(0, 0, 0, ImmutableDictionary<MeasurementState, ulong>.Empty, CompatibleBasis: true);
    public ulong SharedCharges { get; init; }
    /// <summary>
    /// True when any shared charge, any known or identity-unverified shared amount, or any missing
    /// entry was recorded; a group left at the defaults reports false.
    /// </summary>
    public bool HasSharedAccounting => SharedCharges != 0 || Shared.Known != 0 || Shared.IdentityUnverified != 0 || Shared.Missing.Count != 0;
    public AnalysisLogicalTotals ReferenceLogical { get; init; } = new(0, 0, ImmutableDictionary<MeasurementState, ulong>.Empty);
    /// <summary>
    /// Groups of the shared-across-groups kind report their reference logical totals instead of
    /// their own logical totals.
    /// </summary>
    public AnalysisLogicalTotals MemberLogical => Kind == AnalysisGroupKind.SharedAcrossGroups ? ReferenceLogical : Logical;
}

public sealed partial class AnalysisDatasetGrouping : IAsyncDisposable
{
    private enum BuildStage
    {
        Paths,
        Member,
        Charges,
        SinglePath,
        SingleClassify,
        AliasObjects,
        AliasPaths,
        ClassifyAlias,
        DirectoryReference,
        EmitCharge,
        Done
    }

    private enum EventKind : byte
    {
        Member,
        Charge,
        Reference
    }
}
