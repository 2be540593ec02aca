/*
 * Records a file's identity, version, creation time and length as captured at binding; RequireFile
 * rejects a later entry that differs in any of them, and Bytes is the exact length a later content
 * read must yield.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Captures bounded current file identity.
/// </summary>
internal sealed record AnalysisPrimaryContentTarget(
    ulong PathId,
    AnalysisBranchComponent RootDirectory,
    ImmutableArray<AnalysisBranchComponent> Parents,
    string Name,
    string Identity,
    string Version,
    DateTimeOffset CreatedUtc,
    ulong CreatedPrecisionTicks,
    long Bytes)
{
    internal const int PreviewBytes = 16384;

    internal void RequireFile(AnalysisEntry entry)
    {
        // Cloud must be exactly false and metadata complete, so entries with uncertain state fail
        // as well.
        if (entry.Kind != AnalysisKind.File ||
            entry.Cloud != false ||
            entry.MetadataState != MeasurementState.Complete ||
            entry.Identity != Identity ||
            entry.Version != Version ||
            entry.CreatedUtc != CreatedUtc ||
            entry.CreatedPrecisionTicks != CreatedPrecisionTicks ||
            entry.LogicalLength.Value != (UInt128)Bytes)
        {
            throw new AnalysisSourceChangedException();
        }
    }
}
