namespace LanteZo.Core.Archives.Unix;

/// <summary>A verified Unix stage that replaces its original by an exchange of the two names.</summary>
internal interface IUnixArchiveExchangeStage : IArchiveRetainedStage
{
    ArchiveFileObservation ApplyUpdateMetadata(ArchiveFileObservation verifiedStage, UnixArchiveFile original,
        ArchiveFileObservation reviewedOriginal, ArchiveOriginSnapshot requiredOrigin, CancellationToken ct);
    UnixArchiveCrossDirectoryReceipt ExchangeRetainedAcrossParents(UnixArchiveFile original,
        ArchiveFileObservation expectedStage, ArchiveFileObservation expectedOriginal, CancellationToken ct);
    void DestroyOwned(ArchiveObjectVersion expected, string? expectedMetadataDigest, CancellationToken ct);
}
