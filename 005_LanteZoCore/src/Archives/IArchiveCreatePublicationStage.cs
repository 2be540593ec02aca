namespace LanteZo.Core.Archives;

/// <summary>A verified stage that publishes a new archive under a name no object holds.</summary>
internal interface IArchiveCreatePublicationStage : IArchiveRetainedStage
{
    ArchiveFileObservation ApplyCreationOrigin(ArchiveFileObservation sealedStage, ArchiveOriginSnapshot required, CancellationToken ct);
    ArchiveCreatePublicationReview ReviewCreate(ArchiveFileObservation verified, string targetLeaf, CancellationToken ct);
    void ClaimNewName(string leaf, ArchiveCreatePublicationReview review, CancellationToken ct);
    ArchiveFileObservation ReviewPublished(string leaf, ArchiveCreatePublicationReview review, CancellationToken ct);
}
