namespace LanteZo.Core.Archives;

/// <summary>The role of one manifest or evidence sidecar of a transaction.</summary>
public enum ArchiveSidecarRole
{
    AssessedSource,
    ExpectedOutput,
    VerifiedOutput,
    OriginEvidence,
    CreationMetadata,
    Properties,
}
