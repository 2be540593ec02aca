namespace LanteZo.Core.Archives;

/// <summary>A private artifact the content cleanup reviews and destroys by its recorded facts.</summary>
internal interface IArchiveOwnedCleanupFile
{
    void ReviewOwnedCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct);
    void DestroyOwnedCleanup(ArchiveContentCleanupArtifact expected, string destinationParentIdentity, CancellationToken ct);
}
