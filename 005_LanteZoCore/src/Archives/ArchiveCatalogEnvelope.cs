namespace LanteZo.Core.Archives;

/// <summary>Digest-carrying catalog returned by the trusted assessment worker.</summary>
public sealed record ArchiveCatalogEnvelope(
    ArchiveWriteProfile Profile,
    int Members,
    long LogicalBytes,
    string CatalogRevision,
    string SourceSha256,
    string ManifestDigest,
    string ContentDigest,
    string MetadataDigest,
    byte[] Features);
