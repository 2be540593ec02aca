namespace LanteZo.Core.Archives.Unix;

/// <summary>The kind of one artifact a Unix archive directory creates; the numbers equal ArchiveArtifactKind.</summary>
internal enum UnixArchiveArtifactKind
{
    Stage = ArchiveArtifactKind.Stage,
    Manifest = ArchiveArtifactKind.Manifest,
    Provenance = ArchiveArtifactKind.Provenance,
    Snapshot = ArchiveArtifactKind.Snapshot,
    ContentUpdateSnapshot = ArchiveArtifactKind.ContentUpdateSnapshot,
}
