using System.IO;

namespace LanteZo.Core.Analysis;

/// <summary>Durable disposition that construction must not obscure.</summary>
public sealed record OwnedAnalysisRecoveryOutcome(
    OwnedAnalysisRecoveryState State,
    Guid PreviousId,
    Guid IncomingId,
    string Name,
    Guid? PendingOperationId,
    AnalysisInventoryReceipt? Receipt,
    string Detail);

/// <summary>
/// Derives from IOException, so generic IO handlers also catch it; Outcome reports the durable
/// recovery disposition.
/// </summary>
public sealed class OwnedAnalysisRecoveryException : IOException
{
    public OwnedAnalysisRecoveryOutcome Outcome { get; }
    public OwnedAnalysisRecoveryException(OwnedAnalysisRecoveryOutcome outcome, Exception? inner = null) : base(outcome.Detail, inner) => Outcome = outcome;
}

/// <summary>Validated selected recovery inventory ready for its one-use apply commitment.</summary>
public sealed record OwnedAnalysisRecoveryFile(
    string Name,
    bool Present,
    OwnedAnalysisPreparedInventory? Inventory,
    string? Problem);
