namespace LanteZo.Core.Archives;

/// <summary>
/// The kind of interrupted archive work a retained journal can resume: the private files of a
/// published creation, an exchange update, an unpublished transaction, or a content update.
/// Each family also goes by the name its review uses.
/// </summary>
public enum ArchiveRetainedRecoveryKind
{
    None,
    CreationCleanup,
    ExchangeCleanup,
    DiscardUnpublished,
    ContentCleanup,
    Creation = CreationCleanup,
    CandidateOnly = CreationCleanup,
    Exchange = ExchangeCleanup,
    PublishedRetained = ExchangeCleanup,
    Discard = DiscardUnpublished,
    UpdateNotPublished = DiscardUnpublished,
    Cleanup = ContentCleanup,
}
