namespace LanteZo.Core.Archives.Unix;

internal sealed partial class UnixArchiveFile
{
    private sealed partial class CreationReview
    {
        /// <summary>The creation review of a Unix stage: ext4 on Linux, APFS on macOS, with the outer metadata it was reviewed at.</summary>
        internal CreationReview(UnixArchiveFile issuer, ArchiveFileObservation stage, string targetLeaf,
            ArchiveUnixOuterMetadata metadata, byte[] witness)
            : base(issuer, stage, targetLeaf,
                OperatingSystem.IsMacOS() ? ArchiveCreationBackend.MacApfs : ArchiveCreationBackend.LinuxExt4, witness)
        {
            Metadata = metadata;
        }
    }
}
