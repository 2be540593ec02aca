namespace LanteZo.Core.Archives;

/// <summary>
/// The role of one private archive artifact; the Unix and Windows artifact kinds share these
/// numbers. A sidecar is always kept as a manifest artifact and origin evidence as a provenance
/// artifact: the flows' other names for them (hidden copy in creation cleanup, preservation in
/// content cleanup, replaced archive in an exchange update) stand for those two.
/// </summary>
public enum ArchiveArtifactKind
{
    Stage,
    Manifest,
    Provenance,
    Snapshot,
    ContentUpdateSnapshot,
    UnrelatedPrivate,
    OriginEvidence = Provenance,
    Origin = Provenance,
    Metadata = Manifest,
    Sidecar = Manifest,
    HiddenCopy = Manifest,
    Preservation = Manifest,
    ReplacedArchive = Manifest,
    Output = Stage,
}
