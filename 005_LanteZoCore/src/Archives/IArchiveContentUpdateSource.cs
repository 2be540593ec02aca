namespace LanteZo.Core.Archives;

/// <summary>The archive an in-place content update rewrites under a native transaction.</summary>
internal interface IArchiveContentUpdateSource : IArchiveRetainedFile
{
    ArchiveContentUpdateRecipe Recipe { get; }

    /// <summary>Reserves the private snapshot of the original next to it.</summary>
    ArchiveArtifactReservation ReserveContentSnapshot(Guid nonce, ArchiveSpaceEstimate prepared, CancellationToken ct);

    IArchiveContentTransaction BeginContentTransaction(ArchiveFileObservation reviewed, Guid nonce,
        TimeSpan timeout, CancellationToken ct);
}
