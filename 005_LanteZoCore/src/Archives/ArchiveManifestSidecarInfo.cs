namespace LanteZo.Core.Archives;

/// <summary>The exact length and SHA-256 of one sealed manifest sidecar.</summary>
public sealed record ArchiveManifestSidecarInfo
{
    public long Length { get; }
    public string Sha256 { get; }

    public ArchiveManifestSidecarInfo(long length, string sha256)
    {
        // A sidecar holds at least its fixed header and end marker and never more than 128 MiB.
        if (length < ArchiveManifestSidecar.FixedBytes || length > ArchiveWritePolicy.MaxMetadataBytes)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The archive manifest sidecar length is invalid.");
        ArchiveWritePolicy.ValidateDigest(sha256);
        Length = length;
        Sha256 = sha256;
    }
}
