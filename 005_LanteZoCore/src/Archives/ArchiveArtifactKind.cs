namespace LanteZo.Core.Archives;

/// <summary>The role of one private archive artifact; the Unix and Windows artifact kinds share these numbers.</summary>
public enum ArchiveArtifactKind
{
    Stage,
    Manifest,
    Provenance,
    Snapshot,
    ContentUpdateSnapshot,
    Preservation,
    ReplacedArchive,
    HiddenCopy,
    UnrelatedPrivate,
    OriginEvidence = Provenance,
    Origin = Provenance,
    Metadata = Manifest,
    Sidecar = Manifest,
    Output = Stage,
}
