namespace LanteZo.Core.Archives;

/// <summary>
/// A private stage a worker rebuilds an archive into: written once through a bounded stream, then
/// sealed and observed for verification. The same kind of file holds the stage's evidence sidecars.
/// </summary>
internal interface IArchiveRetainedStage : IArchiveRetainedArtifact
{
    /// <summary>Opens the empty stage for one rebuild of at most exactMaximumLength bytes.</summary>
    Stream BeginRebuild(long exactMaximumLength, CancellationToken ct);

    /// <summary>Stops writes, makes the bytes durable and returns the observation verification reads.</summary>
    ArchiveFileObservation SealForVerification(CancellationToken ct);
}
