/*
 * Names the outcomes a replacement recovery can report; Uncertain is zero and so the default, and
 * some names are aliases that share an earlier member's value.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Outcome of a replacement recovery.</summary>
public enum OwnedAnalysisRecoveryState
{
    Uncertain,
    Kept,
    Recovered,
    CopiedPrevious,
    Restored,
    Confirmed,
    IncomingSavedCleanupPending,
    Interrupted,
    Completed = Confirmed,
    Published = Recovered,
    RolledBack = Restored,
    PublishedCloseUnconfirmed,
    RolledBackCloseUnconfirmed
}
