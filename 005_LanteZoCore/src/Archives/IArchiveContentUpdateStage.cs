namespace LanteZo.Core.Archives;

/// <summary>A stage an in-place content update uses for its output or for the snapshot of the original.</summary>
internal interface IArchiveContentUpdateStage : IArchiveRetainedStage
{
    /// <summary>Checks that the snapshot is the file created for the reservation and returns its creation-policy digest.</summary>
    string ReviewContentSnapshotCreation(ArchiveArtifactReservation reservation, CancellationToken ct);

    /// <summary>Checks that this private artifact is still the recorded cleanup artifact in its folder.</summary>
    void ReviewOwnedCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct);

    /// <summary>Deletes this private artifact once it is proved to be the recorded cleanup artifact.</summary>
    void DeleteOwnedCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct);
}
