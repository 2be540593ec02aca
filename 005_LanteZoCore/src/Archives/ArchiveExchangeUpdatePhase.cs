namespace LanteZo.Core.Archives;

/// <summary>The recorded phase of one same-directory exchange update; the order is the order of the steps.</summary>
public enum ArchiveExchangeUpdatePhase
{
    Reserved,
    MetadataApplied,
    ExchangeIntent,
    Exchanged,
    NotPublished,
    CleanupIntent,
    Cleaned,
    Completed,
    NeedsReview,
    Prepared,
    Executing,
    Executed,
    OutcomeRecovery,
    NeedsRecovery,
}
