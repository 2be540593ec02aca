namespace LanteZo.Core.Archives;

/// <summary>Which manifest of a transaction a sidecar holds.</summary>
public enum ArchiveManifestPurpose
{
    AssessedSource = ArchiveSidecarRole.AssessedSource,
    ExpectedOutput = ArchiveSidecarRole.ExpectedOutput,
    VerifiedOutput = ArchiveSidecarRole.VerifiedOutput,
}
