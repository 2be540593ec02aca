/*
 * Carries the result of deleting an owned analysis, either as a plain record or inside an
 * IOException whose message is the outcome's Detail.
 */
namespace LanteZo.Core.Analysis;

public sealed record OwnedAnalysisDeletionOutcome(OwnedAnalysisDeletionState State, Guid InventoryId, string Name, bool PayloadAbsentConfirmed, Guid? PendingOperationId, string Detail);
public sealed class OwnedAnalysisDeletionException(OwnedAnalysisDeletionOutcome outcome, Exception? inner = null) : IOException(outcome.Detail, inner) { public OwnedAnalysisDeletionOutcome Outcome { get; } = outcome; }
