using LanteZo.Core.Archives;

namespace LanteZo.Platform.Windows.Archives;

/// <summary>
/// The role of one private Windows archive artifact. The numbers are those of
/// <see cref="ArchiveArtifactKind"/>, so Core's kind converts by a cast. The final archive is
/// written as the stage, and both sidecar roles are kept as manifest artifacts.
/// </summary>
internal enum WindowsArchiveArtifactKind
{
    Stage = ArchiveArtifactKind.Stage,
    Manifest = ArchiveArtifactKind.Manifest,
    Provenance = ArchiveArtifactKind.Provenance,
    Snapshot = ArchiveArtifactKind.Snapshot,
    ContentUpdateSnapshot = ArchiveArtifactKind.ContentUpdateSnapshot,
    Preservation = ArchiveArtifactKind.Preservation,
    ReplacedArchive = ArchiveArtifactKind.ReplacedArchive,
    HiddenCopy = ArchiveArtifactKind.HiddenCopy,
    UnrelatedPrivate = ArchiveArtifactKind.UnrelatedPrivate,
    /// <summary>The archive output, which may be as large as an archive (80 GiB).</summary>
    Final = Stage,
    Sidecar = ArchiveArtifactKind.Sidecar,
    Properties = ArchiveArtifactKind.Metadata,
}
