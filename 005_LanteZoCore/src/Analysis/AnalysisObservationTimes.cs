/*
 * Record of when an object was observed, plus optional modified, created and changed times with
 * tick precisions.
 */
namespace LanteZo.Core.Analysis;

public sealed record AnalysisObservationTimes(
    DateTimeOffset ObservedUtc, DateTimeOffset? ModifiedUtc, ulong ModifiedPrecisionTicks,
    DateTimeOffset? CreatedUtc = null, ulong? CreatedPrecisionTicks = null,
    DateTimeOffset? ChangedUtc = null, ulong? ChangedPrecisionTicks = null);
