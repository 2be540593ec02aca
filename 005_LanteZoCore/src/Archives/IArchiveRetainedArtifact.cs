namespace LanteZo.Core.Archives;

/// <summary>A private evidence artifact (manifest or origin evidence) written once for its reservation.</summary>
internal interface IArchiveRetainedArtifact : IArchiveRetainedFile, IDisposable
{
    /// <summary>Checks that this file is the one created for the reservation and returns its identity.</summary>
    string ReviewCreation(ArchiveArtifactReservation reservation, CancellationToken ct);

    /// <summary>Opens the reviewed empty artifact for its one evidence write.</summary>
    Stream BeginEvidence(ArchiveArtifactReservation reservation, CancellationToken ct);

    /// <summary>Makes the written evidence durable and read-only and returns its observation.</summary>
    ArchiveFileObservation SealEvidence(CancellationToken ct);

    /// <summary>Refuses every later write.</summary>
    void StopWrites();
}
