namespace LanteZo.Core.Archives;

/// <summary>The kind of interrupted archive work a retained journal can resume.</summary>
public enum ArchiveRetainedRecoveryKind
{
    None,
    Creation,
    CreationCleanup,
    Exchange,
    ExchangeCleanup,
    Discard,
    DiscardUnpublished,
    ContentCleanup,
    Cleanup,
    UpdateNotPublished,
    PublishedRetained,
    CandidateOnly,
}
