namespace LanteZo.Core.Archives;

/// <summary>One native transaction that replaces an archive's content and can still be rolled back before commit.</summary>
internal interface IArchiveContentTransaction : IDisposable
{
    Guid TransactionId { get; }
    ArchiveFileObservation RetainOriginal(IArchiveContentUpdateStage snapshot, CancellationToken ct);
    ArchiveContentUpdateReview PrepareOutput(IArchiveContentUpdateStage output, ArchiveVerifiedNativeStage verified,
        ArchiveOriginSnapshot requiredOrigin, CancellationToken ct);
    ArchiveFileObservation Commit(ArchiveContentUpdateReview review, CancellationToken ct);
    ArchiveFileObservation ReviewPublished(ArchiveContentUpdateReview review, CancellationToken ct);
    void Rollback();
}
